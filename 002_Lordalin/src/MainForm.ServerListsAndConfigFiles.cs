/*
 * Builds the server button lists on the Registry and Config tabs, the per-server file list, the
 * file viewer and the registry reference flyout. Both list builders read the name-to-role map from
 * AppSettings, sort it by name and stack 48-pixel button panels. Each button remembers the
 * selected button in a local variable captured by its click closure, so clicking another button
 * restores the old colour. On the Config tab a click leads to ShowServerConfigFiles, which probes
 * fixed local paths through the server's X$ admin share and lists the hits; clicking a listed file
 * calls ShowConfigFileContent. ShowRegFlyout chooses NDES or CA reference tables from
 * _currentRegRole, which the registry button click sets.
 */
using System.Diagnostics;
using Lordalin.Helpers;
using Lordalin.Models;

namespace Lordalin;

public partial class MainForm
{
    // ------------------------------------------------------------------ //
    //  Left panel helpers — PKI server buttons                            //
    // ------------------------------------------------------------------ //

    // Back colour of the selected server button in the server lists (unselected: ClrBtnBlue).
    static Color ClrSelected = Color.FromArgb(52, 110, 190);

    /// <summary>
    /// Rebuilds the Registry tab's server panel from scratch on each call; clearing first keeps
    /// repeated refreshes from stacking duplicate buttons. With an empty server map it shows a hint
    /// label and returns before the key tree and value grid are touched.
    /// </summary>
    private void RefreshAssessmentPkiServersList()
    {
        _pnlRegistryServers.Controls.Clear();

        var pkiServers = AppSettings.LoadPkiServers();

        if (pkiServers.Count == 0)
        {
            _pnlRegistryServers.Controls.Add(new Label
            {
                Text      = "No PKI servers\nconfigured.\nAdd servers\nin Settings.",
                Location  = new Point(8, 16), Size = new Size(194, 72),
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = Color.FromArgb(160, 185, 220),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.TopLeft
            });
            return;
        }

        // One variable per refresh, shared by every SelectServer closure built in the loop, so all
        // buttons of this rebuild agree on which one is highlighted.
        Panel? activeRegBtn = null;
        var rowY = 12;
        // Ordering by key sorts buttons by server name. The role must equal one of the switch
        // strings exactly; any other role string gets the generic 🖥 icon.
        foreach (var (name, role) in pkiServers.OrderBy(k => k.Key))
        {
            var icon = role switch {
                "CA" or "Issuing CA" or "Root CA" or "Policy CA" or "Enterprise Root CA" => "🏛",
                "NDES" => "🔗", "CDP" => "📋", "OCSP" => "✔",
                "CEWS" => "🌐", "CEPS" => "🔐", "CAWE" => "🌐", "MGMT" => "⚙",
                _ => "🖥"
            };
            var btnName = name;
            // The (name, role) tuple in Tag is what SelectServer casts back, so the Tag type and
            // the cast must stay in step.
            var btn = new Panel
            {
                Location  = new Point(0, rowY), Size = new Size(210, 48),
                BackColor = ClrBtnBlue, Cursor = Cursors.Hand,
                Tag       = (name, role)
            };

            var lbl = new Label
            {
                Text      = $"  {icon}  {btnName}",
                Dock      = DockStyle.Top, Height = 28,
                TextAlign = ContentAlignment.BottomLeft,
                Font      = new Font("Segoe UI", 8.5f),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Cursor    = Cursors.Hand
            };

            var lblRole = new Label
            {
                Text      = role,
                Dock      = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                Padding   = new Padding(30, 0, 0, 4),
                Font      = new Font("Segoe UI", 7.5f),
                ForeColor = Color.FromArgb(160, 195, 245),
                BackColor = Color.Transparent,
                Cursor    = Cursors.Hand
            };

            // Docking is laid out from the last-added control backwards, so lbl (Top, 28 px) takes
            // the top strip first and lblRole fills the remaining 20 px below it.
            btn.Controls.Add(lblRole);
            btn.Controls.Add(lbl);
            // Restores the previous button's colour, highlights this one, records the role that
            // ShowRegFlyout reads, and empties the tree and grid before the new load. The flyout
            // is hidden because it describes a value from the previous server.
            void SelectServer()
            {
                var (clickName, clickRole) = ((string, string))btn.Tag!;
                if (activeRegBtn != null) activeRegBtn.BackColor = ClrBtnBlue;
                btn.BackColor = ClrSelected;
                activeRegBtn  = btn;
                _currentRegRole = clickRole;
                _tvRegistryKeys.Nodes.Clear();
                _lvRegistryValues.Rows.Clear();
                // The load is started and its task discarded, so the click handler returns without
                // waiting for the remote registry read.
                _ = LoadRegistryForServerAsync(clickName, clickRole);
                _pnlRegFlyout.Visible = false;
            }
            // The two labels cover the whole panel, so each must forward its click or most of the
            // button area would not react.
            btn.Click     += (_, _) => SelectServer();
            lbl.Click     += (_, _) => SelectServer();
            lblRole.Click += (_, _) => SelectServer();

            _pnlRegistryServers.Controls.Add(btn);
            // The step equals the button height, so buttons touch with no gap: the first sits at
            // y=12, the third at 12+48+48=108.
            rowY += 48;
        }

        if (_userSettings.DarkMode) ApplyDarkModeWalk(_pnlRegistryServers);

        // After a rebuild no button is selected, so the tree and grid are emptied and the path
        // label prompts for a choice.
        _tvRegistryKeys.Nodes.Clear();
        _lvRegistryValues.Rows.Clear();
        SetRegistryPathLabel("  Select a server from the list", null);
    }

