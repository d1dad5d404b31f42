using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm
    {
        // The Settings tab: a left nav (App Settings, Help, About), a divider and a content panel
        // holding one detail panel per section. SettingsTabScope is the page's closure: it keeps the detail
        // panels by name and switches them in SelectSection, which also applies the App Settings
        // PIN grace period and remembers the last section.
        private TabPage BuildTabSettings()
        {
            var page = new TabPage("  ⚙  Settings  ")
            {
                BackColor = ClrBackground,
                Padding = new Padding(0)
            };
            var pnlNav = new Panel
            {
                Width = 210,
                Dock = DockStyle.Left,
                BackColor = ClrBtnBlue
            };
            var divider = new Panel
            {
                Width = 2,
                Dock = DockStyle.Left,
                BackColor = Color.FromArgb(200, 210, 230)
            };
            var content = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ClrBackground
            };

            var nav = new SettingsTabScope
            {
                fzg = this,
                detailPanels = new Dictionary<string, Panel>(StringComparer.Ordinal),
                pnlNav = pnlNav
            };

            var sections = new (string Name, string Icon, Action<SettingsDetailScope> Build)[]
            {
                ("App Settings", "🔧", BuildAppSettingsSection),
                ("Archive",      "🗄", BuildCertArchiveSection),
                ("Help",         "❓", BuildHelpSection),
                ("About",        "ℹ", BuildAboutSection),
            };

            int y = 16;
            foreach (var (name, icon, build) in sections)
            {
                var scope = new SettingsDetailScope
                {
                    gcc = nav,
                    detail = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, Visible = false }
                };
                build(scope);
                nav.detailPanels[name] = scope.detail;
                content.Controls.Add(scope.detail);

                var btn = new Panel
                {
                    Tag = name,
                    Location = new Point(0, y),
                    Width = 210,
                    Height = 54,
                    BackColor = ClrBtnBlue,
                    Cursor = Cursors.Hand
                };
                var lbl = new Label
                {
                    Text = icon + "  " + Lang.T(name),
                    Tag = $"nav:{icon}  |{name}",
                    Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    ForeColor = Color.White,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(14, 0, 0, 0),
                    Cursor = Cursors.Hand
                };
                btn.Controls.Add(lbl);
                var click = new NavButtonScope { btn = btn, Nav = nav };
                btn.Click += click.ButtonClick;
                lbl.Click += click.LabelClick;
                pnlNav.Controls.Add(btn);
                y += 56;
            }

            _navigateToSettingsSection = nav.SelectSectionByName;

            // The last section is restored after start-up (MainForm.InitialLoad.cs). Until then Help shows:
            // selecting App Settings counts as a visit and starts its update check.
            nav.SelectSectionByName("Help");

            page.Controls.Add(content);
            page.Controls.Add(divider);
            page.Controls.Add(pnlNav);
            return page;
        }

        // ── App Settings: PIN lock, then a hub of section cards with a breadcrumb ─────────────────
        private void BuildAppSettingsSection(SettingsDetailScope scope)
        {
            var detail = scope.detail;
            var app = new AppSettingsSectionScope { gjy = scope, parentScope = scope };

            // Locked view: the PIN (or TOTP) prompt opens from the Unlock button.
            pnlLocked = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };
            var lblLocked = new Label
            {
                Text = Lang.T("🔒  App Settings are locked.\nEnter the settings PIN (or an authenticator code) to continue."),
                AutoSize = false,
                Size = new Size(560, 50),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 11f),
                ForeColor = Color.FromArgb(40, 60, 110)
            };
            var btnUnlock = new Button
            {
                Text = Lang.T("🔓  Unlock"),
                Size = new Size(160, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(25, 55, 130),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnUnlock.FlatAppearance.BorderSize = 0;
            btnUnlock.Click += BtnUnlockSettings_Click;
            pnlLocked.Controls.Add(lblLocked);
            pnlLocked.Controls.Add(btnUnlock);
            app.pnlLocked = pnlLocked;
            app.lblLocked = lblLocked;
            app.btnUnlock = btnUnlock;
            pnlLocked.Resize += app.PnlLocked_Resize;

            // Unlocked view: breadcrumb on top, the section pages below it.
            // The breadcrumb is not docked: BuildBreadcrumb brings it to the front, which would
            // change the dock order, so it sits in the band the panel's top padding leaves free.
            pnlUnlocked = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, Visible = false, Padding = new Padding(0, 30, 0, 0) };
            app.pnlUnlocked = pnlUnlocked;
            app.pnlBreadcrumb = new Panel { Location = new Point(0, 0), Size = new Size(2000, 30), BackColor = Color.FromArgb(235, 240, 250), Padding = new Padding(12, 0, 0, 0) };
            var pages = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };
            // The nav tiles are the lookup for NavigateToSection and SelectNavTile; the hub cards
            // and the breadcrumb are what the user clicks, so the tiles stay hidden.
            app.pnlAppNav = new Panel { Visible = false };

            Panel Page() => new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };

            var scheduled = BuildScheduledTasksSettingsPanel();
            scheduled.Visible = false;
            _backupTabPanel = Page();
            BuildBackupTab();
            var logs = BuildLogsContentPanel();
            logs.Visible = false;
            var ctx = new AppSettingsPageContext
            {
                pageContext = app,
                installationId = AppSettings.GetOrCreateInstallationId(),
                appVerBase = "Lordalin " + (Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "")
            };
            var application = BuildAppSettingsApplicationPage(app, ctx);
            var security = BuildAppSettingsSecurityPage(app, ctx);
            var servers = BuildAppSettingsServersPage(app);
            var hubObjects = Page();
            var eventLogging = BuildAppSettingsEventLoggingPage(app);
            app.scBeta = Page();
            var hubSystem = Page();
            var hubData = Page();
            var hubConfigs = Page();
            // The common save reads every page's inputs; an edit restarts the autosave timer.
            app._autoSaveTimer = new System.Windows.Forms.Timer { Interval = 1500 };
            app._autoSaveTimer.Tick += app.AutoSaveTimer_Tick;

            // Hub order and places follow the Help topic "App Settings".
            app.innerSections = new (string, string, Panel)[]
            {
                ("Beta",              "⚙",  app.scBeta),
                ("System",            "🖥",  hubSystem),
                ("Application",       "🧩", application),
                ("Scheduled Tasks",   "🗓",  scheduled),
                ("Event Logging",     "📣", eventLogging),
                ("Events to Track",   "🎯", BuildAppSettingsEventsToTrackPage(app)),
                ("Backup",            "💾", _backupTabPanel),
                ("Security",          "🔐", security),
                ("Organisation",      "🏢", BuildAppSettingsOrganisationPage(app)),
                ("Doc Template",      "📄", BuildAppSettingsDocTemplatePage(app)),
                ("Objects",           "🧱", hubObjects),
                ("PKI Servers",       "🖧",  servers),
                ("PKI Groups",        "👥", BuildAppSettingsPkiGroupsPage(app)),
                ("Database",          "🛢",  BuildAppSettingsDatabasePage(app)),
                ("Data",              "🗃",  hubData),
                ("Logs",              "📜", logs),
                ("Data Locations",    "📁", BuildAppSettingsDataLocationsPage(app)),
                ("Configs",           "🧰", hubConfigs),
                ("Foreign Forests",   "🌲", BuildAppSettingsForeignForestsPage(app)),
                ("Template Settings", "📋", BuildAppSettingsTemplateSettingsPage(app)),
                ("Cert Expiry",       "⏳", BuildAppSettingsCertExpiryPage(app)),
                ("References",        "🔗", BuildAppSettingsReferencesPage(app)),
                ("ACME Connector",    "🔑", BuildAppSettingsAcmePage(app)),
                ("Email / SMTP",      "✉",  BuildAppSettingsEmailPage(app)),
                ("Pending Requests",  "⏱",  BuildAppSettingsPendingRequestsPage(app)),
                ("Assessments",       "📊", BuildAppSettingsAssessmentsPage(app)),
            };
            app.sectionParent = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Application"]       = "System",
                ["Scheduled Tasks"]   = "System",
                ["Event Logging"]     = "System",
                ["Events to Track"]   = "System",
                ["Doc Template"]      = "Organisation",
                ["Logs"]              = "Data",
                ["Data Locations"]    = "Data",
                ["PKI Servers"]       = "Objects",
                ["PKI Groups"]        = "Objects",
                ["Foreign Forests"]   = "Configs",
                ["Template Settings"] = "Configs",
                ["Cert Expiry"]       = "Configs",
                ["References"]        = "Configs",
                ["ACME Connector"]    = "Configs",
            };

            foreach (var (name, _, panel) in app.innerSections)
            {
                pages.Controls.Add(panel);
                app.pnlAppNav.Controls.Add(new Panel { Tag = name });
            }

            // The root page: a search box and one card per top-level section.
            app.txtBetaSearch = new TextBox
            {
                Location = new Point(20, 14),
                Width = 360,
                Font = new Font("Segoe UI", 10f),
                PlaceholderText = Lang.T("Search settings — * wildcard, & AND, + OR")
            };
            app.betaFlow = new FlowLayoutPanel
            {
                Location = new Point(20, 50),
                Size = new Size(900, 600),
                AutoScroll = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                BackColor = ClrBackground
            };
            app.betaCards = new List<(string, Panel)>();
            foreach (var (name, emoji, _) in app.innerSections)
            {
                if (name == "Beta" || app.sectionParent.ContainsKey(name)) continue;
                var card = new Panel
                {
                    Width = 220,
                    Height = 140,
                    Margin = new Padding(10),
                    BackColor = Color.FromArgb(245, 248, 254),
                    BorderStyle = BorderStyle.FixedSingle,
                    Cursor = Cursors.Hand
                };
                var lblIcon = new Label { Text = emoji, Location = new Point(0, 14), Size = new Size(220, 56), Font = new Font("Segoe UI Emoji", 28f), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(40, 80, 150), Cursor = Cursors.Hand };
                var lblName = new Label { Text = Lang.T(name), Location = new Point(0, 80), Size = new Size(220, 24), Font = new Font("Segoe UI", 11f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(30, 60, 120), Cursor = Cursors.Hand };
                var lblOpen = new Label { Text = Lang.T("Open →"), Location = new Point(0, 108), Size = new Size(220, 20), Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(120, 140, 170), Cursor = Cursors.Hand };
                card.Controls.AddRange(new Control[] { lblIcon, lblName, lblOpen });
                string target = name;
                EventHandler open = (_, _) => app.NavigateToSection(target, true);
                card.Click += open;
                lblIcon.Click += open;
                lblName.Click += open;
                lblOpen.Click += open;
                app.betaFlow.Controls.Add(card);
                app.betaCards.Add((name, card));
            }
            app.scBeta.Controls.Add(app.txtBetaSearch);
            app.scBeta.Controls.Add(app.betaFlow);
            app.txtBetaSearch.TextChanged += app.OnBetaSearchChanged;
            app.scBeta.Resize += app.OnBetaResized;

            // Hub pages list their child sections as cards.
            app.BuildHubCards(hubSystem, "System");
            app.BuildHubCards(hubData, "Data");
            app.BuildHubCards(hubObjects, "Objects");
            app.BuildHubCards(hubConfigs, "Configs");
            // Organisation is a page of its own that also hosts a child (Doc Template): its card
            // sits below the logo, without a second header.
            var orgChildren = new Panel { Location = new Point(0, 186), Size = new Size(500, 240) };
            app.BuildHubCards(orgChildren, "Organisation", true);
            app.scOrg.Controls.Add(orgChildren);

            // Save & Apply and Discard for the inputs of every page.
            var saveBar = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = Color.FromArgb(235, 240, 250) };
            app.btnAppSave = MakeButton(Lang.T("💾  Save && Apply"), 20, Color.FromArgb(25, 55, 130), 150);
            app.btnAppSave.Top = 7;
            app.btnAppSave.Height = 30;
            app.btnAppSave.Click += app.BtnAppSave_Click;
            var btnDiscard = MakeButton(Lang.T("Discard"), 180, Color.FromArgb(110, 120, 140), 100);
            btnDiscard.Top = 7;
            btnDiscard.Height = 30;
            btnDiscard.Click += BtnSettingsDiscard_Click;
            saveBar.Controls.Add(app.btnAppSave);
            saveBar.Controls.Add(btnDiscard);

            pnlUnlocked.Controls.Add(pages);
            pnlUnlocked.Controls.Add(saveBar);
            pnlUnlocked.Controls.Add(app.pnlBreadcrumb);
            pnlUnlocked.Controls.Add(app.pnlAppNav);
            app.NavigateToSection("Beta", false);

            _navigateToAppInnerSection = section =>
            {
                // A section asked for while locked opens once the PIN is entered.
                _navigateToSettingsSection?.Invoke("App Settings");
                if (_settingsUnlocked) app.NavigateToSection(section, false);
                else _pendingAppInnerSection = section;
            };

            // Idle auto-lock: the timer ticks while the unlocked page is shown.
            settingsIdleTimer?.Stop();
            settingsIdleTimer = new System.Windows.Forms.Timer { Interval = 15000 };
            settingsIdleTimer.Tick += SettingsIdleTimer_Tick;
            app.settingsIdleTimer = settingsIdleTimer;
            detail.VisibleChanged += Detail_VisibleChanged;
            scope.gcc.HookActivity(pnlUnlocked);

            detail.Controls.Add(pnlUnlocked);
            detail.Controls.Add(pnlLocked);
        }

        // App Settings › System › Application: version, log folder, installation ID, activation,
        // and backup / restore / migration of this installation. Its handlers are in
        // AppSettingsPageContext (MainForm.AppSettingsPage.cs).
        private Panel BuildAppSettingsApplicationPage(AppSettingsSectionScope app, AppSettingsPageContext ctx)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
            app.scApp = pnl;
            int y = 20;
            void Caption(string text) =>
                pnl.Controls.Add(new Label { Text = text, Location = new Point(20, y + 3), Size = new Size(150, 20), Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120) });
            Button ActionButton(string text, int x, int width)
            {
                var b = MakeButton(text, x, Color.FromArgb(25, 55, 130), width);
                b.Top = y;
                b.Height = 30;
                pnl.Controls.Add(b);
                return b;
            }

            Caption(Lang.T("Version"));
            app.lblAppVersion = new Label { Text = ctx.appVerBase, Location = new Point(176, y + 3), AutoSize = true, Font = new Font("Segoe UI", 9f) };
            pnl.Controls.Add(app.lblAppVersion);
            y += 34;

            Caption(Lang.T("Log folder"));
            ctx.txtLogFolderVal = new TextBox { Location = new Point(176, y), Width = 420, ReadOnly = true, Font = new Font("Segoe UI", 9f) };
            pnl.Controls.Add(ctx.txtLogFolderVal);
            ctx.RefreshLogFolder();
            y += 34;

            Caption(Lang.T("Installation ID"));
            var txtInstallId = new TextBox { Text = ctx.installationId, Location = new Point(176, y), Width = 360, ReadOnly = true, Font = new Font("Segoe UI", 9f) };
            var btnCopyId = new Button { Text = "📋", Location = new Point(542, y - 1), Size = new Size(30, 25), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnCopyId.Click += ctx.OnCopyInstallationId;
            pnl.Controls.Add(txtInstallId);
            pnl.Controls.Add(btnCopyId);
            y += 34;

            // The status text is written by the licence refresh (MainForm.LicenseState.cs) and after an
            // activation; the button opens the activation form, which checks the code.
            Caption(Lang.T("Activation"));
            _lblAppSettingsActStatus = new Label { Location = new Point(176, y + 3), Size = new Size(480, 20), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            pnl.Controls.Add(_lblAppSettingsActStatus);
            y += 28;
            _btnAppSettingsActivate = ActionButton(Lang.T("Activate"), 176, 130);
            _btnAppSettingsActivate.Click += ctx.OnActivate;
            var lnkPurchase = new LinkLabel { Text = Lang.T("Purchase a licence"), Location = new Point(318, y + 7), AutoSize = true, Font = new Font("Segoe UI", 9f) };
            lnkPurchase.LinkClicked += app.gjy.gcc.OnPurchaseLinkClicked;
            pnl.Controls.Add(lnkPurchase);
            ctx.lblActStatus = _lblAppSettingsActStatus;
            ctx.btnActivate = _btnAppSettingsActivate;
            y += 50;

            Caption(Lang.T("Backup && Migration"));
            ctx.btnMigBackup = ActionButton(Lang.T("Backup Now"), 176, 120);
            ctx.btnMigRestore = ActionButton(Lang.T("Restore"), 302, 100);
            ctx.btnMigMigrate = ActionButton(Lang.T("Migrate…"), 408, 100);
            // Migration deactivates this installation, so it is offered only after a backup.
            ctx.btnMigMigrate.Enabled = false;
            ctx.btnMigBackup.Click += ctx.OnBackup;
            ctx.btnMigRestore.Click += ctx.OnRestore;
            ctx.btnMigMigrate.Click += ctx.OnMigrate;
            y += 36;
            ctx.lblMigStatus = new Label { Location = new Point(176, y), AutoSize = true, Font = new Font("Segoe UI", 9f) };
            pnl.Controls.Add(ctx.lblMigStatus);
            y += 40;

            Caption(Lang.T("Language"));
            _cmbLanguage = new ComboBox { Location = new Point(176, y), Width = 160, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9f) };
            _cmbLanguage.Items.AddRange(new object[] { "English", "Français" });
            _cmbLanguage.SelectedIndex = _userSettings.Language == "fr" ? 1 : 0;
            _cmbLanguage.SelectedIndexChanged += app.gjy.gcc.LanguageChanged;
            _chkDarkMode = new CheckBox { Text = Lang.T("Dark mode"), Location = new Point(352, y + 2), AutoSize = true, Font = new Font("Segoe UI", 9f), Checked = _userSettings.DarkMode };
            _chkDarkMode.CheckedChanged += app.gjy.gcc.DarkModeChanged;
            pnl.Controls.Add(_cmbLanguage);
            pnl.Controls.Add(_chkDarkMode);
            y += 40;

            Caption(Lang.T("Temporary files"));
            var btnTemp = ActionButton(Lang.T("Delete Temporary Files…"), 176, 200);
            btnTemp.Click += app.gjy.gcc.OnDeleteTempFilesClick;
            y += 40;

            // Returns the application to its out-of-box state (activation is kept); it asks for
            // verification and confirmation first.
            Caption(Lang.T("Reset"));
            var btnReset = ActionButton(Lang.T("Reset Application Settings…"), 176, 220);
            btnReset.BackColor = Color.FromArgb(160, 40, 40);
            btnReset.Click += app.gjy.gcc.ResetSettingsClick;
            y += 50;

            // Update source (saved by Save & Apply), the versions it offers, logging and reload;
            // the handlers are AppSettingsSectionScope's (MainForm.SettingsHandlers.cs) and BtnReloadApp_Click.
            Caption(Lang.T("Updates"));
            app.chkAutoUpdate = chkAutoUpdate = new CheckBox { Text = Lang.T("Check for updates on startup"), Location = new Point(176, y + 2), AutoSize = true, Font = new Font("Segoe UI", 9f), Checked = _settings.AutoUpdate };
            app.WireAutoSaveCheck(chkAutoUpdate);
            pnl.Controls.Add(chkAutoUpdate);
            y += 30;
            Caption(Lang.T("Update source"));
            app.txtUpdateUrl = txtUpdateUrl = new TextBox { Text = _settings.UpdateSourceUrl, Location = new Point(176, y), Width = 420, Font = new Font("Segoe UI", 9f) };
            app.WireAutoSaveTextLeave(txtUpdateUrl);
            var btnCopyUrl = new Button { Text = "📋", Location = new Point(602, y - 1), Size = new Size(30, 25), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnCopyUrl.Click += app.TxtUpdateUrl_CopyClick;
            pnl.Controls.Add(txtUpdateUrl);
            pnl.Controls.Add(btnCopyUrl);
            y += 34;
            Caption(Lang.T("Versions"));
            app._versionManifestUrls = new List<string>();
            app._runningVer = Assembly.GetExecutingAssembly().GetName().Version;
            app.cmbVersionSelect = new ComboBox { Location = new Point(176, y + 3), Width = 240, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9f) };
            app.cmbVersionSelect.SelectedIndexChanged += app.CmbVersionSelect_SelectedIndexChanged;
            pnl.Controls.Add(app.cmbVersionSelect);
            app.btnLoadVersions = ActionButton("  ⟳ Load", 424, 100);
            app.btnLoadVersions.Click += app.BtnLoadVersions_Click;
            app.btnInstallVersion = ActionButton(Lang.T("Install"), 530, 100);
            app.btnInstallVersion.Enabled = false;
            app.btnInstallVersion.Click += app.BtnInstallVersion_Click;
            y += 40;
            Caption(Lang.T("Logging"));
            app.chkVerboseLogging = chkVerboseLogging = new CheckBox { Text = Lang.T("Verbose logging"), Location = new Point(176, y + 2), AutoSize = true, Font = new Font("Segoe UI", 9f), Checked = _settings.VerboseLogging };
            chkVerboseLogging.CheckedChanged += app.ChkVerboseLogging_CheckedChanged;
            app.chkDebugMode = chkDebugMode = new CheckBox { Text = Lang.T("Debug mode"), Location = new Point(352, y + 2), AutoSize = true, Font = new Font("Segoe UI", 9f), Checked = _settings.DebugMode };
            chkDebugMode.CheckedChanged += app.ChkDebugMode_CheckedChanged;
            app.WireAutoSaveCheck(chkVerboseLogging);
            app.WireAutoSaveCheck(chkDebugMode);
            pnl.Controls.Add(chkVerboseLogging);
            pnl.Controls.Add(chkDebugMode);
            y += 36;
            Caption(Lang.T("Reload"));
            app.btnReloadApp = btnReloadApp = ActionButton(Lang.T("  ↺  Reload Application"), 176, 200);
            btnReloadApp.Click += BtnReloadApp_Click;
            y += 50;

            // Health View's auto-refresh, App Settings' re-lock and the CA events' days, shown as
            // read (MainForm.cs); a change saves all three (SaveTimings).
            void Timing(string caption, NumericUpDown num, int value, string unit, EventHandler changed)
            {
                Caption(caption);
                num.Location = new Point(176, y);
                num.Width = 80;
                num.Font = new Font("Segoe UI", 9f);
                num.Value = value;
                num.ValueChanged += changed;
                pnl.Controls.Add(num);
                pnl.Controls.Add(new Label { Text = unit, Location = new Point(262, y + 3), AutoSize = true, Font = new Font("Segoe UI", 9f) });
                y += 34;
            }
            Timing(Lang.T("Health refresh"), numHealthRefresh, HealthAutoRefreshSeconds, Lang.T("seconds (0 = off)"), NumHealthRefresh_ValueChanged);
            Timing(Lang.T("Settings re-lock"), numLockout, (int)SettingsGracePeriod.TotalMinutes, Lang.T("minutes"), NumLockout_ValueChanged);
            Timing(Lang.T("CA events"), numEvtDays, HealthEventsDays, Lang.T("days"), NumEvtDays_ValueChanged);
            lblTimStatus.Location = new Point(176, y);
            lblTimStatus.Font = new Font("Segoe UI", 9f);
            pnl.Controls.Add(lblTimStatus);

            pnl.VisibleChanged += ctx.OnVisibleChanged;
            _refreshAppLogFolder = ctx.RefreshLogFolder;
            _refreshAppVersion = ctx.CheckForUpdatesAsync;
            return pnl;
        }

        // App Settings › Security: the PIN bypass, the CA-restart switch and the authenticator
        // (TOTP) users. Its handlers are in SecuritySettingsContext (MainForm.SecuritySettings.cs,
        // MainForm.TotpSettings.GenerateQr.cs).
        private Panel BuildAppSettingsSecurityPage(AppSettingsSectionScope app, AppSettingsPageContext ctx)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
            app.scSecurity = pnl;
            var sec = new SecuritySettingsContext { owner = ctx };
            Label Heading(string text, int top)
            {
                var l = new Label { Text = text, Location = new Point(20, top), AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120) };
                pnl.Controls.Add(l);
                return l;
            }
            Button SmallButton(string text, int x, int top, int width)
            {
                var b = MakeButton(text, x, Color.FromArgb(25, 55, 130), width);
                b.Top = top;
                b.Height = 28;
                pnl.Controls.Add(b);
                return b;
            }

            Heading(Lang.T("PIN"), 16);
            sec.chkBypassPin = new CheckBox { Text = Lang.T("Remove PIN requirements"), Location = new Point(24, 44), AutoSize = true, Font = new Font("Segoe UI", 9f), Checked = _settings.BypassPinRequirement };
            sec.chkBypassPin.CheckedChanged += sec.OnBypassPinChanged;
            sec.chkAllowCaRestart = new CheckBox { Text = Lang.T("Allow CA service restart from Health View"), Location = new Point(24, 70), AutoSize = true, Font = new Font("Segoe UI", 9f), Checked = AuditService.GetAppKv("AllowCaServiceRestart", "0") == "1" };
            sec.chkAllowCaRestart.CheckedChanged += sec.OnAllowCaRestartChanged;
            pnl.Controls.Add(sec.chkBypassPin);
            pnl.Controls.Add(sec.chkAllowCaRestart);
            var btnChangePin = SmallButton(Lang.T("Reset Settings PIN…"), 420, 40, 170);
            btnChangePin.Click += app.gjy.gcc.ChangePinClick;

            Heading(Lang.T("Authenticator App (TOTP)"), 110);
            pnl.Controls.Add(new Label { Text = Lang.T("User name:"), Location = new Point(24, 143), AutoSize = true, Font = new Font("Segoe UI", 9f) });
            sec.txtTotpUser = new TextBox { Location = new Point(110, 140), Width = 220, Font = new Font("Segoe UI", 9f) };
            pnl.Controls.Add(sec.txtTotpUser);
            var btnGenerate = SmallButton(Lang.T("Generate QR"), 340, 138, 120);
            btnGenerate.Click += sec.BtnGenerateQr_Click;

            sec.picQr = new PictureBox { Location = new Point(24, 176), Size = new Size(180, 180), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            sec.picQr.Paint += sec.OnQrPaint;
            pnl.Controls.Add(sec.picQr);

            // Manual entry (issuer and secret) for devices that cannot scan, then the test code
            // that registers the user once it matches.
            sec.pnlManual = new Panel { Location = new Point(220, 176), Size = new Size(480, 180), Visible = false };
            sec.pnlManual.Controls.Add(new Label { Text = Lang.T("Account name:"), Location = new Point(0, 4), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) });
            sec.lblManualIssuerVal = new Label { Location = new Point(120, 4), AutoSize = true, Font = new Font("Consolas", 9f) };
            sec.pnlManual.Controls.Add(new Label { Text = Lang.T("Secret key:"), Location = new Point(0, 30), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) });
            sec.lblManualKeyVal = new Label { Location = new Point(120, 30), AutoSize = true, Font = new Font("Consolas", 9f) };
            var btnCopyKey = new Button { Text = "📋", Location = new Point(430, 24), Size = new Size(30, 25), FlatStyle = FlatStyle.Flat };
            btnCopyKey.Click += sec.OnCopyManualKey;
            sec.pnlManual.Controls.Add(new Label { Text = Lang.T("Code from the app:"), Location = new Point(0, 70), AutoSize = true, Font = new Font("Segoe UI", 9f) });
            sec.txtTestCode = new TextBox { Location = new Point(120, 67), Width = 100, Font = new Font("Consolas", 10f) };
            var btnTest = new Button { Text = Lang.T("Verify & Register"), Location = new Point(230, 65), Size = new Size(140, 28), FlatStyle = FlatStyle.Flat };
            btnTest.Click += sec.BtnTestCode_Click;
            sec.pnlManual.Controls.AddRange(new Control[] { sec.lblManualIssuerVal, sec.lblManualKeyVal, btnCopyKey, sec.txtTestCode, btnTest });
            pnl.Controls.Add(sec.pnlManual);

            Heading(Lang.T("Registered users"), 372);
            sec.lstTotpUsers = new ListBox { Location = new Point(24, 400), Size = new Size(420, 120), Font = new Font("Segoe UI", 9f) };
            sec.lstTotpUsers.SelectedIndexChanged += sec.LstTotpUsers_SelectedIndexChanged;
            pnl.Controls.Add(sec.lstTotpUsers);
            sec.btnRemoveTotp = SmallButton(Lang.T("Remove"), 454, 400, 100);
            sec.btnRemoveTotp.BackColor = Color.FromArgb(160, 40, 40);
            sec.btnRemoveTotp.Click += sec.RemoveTOTPUser;
            sec.RefreshTotpUsersList();

            pnl.VisibleChanged += sec.ScSecurity_VisibleChanged;
            return pnl;
        }

        // App Settings › Objects › PKI Servers: the servers the console works with and their roles.
        // Adding runs through btnAddServer_Click / BtnAddOuServers_Click (its OU picked with Browse…), role and source edits
        // save at once (SettingsTabScope), Remove asks first.
        private Panel BuildAppSettingsServersPage(AppSettingsSectionScope app)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, Visible = false };
            app.scServers = pnl;
            var roles = new[] { "CA", "Root CA", "Issuing CA", "OCSP", "CDP", "CEPS", "CEWS", "NDES", "MGMT", "DB", "OTHER" };

            txtNewServer = new TextBox { Location = new Point(20, 16), Width = 260, Font = new Font("Segoe UI", 9f), PlaceholderText = Lang.T("server.domain — or * to scan AD") };
            cmbNewRole = new ComboBox { Location = new Point(288, 16), Width = 130, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9f) };
            cmbNewRole.Items.Add(Lang.T("— Role —"));
            cmbNewRole.Items.AddRange(roles);
            cmbNewRole.SelectedIndex = 0;
            btnAddServer = new Button { Text = Lang.T("+ Add"), Location = new Point(426, 14), Size = new Size(90, 28), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(25, 55, 130), ForeColor = Color.White, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Enabled = false };
            btnAddServer.FlatAppearance.BorderSize = 0;
            chkScanOu = new CheckBox { Text = Lang.T("Restrict scan to OU"), Location = new Point(20, 50), AutoSize = true, Font = new Font("Segoe UI", 9f) };
            txtScanOu = new TextBox { Location = new Point(170, 48), Width = 346, Font = new Font("Segoe UI", 9f), Enabled = false, Text = AppSettings.LoadAdScanOuPath() };
            btnAddOuServers = new Button { Text = Lang.T("Add from OU…"), Location = new Point(526, 46), Size = new Size(120, 28), FlatStyle = FlatStyle.Flat };
            var btnRemove = new Button { Text = Lang.T("Remove Selected"), Location = new Point(526, 14), Size = new Size(120, 28), FlatStyle = FlatStyle.Flat };
            var btnImport = new Button { Text = Lang.T("Import Collection…"), Location = new Point(654, 14), Size = new Size(140, 28), FlatStyle = FlatStyle.Flat };
            var btnBrowseOu = new Button { Text = Lang.T("Browse…"), Location = new Point(654, 46), Size = new Size(140, 28), FlatStyle = FlatStyle.Flat };
            (pnlOuSpin, ouSpinTimer) = MakeLockSpinner("Loading OU computers…");
            pnlOuSpin.Visible = false;
            pnlOuSpin.Dock = DockStyle.Fill;

            app.txtNewServer = txtNewServer;
            app.cmbNewRole = cmbNewRole;
            app.btnAddServer = btnAddServer;
            app.chkScanOu = chkScanOu;
            app.txtScanOu = txtScanOu;
            app.btnAddOuServers = btnAddOuServers;
            app.pnlOuSpin = pnlOuSpin;
            app.ouSpinTimer = ouSpinTimer;
            txtNewServer.TextChanged += app.OnNewServerTextChanged;
            cmbNewRole.SelectedIndexChanged += app.OnNewRoleChanged;
            chkScanOu.CheckedChanged += app.ChkScanOu_CheckedChanged;
            chkScanOu.CheckedChanged += app.OnScanOuCheckedChanged;
            txtScanOu.TextChanged += app.OnScanOuTextChanged;
            btnAddServer.Click += btnAddServer_Click;
            btnAddOuServers.Click += BtnAddOuServers_Click;
            btnBrowseOu.Click += BtnBrowseScanOu_Click;
            btnRemove.Click += app.gjy.gcc.RemovePkiServersClick;
            btnImport.Click += app.gjy.gcc.ImportServerCollectionClick;

            _lstPkiServers = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                BackgroundColor = Color.White,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EditMode = DataGridViewEditMode.EditOnEnter
            };
            _lstPkiServers.Columns.Add(new DataGridViewTextBoxColumn { Name = "Server", HeaderText = Lang.T("Server"), ReadOnly = true, FillWeight = 50 });
            var roleCol = new DataGridViewComboBoxColumn { Name = "Role", HeaderText = Lang.T("Role"), FillWeight = 25, FlatStyle = FlatStyle.Flat };
            roleCol.Items.AddRange(roles);
            _lstPkiServers.Columns.Add(roleCol);
            var srcCol = new DataGridViewComboBoxColumn { Name = "Source", HeaderText = Lang.T("Source"), FillWeight = 25, FlatStyle = FlatStyle.Flat };
            srcCol.Items.AddRange("Direct Scan", "Offline Collector");
            _lstPkiServers.Columns.Add(srcCol);
            _lstPkiServers.CurrentCellDirtyStateChanged += app.gjy.gcc.OnPkiServersCurrentCellDirtyStateChanged;
            _lstPkiServers.CellValueChanged += app.gjy.gcc.OnPkiServersCellValueChanged;
            // The add controls sit in a top band; the list fills the rest of the page.
            var top = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = ClrBackground };
            top.Controls.AddRange(new Control[] { txtNewServer, cmbNewRole, btnAddServer, btnRemove, btnImport, chkScanOu, txtScanOu, btnAddOuServers, btnBrowseOu });
            var listHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 0, 20, 20), BackColor = ClrBackground };
            listHost.Controls.Add(_lstPkiServers);
            pnl.Controls.Add(pnlOuSpin);
            pnl.Controls.Add(listHost);
            pnl.Controls.Add(top);
            return pnl;
        }

        // ── Archive: the certificate archive (deleted / archived certificate rows), searched by
        // actor and date range the first time it is shown.
        private void BuildCertArchiveSection(SettingsDetailScope scope)
        {
            var arch = new CertArchiveScope { Section = scope };
            var bar = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(230, 236, 248) };
            bar.Controls.Add(new Label { Text = Lang.T("Archived by:"), Location = new Point(12, 15), AutoSize = true, Font = new Font("Segoe UI", 9f) });
            arch.txtActor = new TextBox { Location = new Point(100, 12), Width = 180, Font = new Font("Segoe UI", 9f) };
            bar.Controls.Add(new Label { Text = Lang.T("From:"), Location = new Point(292, 15), AutoSize = true, Font = new Font("Segoe UI", 9f) });
            arch.dtpFrom = new DateTimePicker { Location = new Point(336, 12), Width = 130, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
            bar.Controls.Add(new Label { Text = Lang.T("To:"), Location = new Point(476, 15), AutoSize = true, Font = new Font("Segoe UI", 9f) });
            arch.dtpTo = new DateTimePicker { Location = new Point(504, 12), Width = 130, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
            var btnSearch = new Button { Text = Lang.T("🔍  Search"), Location = new Point(646, 10), Size = new Size(100, 28), FlatStyle = FlatStyle.Flat };
            var btnClear = new Button { Text = Lang.T("Clear"), Location = new Point(752, 10), Size = new Size(70, 28), FlatStyle = FlatStyle.Flat };
            arch.lblArchStatus = new Label { Location = new Point(834, 15), AutoSize = true, Font = new Font("Segoe UI", 9f) };
            bar.Controls.AddRange(new Control[] { arch.txtActor, arch.dtpFrom, arch.dtpTo, btnSearch, btnClear, arch.lblArchStatus });

            arch.lvArch = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false, Font = new Font("Segoe UI", 9f) };
            foreach (var (text, width) in new[] { ("Archived At", 140), ("Archived By", 140), ("Common Name", 200), ("Serial Number", 180), ("Change Ref", 110),
                                                  ("CA", 160), ("Template", 150), ("Requester", 150), ("Revocation Reason", 140), ("Request ID", 80) })
                arch.lvArch.Columns.Add(Lang.T(text), width);
            var menu = new ContextMenuStrip();
            arch.mnuArchCopy = new ToolStripMenuItem(Lang.T("Copy value"));
            arch.mnuArchCopyRow = new ToolStripMenuItem(Lang.T("Copy row"));
            var mnuUndo = new ToolStripMenuItem(Lang.T("Undo archive deletion"));
            arch.mnuArchCopy.Click += arch.CopyCellClick;
            menu.Items.AddRange(new ToolStripItem[] { arch.mnuArchCopy, arch.mnuArchCopyRow, mnuUndo });
            menu.Opening += arch.ArchiveMenuOpening;
            arch.lvArch.ContextMenuStrip = menu;
            // Search, Clear, the first search on showing, Copy row and Undo run through WireArchiveSearch.
            WireArchiveSearch(arch.lvArch, arch.txtActor, arch.dtpFrom, arch.dtpTo, arch.lblArchStatus, scope.detail, btnSearch, btnClear, arch.mnuArchCopyRow, mnuUndo);

            scope.detail.Controls.Add(arch.lvArch);
            scope.detail.Controls.Add(bar);
        }

        // App Settings › System › Event Logging: Windows event log and SIEM forwarding.
        private Panel BuildAppSettingsEventLoggingPage(AppSettingsSectionScope app)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
            app.chkWinEvtLog = new CheckBox
            {
                Text = Lang.T("Write audit events to the Windows Event Log (Application log, source Lordalin)"),
                Location = new Point(20, 20),
                AutoSize = true,
                Font = new Font("Segoe UI", 9f),
                Checked = _settings.LogToWindowsEventLog
            };
            app.chkWinEvtLog.CheckedChanged += app.OnWinEvtLogChanged;
            pnl.Controls.Add(new Label { Text = Lang.T("SIEM forwarding:"), Location = new Point(20, 60), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) });
            app.cmbSiem = new ComboBox
            {
                Location = new Point(150, 56),
                Width = 180,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9f)
            };
            app.cmbSiem.Items.AddRange(new object[] { "None", "Splunk", "Sentinel", "QRadar", "Elastic", "Securonix" });
            app.pnlSiemForm = new Panel { Location = new Point(20, 96), Size = new Size(900, 380), BackColor = ClrBackground };
            int idx = app.cmbSiem.Items.IndexOf(_settings.SiemType ?? "None");
            app.cmbSiem.SelectedIndex = idx < 0 ? 0 : idx;
            app.BuildSiemForm(app.cmbSiem.SelectedItem?.ToString() ?? "None");
            app.cmbSiem.SelectedIndexChanged += app.OnSiemProviderChanged;
            var btnSave = new Button
            {
                Text = Lang.T("💾  Save"),
                Location = new Point(20, 486),
                Size = new Size(120, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(25, 55, 130),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Click += app.OnSaveEventLogging;
            app.lblEvtSaveStatus = new Label { Location = new Point(150, 494), AutoSize = true, Font = new Font("Segoe UI", 9f) };
            pnl.Controls.AddRange(new Control[] { app.chkWinEvtLog, app.cmbSiem, app.pnlSiemForm, btnSave, app.lblEvtSaveStatus });
            return pnl;
        }

        // ── Help: hub of topic groups → a group's topics → a topic, with a breadcrumb ─────────────
        // Help topic groups for the hub: each group and topic with the icon its card shows.
        private static readonly (string Group, string Desc, (string Topic, string Short)[] Topics)[] HelpGroups =
        {
            ("Getting Started", "🚀", new[]
            {
                ("Getting Started", "🚀"),
                ("Role Groups", "👥"),
                ("gMSA Service Account", "🔐"),
                ("SQL Server Setup", "🗄"),
                ("MySQL Setup", "🗄"),
                ("PostgreSQL Setup", "🗄"),
                ("Air-Gapped Environments", "🛰"),
                ("App Migration", "🚚"),
                ("Database Migration", "🔀"),
            }),
            ("Operations", "⚡", new[]
            {
                ("Certificate Finder", "🔍"),
                ("Certificate Issuance & Governance", "📝"),
                ("Pending Requests", "⏳"),
                ("Health Monitor", "🏥"),
                ("Health Probes", "🩺"),
                ("Operational Tasks", "📋"),
                ("Event IDs", "🆔"),
            }),
            ("Assessment", "🛡", new[]
            {
                ("Assessment", "🛡"),
                ("Certificate Templates", "📐"),
                ("PKI Groups", "👥"),
                ("Foreign Forest Scanning", "🌲"),
                ("Offline Collector", "📦"),
                ("Orphaned Keys", "🔑"),
                ("Controls", "✅"),
                ("Server Role Detection", "🖥"),
                ("Post-Quantum Roadmap Document", "⚛"),
            }),
            ("Administration", "⚙", new[]
            {
                ("App Settings", "🔧"),
                ("Audit Logs", "📜"),
                ("Permissions & Access", "🔏"),
                ("Administrator Badge", "🛡"),
                ("Troubleshooting", "🧰"),
            }),
            ("Licensing", "🔑", new[]
            {
                ("Licensing", "🔑"),
                ("Trial Mode", "⏱"),
                ("EULA", "📄"),
            }),
        };

        private void BuildHelpSection(SettingsDetailScope scope)
        {
            var help = new HelpSectionScope
            {
                settingsSection = scope,
                activeTopic = new string[1],
                helpGroups = HelpGroups,
                navLabels = new List<Label>()
            };
            help.showHubRef = help.ShowHubPanel;
            help.showCategoryRef = help.ShowCategoryPanel;
            help.showTopicRef = help.ShowTopicPanel;

            help.pnlHelpCrumb = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = Color.FromArgb(235, 240, 250), Padding = new Padding(12, 0, 0, 0) };
            var body = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };

            // Hub: search and one card per group.
            help.pnlHelpHub = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };
            help.txtHelpSearch = new TextBox { Location = new Point(20, 14), Width = 360, Font = new Font("Segoe UI", 10f), PlaceholderText = Lang.T("Search help — * wildcard, & AND, + OR") };
            var btnSearch = new Button { Text = Lang.T("🔍  Search"), Location = new Point(388, 12), Size = new Size(100, 28), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnSearch.Click += help.OnHelpSearchClick;
            help.txtHelpSearch.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                help.RunHelpSearch(help.txtHelpSearch.Text);
            };
            help.hubFlow = HelpFlow();
            help.pnlHelpHub.Controls.AddRange(new Control[] { help.txtHelpSearch, btnSearch, help.hubFlow });

            // Group page: its topics as cards.
            help.pnlHelpCategory = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, Visible = false };
            help.categoryFlow = HelpFlow();
            help.categoryFlow.Location = new Point(20, 14);
            help.pnlHelpCategory.Controls.Add(help.categoryFlow);

            // Topic page: the rich text, or one of the special views.
            help.pnlHelpCont = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false };
            var topicBar = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.FromArgb(245, 247, 252) };
            var btnPrint = new Button { Text = Lang.T("🖨  Print"), Location = new Point(8, 3), Size = new Size(90, 28), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnPrint.Click += help.PrintActiveTopic;
            topicBar.Controls.Add(btnPrint);
            help.rtfHelp = HelpRichText();

            help.pnlCmSwim = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White, Visible = false };
            help.pnlSwimCanvas = new Panel { Size = new Size(1000, 10), BackColor = Color.White };

            // Operational Tasks: a hub of its sub-pages; Daily Tasks is its own panel.
            help.pnlOpTasks = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, Visible = false };
            help.pnlOpSubHub = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };
            var opFlow = HelpFlow();
            opFlow.Location = new Point(20, 14);
            foreach (var (sub, icon) in new[] { ("Daily Tasks", "📋"), ("Weekly Tasks", "🗓"), ("Monthly Tasks", "📆"), ("Other Tasks", "🧰") })
            {
                string target = sub;
                opFlow.Controls.Add(CreateTileCard(sub, icon, null, () => help.ShowOpSub(target)));
            }
            help.pnlOpSubHub.Controls.Add(opFlow);
            help.pnlOpSubContent = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false };
            help.pnlDailyTasksHelp = BuildTabDailyTasks();
            help.rtfOpHelp = HelpRichText();
            help.pnlOpSubContent.Controls.Add(help.pnlDailyTasksHelp);
            help.pnlOpSubContent.Controls.Add(help.rtfOpHelp);
            help.pnlOpTasks.Controls.Add(help.pnlOpSubContent);
            help.pnlOpTasks.Controls.Add(help.pnlOpSubHub);

            // Controls: a hub of the control areas, each shown as rich text.
            help.pnlControls = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, Visible = false };
            help.pnlCtrlSubHub = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };
            var ctrlFlow = HelpFlow();
            ctrlFlow.Location = new Point(20, 14);
            foreach (var area in new[] { "CA", "OCSP", "NDES", "Templates", "CDP", "Active Directory", "OS Hardening",
                                         "Group Policy", "Security & ESC", "Survey", "Management", "Foreign Forest" })
            {
                string target = "Controls — " + area;
                ctrlFlow.Controls.Add(CreateTileCard(target, "✅", null, () => help.ShowCtrlSub(target)));
            }
            help.pnlCtrlSubHub.Controls.Add(ctrlFlow);
            help.pnlCtrlSubContent = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false };
            help.rtfCtrlHelp = HelpRichText();
            help.pnlCtrlSubContent.Controls.Add(help.rtfCtrlHelp);
            help.pnlControls.Controls.Add(help.pnlCtrlSubContent);
            help.pnlControls.Controls.Add(help.pnlCtrlSubHub);

            // Event IDs: the event IDs Lordalin writes, from its catalog, then the Windows event IDs.
            help.pnlEventIds = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false };
            help.lblEvtTitle = new Label { Dock = DockStyle.Top, Height = 32, Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Color.FromArgb(25, 70, 155), Padding = new Padding(10, 6, 0, 0) };
            help.lblEvtDesc = new Label { Dock = DockStyle.Top, Height = 40, Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(60, 70, 100), Padding = new Padding(10, 4, 10, 0) };
            var evtNav = new Panel { Dock = DockStyle.Left, Width = 200, BackColor = Color.FromArgb(245, 248, 254) };
            _eventIdGrids = new List<DataGridView>();
            _eventIdNavLabels = new List<Label>();
            // One nav label and grid per tab, in the order of OnEventTab0Click..OnEventTab3Click.
            DataGridView EventTab(string title, EventHandler click)
            {
                var navLbl = new Label
                {
                    Text = "    " + Lang.T(title),
                    Tag = title,
                    Location = new Point(0, 8 + 30 * _eventIdNavLabels.Count),
                    Size = new Size(200, 30),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Cursor = Cursors.Hand
                };
                navLbl.Click += click;
                evtNav.Controls.Add(navLbl);
                help.navLabels.Add(navLbl);
                var grid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    RowHeadersVisible = false,
                    BackgroundColor = Color.White,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };
                grid.Columns.Add("EvtID", Lang.T("Event ID"));
                grid.Columns.Add("Log", Lang.T("Log"));
                grid.Columns.Add("Target", Lang.T("Target"));
                grid.Columns.Add("ReportsOn", Lang.T("Reports On"));
                grid.Columns.Add("Ref", Lang.T("Reference"));
                _eventIdGrids.Add(grid);
                _eventIdNavLabels.Add(navLbl);
                help.pnlEventIds.Controls.Add(grid);
                return grid;
            }
            var auditGrid = EventTab("Lordalin audit log", help.OnEventTab0Click);
            foreach (var e in LordalinEventIds.All)
                auditGrid.Rows.Add(e.Id, "Application (Lordalin)", e.Category, e.Description, e.Action);
            // The Windows event IDs of the Events to Track catalog; the catalog has no action name
            // for Reference.
            foreach (var (category, title, click) in new (string, string, EventHandler)[] {
                ("CA", "CA", help.OnEventTab1Click), ("Logon", "Logon", help.OnEventTab2Click), ("RemotePS", "Remote PowerShell", help.OnEventTab3Click) })
            {
                var winGrid = EventTab(title, click);
                foreach (var e in EventTrackingCatalog.All.Where(e => e.Category == category))
                    winGrid.Rows.Add(e.EventId, e.LogName, e.Provider, e.Description, "");
            }
            help.pnlEventIds.Controls.Add(evtNav);
            help.pnlEventIds.Controls.Add(help.lblEvtDesc);
            help.pnlEventIds.Controls.Add(help.lblEvtTitle);
            help.ShowOperationsSubTab(0);

            help.pnlHelpCont.Controls.Add(help.rtfHelp);
            help.pnlHelpCont.Controls.Add(help.pnlCmSwim);
            help.pnlHelpCont.Controls.Add(help.pnlOpTasks);
            help.pnlHelpCont.Controls.Add(help.pnlControls);
            help.pnlHelpCont.Controls.Add(help.pnlEventIds);
            help.pnlHelpCont.Controls.Add(topicBar);

            body.Controls.Add(help.pnlHelpHub);
            body.Controls.Add(help.pnlHelpCategory);
            body.Controls.Add(help.pnlHelpCont);
            scope.detail.Controls.Add(body);
            scope.detail.Controls.Add(help.pnlHelpCrumb);

            help.RunHelpSearch("");
            help.ShowHubPanel();
            _navigateToHelpTopic = help.HandleClick;

            FlowLayoutPanel HelpFlow() => new FlowLayoutPanel
            {
                Location = new Point(20, 50),
                Size = new Size(900, 600),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
                AutoScroll = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                BackColor = ClrBackground
            };
            RichTextBox HelpRichText() => new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                Font = new Font("Segoe UI", 9.5f)
            };
        }

        // The App Settings › Backup page; BuildBackupTab (MainForm.BackupTab.cs) fills it.
        private Panel _backupTabPanel = null!;

        // ── About: the logo and the product line, centred ─────────────────────────────────────────
        private void BuildAboutSection(SettingsDetailScope scope)
        {
            var pnl = scope.detail;
            var pic = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(320, 120), BackColor = Color.Transparent };
            try
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Lordalin.Resources.Lordalin_logo.png");
                if (stream != null) pic.Image = Image.FromStream(stream);
            }
            catch { }
            var lbl = new Label
            {
                Text = "Lordalin " + (Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "") + "  ·  © 2025 BrivaRia",
                AutoSize = false,
                TextAlign = ContentAlignment.TopCenter,
                Font = new Font("Segoe UI", 11f),
                ForeColor = Color.FromArgb(40, 60, 110)
            };
            pnl.Controls.Add(pic);
            pnl.Controls.Add(lbl);
            pnl.Resize += (_, _) => CenterAboutContentIfVisible(pnl, pic, lbl);
            pnl.VisibleChanged += (_, _) => CenterAboutContentIfVisible(pnl, pic, lbl);
        }
    }
}