    /// <summary>
    /// Config tab counterpart of the registry list. It also resets the file list, viewer text and
    /// flyout title, because their server's button is rebuilt unselected. Its icon switch omits
    /// "Policy CA", "Enterprise Root CA" and "CAWE", so those roles show 🖥 here.
    /// </summary>
    private void RefreshConfigServersList()
    {
        _pnlConfigServers.Controls.Clear();
        _pnlConfigFileList.Controls.Clear();
        _rtfConfigContent.Text = "";
        _lblConfigFlyoutTitle.Text = "  Select a file from the list";

        var pkiServers = AppSettings.LoadPkiServers();

        if (pkiServers.Count == 0)
        {
            _pnlConfigServers.Controls.Add(new Label
            {
                Text      = "No PKI servers\nconfigured.\nAdd servers\nin Settings.",
                Location  = new Point(8, 16), Size = new Size(194, 72),
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = Color.FromArgb(160, 185, 220),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.TopLeft
            });
            return;
        }

        // Separate from the registry tab's selection variable; the two tabs keep independent
        // highlights.
        Panel? activeCfgBtn = null;
        var rowY = 12;
        foreach (var (name, role) in pkiServers.OrderBy(k => k.Key))
        {
            var icon = role switch {
                "CA" or "Issuing CA" or "Root CA" => "🏛",
                "NDES" => "🔗", "CDP" => "📋", "OCSP" => "✔",
                "CEWS" => "🌐", "CEPS" => "🔐", "MGMT" => "⚙",
                _ => "🖥"
            };
            var btnName  = name;
            var btn = new Panel
            {
                Location  = new Point(0, rowY), Size = new Size(210, 48),
                BackColor = ClrBtnBlue, Cursor = Cursors.Hand,
                Tag       = (name, role)
            };

            var lbl = new Label
            {
                Text      = $"  {icon}  {btnName}",
                Dock      = DockStyle.Top, Height = 28,
                TextAlign = ContentAlignment.BottomLeft,
                Font      = new Font("Segoe UI", 8.5f),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Cursor    = Cursors.Hand
            };

            var lblRole = new Label
            {
                Text      = role,
                Dock      = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                Padding   = new Padding(30, 0, 0, 4),
                Font      = new Font("Segoe UI", 7.5f),
                ForeColor = Color.FromArgb(160, 195, 245),
                BackColor = Color.Transparent,
                Cursor    = Cursors.Hand
            };

            btn.Controls.Add(lblRole);
            btn.Controls.Add(lbl);
            void SelectServer()
            {
                var (clickName, clickRole) = ((string, string))btn.Tag!;
                if (activeCfgBtn != null) activeCfgBtn.BackColor = ClrBtnBlue;
                btn.BackColor  = ClrSelected;
                activeCfgBtn   = btn;
                // Unlike the registry click, this runs synchronously, so the file and IIS probing
                // in ShowServerConfigFiles happens on the UI thread before the click returns.
                ShowServerConfigFiles(clickName, clickRole);
            }
            btn.Click     += (_, _) => SelectServer();
            lbl.Click     += (_, _) => SelectServer();
            lblRole.Click += (_, _) => SelectServer();

            _pnlConfigServers.Controls.Add(btn);
            rowY += 48;
        }

        if (_userSettings.DarkMode) ApplyDarkModeWalk(_pnlConfigServers);
    }

    /// <summary>
    /// Works in two phases: collect (label, UNC path) pairs for files that exist on the server,
    /// then render one clickable row per pair. Layout is suspended until all rows are added.
    /// </summary>
    private void ShowServerConfigFiles(string server, string role)
    {
        _pnlConfigFileList.SuspendLayout();
        _pnlConfigFileList.Controls.Clear();
        _rtfConfigContent.Text = "";
        _lblConfigFlyoutTitle.Text = "  Select a file from the list";

        var files = new List<(string Label, string UncPath)>();

        // Used only in the exact, case-insensitive web-role comparison further down.
        string RoleU = role.ToUpperInvariant();

        // Local path (C:\...) to administrative share on the server (\\server\C$\...)
        string AdminShare(string localPath)
            => localPath.Length >= 2 && localPath[1] == ':'
                ? $@"\\{server}\{localPath[0]}$" + localPath[2..]
                : localPath;

        // Administrative share path back to a local drive path for display
        static string ToLocalDisplay(string unc)
        {
            // Trace: "\\srv\C$\Windows\CAPolicy.inf" gives share "C$" and rest
            // "\Windows\CAPolicy.inf", returning "C:\Windows\CAPolicy.inf". Any path that is not
            // UNC, or whose share is not a letter followed by '$', is returned unchanged.
            if (!unc.StartsWith(@"\\")) return unc;
            var shareStart = unc.IndexOf('\\', 2);
            if (shareStart < 0) return unc;
            var shareEnd = unc.IndexOf('\\', shareStart + 1);
            var share = shareEnd < 0 ? unc[(shareStart + 1)..] : unc[(shareStart + 1)..shareEnd];
            var rest  = shareEnd < 0 ? "" : unc[shareEnd..];
            if (share.Length != 2 || share[1] != '$') return unc;
            return $"{share[0]}:{rest}";
        }

        void AddFile(string label, string localPath)
        {
            // AdminShare turns "C:\Windows\CAPolicy.inf" into "\\srv\C$\Windows\CAPolicy.inf" (the
            // rest keeps its leading backslash). File.Exists returns false instead of throwing on
            // access problems, so unreachable files are silently left out.
            var unc = AdminShare(localPath);
            if (File.Exists(unc)) files.Add((label, unc));
        }

        void AddFiles(string localDir, string pattern)
        {
            // The label is just the file name. Exceptions such as access denied are swallowed, so
            // one unreadable directory does not stop the rest of the list from being built.
            var uncDir = AdminShare(localDir);
            try
            {
                if (!Directory.Exists(uncDir)) return;
                foreach (var f in Directory.GetFiles(uncDir, pattern))
                    files.Add((Path.GetFileName(f), f));
            }
            catch { /* ignore */ }
        }

        // These three paths are probed for every server whatever its role; only the ones found
        // appear.
        AddFile("CAPolicy.inf", @"C:\Windows\CAPolicy.inf");
        AddFile("applicationHost.config", @"C:\Windows\System32\inetsrv\config\applicationHost.config");
        AddFile("administration.config", @"C:\Windows\System32\inetsrv\config\administration.config");

        // Any CA role ("CA", "Issuing CA", "Root CA", "Policy CA", "Enterprise Root CA"), alone or
        // in a role list, gets the CertLog files.
        if (AppSettings.HasAnyRole(role, "Issuing CA", "Root CA", "Policy CA", "Enterprise Root CA"))
        {
            // Two calls are needed because the search pattern takes one wildcard; both enumerate
            // the same CertLog directory.
            AddFiles(@"C:\Windows\System32\CertLog", "*.log");
            AddFiles(@"C:\Windows\System32\CertLog", "*.txt");
            AddFiles(@"C:\Windows\System32\CertSrv\CertEnroll", "*.inf");
        }


        // The role must equal one of these names ignoring case. Any other string, including one
        // naming several roles, skips the IIS config and log lookup.
        if (RoleU == "NDES" || RoleU == "OCSP" || RoleU == "CEWS" || RoleU == "CEPS" || RoleU == "CDP" || RoleU == "CAWE")
        {
            try
            {
                // For each site and application, only the root virtual directory "/" is used, and
                // its physical path gets "\web.config" appended before the admin-share mapping in
                // AddFile. A label reads like "web.config  (SiteName/AppPath)". When GetInfo
                // reports an Error, nothing is added.
                var info = Services.IisService.GetInfo(server);
                if (info.Error == null)
                    foreach (var site in info.Sites)
                        foreach (var app in site.Apps)
                        {
                            var vd = app.VirtualDirs.FirstOrDefault(v => v.Path == "/");
                            if (vd != null && !string.IsNullOrEmpty(vd.PhysicalPath))
                                AddFile($"web.config  ({site.Name}{app.Path})",
                                    vd.PhysicalPath + @"\web.config");
                        }
            }
            catch { /* optional */ }

            // IIS logs
            var logRoot = AdminShare(@"C:\Windows\System32\LogFiles");
            // Each subfolder of LogFiles, taken in name order, contributes at most its five most
            // recently written *.log files. A folder holding 30 logs adds 5, and one holding 2
            // adds both. Labels are bare file names, so rows from different folders can share a
            // label and differ only in their path line.
            if (Directory.Exists(logRoot))
            {
                try
                {
                    foreach (var dir in Directory.GetDirectories(logRoot).OrderBy(d => d))
                        foreach (var logF in Directory.GetFiles(dir, "*.log")
                                     .OrderByDescending(f => File.GetLastWriteTime(f)).Take(5))
                            files.Add((Path.GetFileName(logF), logF));
                }
                catch { /* ignore */ }
            }
        }

        // Rows are 40 px tall and placed 44 px apart, leaving a 4 px gap between them.
        var rowY = 0;
        var clrNormalName = Color.FromArgb(30, 70, 150);
        var clrNormalPath = Color.FromArgb(100, 100, 120);
        Panel? activeRow = null;
        Label? activeLbl = null;

        // The message stands alone because the loop below adds nothing when the list is empty.
        if (files.Count == 0)
        {
            _pnlConfigFileList.Controls.Add(new Label
            {
                Text      = "No config files found.\nCheck UNC access to\nthis server.",
                Location  = new Point(4, 8), AutoSize = true,
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = Color.Gray
            });
        }

        foreach (var (lbl, filePath) in files)
        {
            var cFilePath = filePath;
            // Width is the list's current client width minus 6 px margin on each side; the Right
            // anchor then stretches rows when the panel is resized.
            var panelW = _pnlConfigFileList.ClientSize.Width - 12;
            var row = new Panel
            {
                Location  = new Point(6, rowY), Size = new Size(panelW, 40),
                Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Cursor    = Cursors.Hand, Tag = cFilePath
            };

            var lblDesc = new Label
            {
                Text     = lbl, Location = new Point(2, 2),
                Size     = new Size(panelW - 4, 18),
                Anchor   = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Font     = new Font("Segoe UI", 9f), ForeColor = clrNormalName,
                AutoEllipsis = true
            };
            var lblPath = new Label
            {
                Text     = ToLocalDisplay(cFilePath), Location = new Point(2, 20),
                Size     = new Size(panelW - 4, 16),
                Anchor   = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Font     = new Font("Segoe UI", 7.5f, FontStyle.Italic), ForeColor = clrNormalPath,
                AutoEllipsis = true,
            };

            // Tooltips for truncated text
            var tt1 = new System.Windows.Forms.ToolTip();
            // Each of the three surfaces shows the full UNC path on hover, since both labels
            // truncate with ellipses.
            tt1.SetToolTip(row, cFilePath);
            var tt2 = new System.Windows.Forms.ToolTip();
            tt2.SetToolTip(lblDesc, cFilePath);
            var tt3 = new System.Windows.Forms.ToolTip();
            tt3.SetToolTip(lblPath, cFilePath);

            row.Controls.Add(lblDesc);
            row.Controls.Add(lblPath);

            // Clears the previous row's background and bold font, marks this row, then loads its
            // file. activeRow and activeLbl are shared by all rows of this rebuild.
            void SelectFile()
            {
                if (activeRow != null) activeRow.BackColor = Color.Transparent;
                if (activeLbl != null) activeLbl.Font = new Font("Segoe UI", 9f);
                row.BackColor = Color.FromArgb(220, 232, 250);
                lblDesc.Font  = new Font("Segoe UI", 9f, FontStyle.Bold);
                activeRow = row;
                activeLbl = lblDesc;
                ShowConfigFileContent(cFilePath);
            }
            row.Click     += (_, _) => SelectFile();
            lblDesc.Click += (_, _) => SelectFile();
            lblPath.Click += (_, _) => SelectFile();

            _pnlConfigFileList.Controls.Add(row);
            rowY += 44;
        }
        _pnlConfigFileList.ResumeLayout();

        if (_userSettings.DarkMode) ApplyDarkModeWalk(_pnlConfigFileList);
    }

    // ------------------------------------------------------------------ //
    //  Config tab — file content viewer                                   //
    // ------------------------------------------------------------------ //

    private void ShowConfigFileContent(string path)
    {
        // Title and status are set before the read, so a slow share still shows which file is
        // being opened.
        _lblConfigFlyoutTitle.Text = "  " + Path.GetFileName(path);
        _statusLabel.Text = $"Loading {Path.GetFileName(path)}…";

        // Kept as a local function so the identical read can be retried after credentials are
        // entered. FileShare.ReadWrite lets it open files that another process holds open for
        // writing, such as active logs. For a 2 MB file, tooBig is true, 524288 bytes are decoded
        // as UTF-8, and the header reads "first 512 KB of 2,048 KB total".
        void TryRead()
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            const int maxBytes = 512 * 1024;       // 512 KB cap
            bool tooBig = fs.Length > maxBytes;
            var len = (int)Math.Min(fs.Length, maxBytes);
            var buf = new byte[len];
            fs.Read(buf, 0, len);
            var text = System.Text.Encoding.UTF8.GetString(buf);
            if (tooBig) text = $"[Showing first 512 KB of {fs.Length / 1024:N0} KB total]\r\n\r\n" + text;
            _rtfConfigContent.Text = text;
            // Moving the caret to 0 and scrolling makes every newly loaded file start at its top.
            _rtfConfigContent.SelectionStart = 0;
            _rtfConfigContent.ScrollToCaret();
            _statusLabel.Text = $"Loaded {Path.GetFileName(path)}  " +
                                $"({fs.Length/1024.0:F1} KB)";
        }

        // Extract server from UNC for credential fallback
        string? server = null;
        if (path.StartsWith(@"\\"))
        {
            // "\\srv\C$\x" trims to "srv\C$\x", and its first segment "srv" is the server used for
            // the credential prompt.
            var parts = path.TrimStart('\\').Split('\\');
            if (parts.Length >= 1) server = parts[0];
        }

        try
        {
            // The first matching catch wins: authentication failures on a UNC path go to the
            // prompt, and everything else falls through to the generic handler.
            TryRead();
        }
        catch (Exception ex) when (IsAuthError(ex) && server != null)
        {
            // Server is accessible but credentials were missing/wrong — prompt
            var suggested = _serverCredentials.ContainsKey(server) ? "" : "server";
            // Exactly one retry follows accepted credentials; a second failure is shown without
            // prompting again. A declined prompt leaves the cancellation message.
            if (PromptServerCredentials(server, suggested))
            {
                try { TryRead(); return; }
                catch (Exception ex2)
                {
                    _rtfConfigContent.Text = $"Cannot read file:\r\n{path}\r\n\r\n{ex2.Message}";
                    _statusLabel.Text = "Error: " + ex2.Message;
                    return;
                }
            }
            _rtfConfigContent.Text = "Authentication cancelled.";
            _statusLabel.Text = "Authentication cancelled.";
        }
        catch (Exception ex)
        {
            _rtfConfigContent.Text = $"Cannot read file:\r\n{path}\r\n\r\n{ex.Message}";
            _statusLabel.Text = "Error reading file: " + ex.Message;
        }
    }

    // ------------------------------------------------------------------ //
    //  Registry tab — flyout (reference content)                          //
    // ------------------------------------------------------------------ //

    private void ShowRegFlyout(string valueName)
    {
        // The NDES description and link tables are used when the current role includes NDES; every
        // other role uses the CA tables.
        var isNdes = AppSettings.HasRole(_currentRegRole, "NDES");
        Dictionary<string, (string Description, string CertUtilCmd)> reference = isNdes ? NdesRegistryReference() : CaRegistryReference();
        var links = isNdes ? NdesRegistryLinks() : CaRegistryLinks();
        // Strips surrounding parentheses so "(Default)" looks up "Default". On a miss, info stays
        // the default tuple with null fields and linkInfo stays null; the empty checks below then
        // show only the fallback text.
        var key = valueName.TrimStart('(').TrimEnd(')');
        reference.TryGetValue(key, out var info);
        links.TryGetValue(key, out var linkInfo);

        // Select description based on current language
        var description = info.Description;
        // The French text replaces the English one only when a non-empty entry exists; otherwise
        // the English description is kept.
        if (Lang.IsFrench)
        {
            var descsFr = isNdes ? NdesRegistryDescFr() : CaRegistryDescFr();
            if (descsFr.TryGetValue(key, out var frDesc) && !string.IsNullOrEmpty(frDesc))
                description = frDesc;
        }

        _lblFlyoutTitle.Text = valueName;

        // Usable width is the flyout width minus body padding and a 20 px allowance; anything
        // under 80 px falls back to 280.
        var flyoutWidth = _pnlRegFlyout.Width - _pnlFlyoutBody.Padding.Horizontal - 20;
        if (flyoutWidth < 80) flyoutWidth = 280;

        _pnlFlyoutBody.SuspendLayout();
        // Iterates over a copied list because disposing a control removes it from its parent's
        // collection while the loop is running.
        foreach (Control c in _pnlFlyoutBody.Controls.Cast<Control>().ToList())
            c.Dispose();
        _pnlFlyoutBody.Controls.Clear();

        // Description
        var lblDesc = new Label
        {
            Text      = string.IsNullOrEmpty(description) ? Lang.T("No reference information is available for this registry value.") : description,
            AutoSize  = true,
            MaximumSize = new Size(flyoutWidth, 0),
            Width     = flyoutWidth,
            Font      = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(30, 30, 50),
            BackColor = Color.Transparent,
            Margin    = new Padding(0, 0, 0, 10)
        };
        // A MaximumSize with height 0 lets the auto-sized label wrap at flyoutWidth and grow
        // downward as far as the text needs.
        _pnlFlyoutBody.Controls.Add(lblDesc);

        // Certutil command block
        if (!string.IsNullOrEmpty(info.CertUtilCmd))
        {
            // Shown only when the reference entry has a certutil command; the read-only multiline
            // box lets the user select and copy it.
            var lblCmd = new Label
            {
                Text      = Lang.T("certutil command:"),
                Width     = flyoutWidth, AutoSize = false, Height = 18,
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(44, 80, 140),
                BackColor = Color.Transparent,
                Margin    = new Padding(0, 0, 0, 3)
            };
            var txtCmd = new TextBox
            {
                Text      = info.CertUtilCmd,
                Width     = flyoutWidth, Height = 54,
                Multiline = true, ReadOnly = true,
                Font      = new Font("Consolas", 8.5f),
                BackColor = Color.FromArgb(222, 230, 248),
                ForeColor = Color.FromArgb(20, 20, 80),
                BorderStyle = BorderStyle.FixedSingle,
                ScrollBars  = ScrollBars.Vertical,
                Margin    = new Padding(0, 0, 0, 10)
            };
            _pnlFlyoutBody.Controls.Add(lblCmd);
            _pnlFlyoutBody.Controls.Add(txtCmd);
        }

        // References
        if (linkInfo != null && linkInfo.Length > 0)
        {
            // Each link entry is a (url, label, trusted) tuple and gets one row with a badge and a
            // link.
            var lblRefs = new Label
            {
                Text      = Lang.T("References:"),
                Width     = flyoutWidth, AutoSize = false, Height = 18,
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(44, 80, 140),
                BackColor = Color.Transparent,
                Margin    = new Padding(0, 2, 0, 4)
            };
            _pnlFlyoutBody.Controls.Add(lblRefs);

            // A single ToolTip component serves every caution tip in this flyout.
            var tt = new System.Windows.Forms.ToolTip { InitialDelay = 300 };

            foreach (var (url, refLabel, trusted) in linkInfo)
            {
                // Each row: badge + clickable link
                var row = new FlowLayoutPanel
                {
                    Width        = flyoutWidth, AutoSize = true,
                    FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
                    WrapContents  = false,
                    BackColor     = Color.Transparent,
                    Margin        = new Padding(0, 1, 0, 3)
                };

                // Badge label: ✔ green for official, ➜ amber for community
                var badge = new Label
                {
                    Text      = trusted ? "✔" : "➜",
                    ForeColor = trusted ? Color.FromArgb(0, 140, 60) : Color.FromArgb(200, 100, 0),
                    Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                    AutoSize  = true,
                    Margin    = new Padding(0, 1, 4, 0)
                };

                var link = new LinkLabel
                {
                    Text        = refLabel,
                    AutoSize    = true,
                    MaximumSize = new Size(flyoutWidth - 24, 0),
                    Font        = new Font("Segoe UI", 8.5f),
                    Margin      = new Padding(0, 1, 0, 0)
                };
                // UseShellExecute hands the URL to the system's default handler instead of
                // starting it as an executable.
                link.LinkClicked += (_, _) =>
                    Process.Start(new ProcessStartInfo { UseShellExecute = true, FileName = url });

                // Only untrusted links get the caution tooltip, on both the badge and the link
                // text.
                if (!trusted)
                {
                    var caution = Lang.T("Caution: this may not be official Microsoft documentation.");
                    tt.SetToolTip(badge, caution);
                    tt.SetToolTip(link, caution);
                }

                row.Controls.Add(badge);
                row.Controls.Add(link);
                _pnlFlyoutBody.Controls.Add(row);
            }
        }

        _pnlFlyoutBody.ResumeLayout();
        if (_userSettings.DarkMode) ApplyDarkModeWalk(_pnlFlyoutBody);
        // The flyout is shown only after its body is fully built; a registry server click hides it
        // again.
        _pnlRegFlyout.Visible = true;
    }
}
