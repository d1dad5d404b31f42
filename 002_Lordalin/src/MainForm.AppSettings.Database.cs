using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm
    {
        // App Settings › Database: the live database (one tile per engine, the connection form
        // shared by the server engines, "Use as primary"), the CA DB sync service, retention and
        // the archive. Its handlers are in AppSettingsSectionScope (MainForm.SettingsHandlers.cs, .SettingsPaths.cs, .SiemForm.cs, .LiveDbTiles.cs), AppSettingsDatabasePageScope (MainForm_Settings.cs,
        // MainForm.AuditSettings.Service.cs) and OnDbPrimaryCheckedChanged (MainForm.LiveDbTileContext.cs).
        private Panel BuildAppSettingsDatabasePage(AppSettingsSectionScope app)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
            app.scDatabase = pnl;
            var db = new AppSettingsDatabasePageScope { appSettingsSection = app };
            Label Caption(Control parent, string text, int x, int y)
            {
                var l = new Label { Text = text, Location = new Point(x, y + 3), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120) };
                parent.Controls.Add(l);
                return l;
            }
            Label Heading(string text, int y)
            {
                var l = new Label { Text = text, Location = new Point(20, y), AutoSize = true, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120) };
                pnl.Controls.Add(l);
                return l;
            }
            T Add<T>(Control parent, T c) where T : Control { parent.Controls.Add(c); return c; }
            TextBox Box(Control parent, int x, int y, int width) => Add(parent, new TextBox { Location = new Point(x, y), Width = width, Font = new Font("Segoe UI", 9f) });
            CheckBox Check(Control parent, string text, int x, int y) => Add(parent, new CheckBox { Text = text, Location = new Point(x, y), AutoSize = true, Font = new Font("Segoe UI", 9f) });
            ComboBox Combo(Control parent, int x, int y, int width, params object[] items)
            {
                var c = Add(parent, new ComboBox { Location = new Point(x, y), Width = width, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9f) });
                c.Items.AddRange(items);
                return c;
            }
            Button Btn(Control parent, string text, int x, int y, int width)
            {
                var b = MakeButton(text, x, Color.FromArgb(25, 55, 130), width);
                b.Top = y;
                b.Height = 30;
                parent.Controls.Add(b);
                return b;
            }

            // The connection rows the live and the archive forms share, their boxes at x.
            (Label, ComboBox, TextBox, TextBox, TextBox, TextBox, Label, TextBox, CheckBox) ConnectionRows(Control parent, int x)
            {
                TextBox Row(string caption, int y, int width) { Caption(parent, caption, 0, y); return Box(parent, x, y, width); }
                var auth = Caption(parent, Lang.T("Authentication:"), 0, 0);
                var mode = Combo(parent, x, 0, 300, Lang.T("SQL login"), Lang.T("Windows (current user)"), Lang.T("Windows service account / gMSA"));
                TextBox server = Row(Lang.T("Server:"), 34, 300), port = Row(Lang.T("Port:"), 68, 80), name = Row(Lang.T("Database:"), 102, 300), user = Row(Lang.T("Username:"), 136, 300);
                var gmsa = Add(parent, new Label { Text = Lang.T("gMSA — no password"), Location = new Point(x + 310, 139), AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), Visible = false });
                var pwd = Row(Lang.T("Password:"), 170, 300);
                pwd.UseSystemPasswordChar = true;
                return (auth, mode, server, port, name, user, gmsa, pwd, Check(parent, Lang.T("Show"), x + 310, 170));
            }

            // ── Live database: the engine chooses which tile shows ──
            Heading(Lang.T("Live database"), 16);
            Caption(pnl, Lang.T("Engine:"), 20, 52);
            cmbLiveDbType = app.cmbLiveDbType = Combo(pnl, 130, 52, 200, "SQLite", "SQL Server", "MySQL", "PostgreSQL");
            db.lblDbMigrateWarn = Add(pnl, new Label { Text = Lang.T("⚠ Not the primary engine: tick \"Use as primary database\" to switch."), Location = new Point(344, 55), AutoSize = true, Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(160, 90, 0), Visible = false });

            // The connection form the server engines share; EmbedLiveDbPanelIntoHost moves it
            // into the tile that is shown.
            app.pnlLiveDbRef = db.pnlLiveDb = new Panel { BackColor = ClrBackground };
            var live = app.pnlLiveDbRef;
            (app.lblLiveAuthMode, app.cmbLiveAuthMode, app.txtLiveServer, app.txtLivePort, app.txtLiveDb, app.txtLiveUser, app.lblLiveGmsa, app.txtLivePwd, app.chkLiveShowPwd) = ConnectionRows(live, 130);
            (txtLiveServer, txtLivePort, txtLiveDb, txtLiveUser, txtLivePwd) = (app.txtLiveServer, app.txtLivePort, app.txtLiveDb, app.txtLiveUser, app.txtLivePwd);
            app.chkLiveRequireTls = Check(live, Lang.T("Require TLS"), 130, 204);
            chkLiveWinAuth = app.chkLiveWinAuth = Check(live, Lang.T("Windows authentication"), 260, 204);
            chkLiveWinAuth.Enabled = false;
            var btnLiveTest = Btn(live, Lang.T("Test Connection"), 130, 238, 150);
            app.btnLiveApply = Btn(live, Lang.T("Use as primary"), 290, 238, 130);
            app.btnLiveApply.Visible = false;
            app.lblLiveTestResult = Add(live, new TextBox { Location = new Point(130, 276), Size = new Size(600, 60), Multiline = true, ReadOnly = true, WordWrap = true, BorderStyle = BorderStyle.None, BackColor = ClrBackground, Font = new Font("Segoe UI", 9f) });

            // One tile per engine; only the chosen engine's tile is visible.
            var sqliteHost = new Panel { Location = new Point(20, 84), Size = new Size(880, 600), BackColor = ClrBackground };
            app.scDbSqlSrv = new Panel { Location = new Point(20, 84), Size = new Size(880, 600), BackColor = ClrBackground, Visible = false };
            app.scDbMySql = new Panel { Location = new Point(20, 84), Size = new Size(880, 600), BackColor = ClrBackground, Visible = false };
            app.scDbPostgres = new Panel { Location = new Point(20, 84), Size = new Size(880, 600), BackColor = ClrBackground, Visible = false };
            var hosts = new[] { sqliteHost, app.scDbSqlSrv, app.scDbMySql, app.scDbPostgres };
            var engines = new[] { ("SQLite", "SQLite"), ("SqlServer", "SQL Server"), ("MySQL", "MySQL"), ("PostgreSQL", "PostgreSQL") };
            app.primaryCheckboxes = new List<(string, CheckBox)>();
            app.migrateButtons = new List<Button>();
            var tiles = new LiveDbTileContext
            {
                scope = app,
                cmbLiveDbType = app.cmbLiveDbType,
                cmbLiveAuthMode = app.cmbLiveAuthMode,
                txtLiveServer = app.txtLiveServer,
                txtLiveDb = app.txtLiveDb,
                txtLiveUser = app.txtLiveUser,
                txtLivePort = app.txtLivePort,
                txtLivePwd = app.txtLivePwd,
                chkLiveRequireTls = app.chkLiveRequireTls,
                RefreshDbTilesState = app.RefreshPrimaryDbSelection,
                ShowEngineFields = key => app.cmbLiveDbType.SelectedIndex = Array.FindIndex(engines, e => e.Item1 == key)
            };
            for (int i = 0; i < hosts.Length; i++)
            {
                var (key, display) = engines[i];
                hosts[i].Controls.Add(new Label { Text = display, Location = new Point(20, 20), AutoSize = true, Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120) });
                app.AddEngineTile(hosts[i], key, display,
                    key == "SQLite" ? "Local encrypted file on this machine (default)." : "External " + display + " server for central audit storage.",
                    key == "SQLite" ? "" : "Fill in the connection below, Test it, then tick \"Use as primary database\".");
                var cb = app.primaryCheckboxes[i].Item2;
                var status = hosts[i].Controls.OfType<TextBox>().Last();
                cb.CheckedChanged += (_, _) => OnDbPrimaryCheckedChanged(tiles, cb, key, display, status);
                pnl.Controls.Add(hosts[i]);
            }
            app.scDbSqlSrv.VisibleChanged += app.SqlServerHost_VisibleChanged;
            app.scDbMySql.VisibleChanged += app.MySqlHost_VisibleChanged;
            app.scDbPostgres.VisibleChanged += app.PostgresHost_VisibleChanged;

            // SQLite tile: the folder of the audit database file.
            db.lblSqlitePath = Caption(sqliteHost, Lang.T("Database folder:"), 20, 290);
            _txtAuditDbSettings = Box(sqliteHost, 150, 290, 460);
            _txtAuditDbSettings.Text = Path.GetDirectoryName(AuditService.DbPath) ?? AuditService.DbPath;
            app.btnSqliteBrowse = Btn(sqliteHost, Lang.T("Browse…"), 620, 286, 100);
            app.btnSqliteBrowse.Click += app.gjy.gcc.OnBrowseAuditDbFolderClick;
            db.lblSqlitePathHint = Add(sqliteHost, new Label { Text = Lang.T("lordalin.db is kept in this folder; Save && Apply stores it, the next start opens it."), Location = new Point(150, 320), AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), ForeColor = Color.FromArgb(80, 100, 130) });

            btnLiveTest.Click += app.OnLiveTestClick;
            app.btnLiveApply.Click += (_, _) => app.primaryCheckboxes[app.cmbLiveDbType.SelectedIndex].Item2.Checked = true;
            app.chkLiveShowPwd.CheckedChanged += app.ChkLiveShowPwd_CheckedChanged;
            app.txtLiveUser.TextChanged += app.TxtLiveUser_TextChanged;
            app.txtLivePwd.TextChanged += db.TxtLivePwd_DbSy;
            app.cmbLiveAuthMode.SelectedIndexChanged += db.OnAuthModeChanged;
            app.cmbLiveDbType.SelectedIndexChanged += (_, _) => { for (int i = 0; i < hosts.Length; i++) hosts[i].Visible = i == app.cmbLiveDbType.SelectedIndex; };
            app.cmbLiveDbType.SelectedIndexChanged += app.OnLiveDbTypeChanged;
            app.cmbLiveDbType.SelectedIndexChanged += db.OnEngineSelectionChanged;
            app.cmbLiveDbType.SelectedIndexChanged += db.CmbLiveDbType_DbSy;

            // ── CA DB sync service (needs an external primary database) ──
            int y = 700;
            app.scDbSync = new Panel { Location = new Point(20, y), Size = new Size(880, 250), BackColor = ClrBackground };
            var sync = app.scDbSync;
            sync.Controls.Add(new Label { Text = Lang.T("CA DB sync service"), Location = new Point(0, 0), AutoSize = true, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120) });
            app.chkCaDbSync = Check(sync, Lang.T("Sync the CA databases into Lordalin"), 0, 40);
            app.chkCaDbSync.Name = "dbsy_chk";
            app.chkCaDbSync.Checked = AuditService.GetAppKv("CaDbSyncEnabled", "0") == "1";
            app.pnlSyncCreds = Add(sync, new Panel { Location = new Point(0, 70), Size = new Size(860, 96), BackColor = ClrBackground, Enabled = app.chkCaDbSync.Checked });
            db.chkSyncSameAcct = Check(app.pnlSyncCreds, Lang.T("Run the service as the database account"), 0, 0);
            Caption(app.pnlSyncCreds, Lang.T("Service account:"), 0, 30);
            app.txtSyncAccount = Box(app.pnlSyncCreds, 130, 30, 260);
            app.txtSyncAccount.Text = AuditService.GetAppKv("CaDbSyncAccount", "");
            app.chkSyncGmsa = Check(app.pnlSyncCreds, Lang.T("Use a gMSA for the sync service"), 400, 30);
            app.chkSyncGmsa.Checked = AuditService.GetAppKv("CaDbSyncIsGmsa", "0") == "1";
            app.lblSyncPwd = Caption(app.pnlSyncCreds, Lang.T("Password:"), 0, 64);
            app.txtSyncPassword = Box(app.pnlSyncCreds, 130, 64, 260);
            app.txtSyncPassword.UseSystemPasswordChar = true;
            app.UpdateSyncGmsaUi();
            db.btnGrantLogonSvc = Btn(sync, Lang.T("Grant 'Log on as a service'"), 440, 36, 210);
            db.lblGrantResult = Add(sync, new Label { Location = new Point(660, 44), AutoSize = false, Size = new Size(220, 20), Font = new Font("Segoe UI", 8.5f) });
            app.grantBtn = db.btnGrantLogonSvc;
            app.grantLbl = db.lblGrantResult;
            db.btnEnableSvc = Btn(sync, Lang.T("▶  Enable Service"), 0, 176, 150);
            db.btnStopSvc = Btn(sync, Lang.T("  ▶  Start Service"), 160, 176, 150);
            db.btnRemoveSvc = Btn(sync, Lang.T("Remove Service"), 0, 176, 150);
            db.btnResetSync = Btn(sync, Lang.T("Reset DB Sync"), 320, 176, 130);
            db.lblSvcStatus = Add(sync, new Label { Location = new Point(0, 214), AutoSize = false, Size = new Size(860, 34), Font = new Font("Segoe UI", 9f) });

            app.chkCaDbSync.CheckedChanged += app.OnCaDbSyncChanged;
            app.chkSyncGmsa.CheckedChanged += app.OnSyncGmsaChanged;
            app.chkSyncGmsa.CheckedChanged += db.ChkSyncGmsa_DbSy;
            app.txtSyncAccount.TextChanged += db.TxtSyncAccount_DbSy;
            db.chkSyncSameAcct.CheckedChanged += db.ChkSyncSameAcct_DbSy;
            db.btnGrantLogonSvc.Click += db.BtnGrantLogonSvc_Click;
            db.btnEnableSvc.Click += db.BtnEnableSvc_Click;
            db.btnStopSvc.Click += db.BtnStopSvc_Click;
            db.btnRemoveSvc.Click += db.OnRemoveServiceClick;
            db.btnResetSync.Click += db.OnResetDbSyncClick;
            sync.SizeChanged += app.GrantLayout_SizeChanged;
            sync.VisibleChanged += app.GrantLayout_VisibleChanged;
            sync.Enter += db.PnlAuditService_Enter_DbSy;
            pnl.Controls.Add(sync);
            y += 260;

            // ── Retention and archive ──
            Heading(Lang.T("Retention"), y);
            y += 36;
            Caption(pnl, Lang.T("Keep audit entries:"), 20, y);
            numRetentionValue = app.numRetentionValue = Add(pnl, new NumericUpDown { Location = new Point(200, y), Width = 80, Minimum = 0, Maximum = 1000, Font = new Font("Segoe UI", 9f) });
            numRetentionValue.Value = Math.Min(1000, Math.Max(0, int.TryParse(AuditService.GetAppKv("AuditRetentionValue", "0"), out var rv) ? rv : 0));
            cmbRetentionUnit = app.cmbRetentionUnit = Combo(pnl, 290, y, 100, Lang.T("Days"), Lang.T("Months"), Lang.T("Years"));
            cmbRetentionUnit.SelectedIndex = AuditService.GetAppKv("AuditRetentionUnit", "Years") switch { "Days" => 0, "Months" => 1, _ => 2 };
            pnl.Controls.Add(new Label { Text = Lang.T("(0 = keep everything)"), Location = new Point(400, y + 3), AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Italic) });
            y += 34;
            Caption(pnl, Lang.T("CA log warning at:"), 20, y);
            numCaLogWarn = app.numCaLogWarn = Add(pnl, new NumericUpDown { Location = new Point(200, y), Width = 100, Minimum = AppSettings.MinCaLogWarnThreshold, Maximum = AppSettings.MaxCaLogWarnThreshold, Value = AppSettings.CaLogWarnThreshold, Font = new Font("Segoe UI", 9f) });
            pnl.Controls.Add(new Label { Text = Lang.T("entries"), Location = new Point(310, y + 3), AutoSize = true, Font = new Font("Segoe UI", 9f) });
            y += 44;

            db.lblArchiveSep = Heading(Lang.T("Archive"), y);
            y += 36;
            app.lblArchiveDays = Caption(pnl, Lang.T("Archive entries older than:"), 20, y);
            numArchiveDays = app.numArchiveDays = Add(pnl, new NumericUpDown { Location = new Point(200, y), Width = 80, Minimum = 0, Maximum = 36500, Font = new Font("Segoe UI", 9f) });
            numArchiveDays.Value = Math.Max(numArchiveDays.Minimum, int.TryParse(AuditService.GetAppKv("AuditArchiveDays", "90"), out var ad) ? ad : 90);
            app.lblArchiveDaysUnit = Add(pnl, new Label { Text = Lang.T("days"), Location = new Point(290, y + 3), AutoSize = true, Font = new Font("Segoe UI", 9f) });
            app.btnArchiveNow = Btn(pnl, Lang.T("  🗄  Archive Now…"), 340, y - 4, 150);
            y += 34;
            app.lblArchiveType = Caption(pnl, Lang.T("Archive to:"), 20, y);
            cmbArchiveType = app.cmbArchiveType = Combo(pnl, 200, y, 200, Lang.T("SQLite (ZIP file)"), "SQL Server", "MySQL", "PostgreSQL");
            y += 34;
            app.pnlArchiveDb = Add(pnl, new Panel { Location = new Point(20, y), Size = new Size(860, 250), BackColor = ClrBackground, Visible = false });
            var arc = app.pnlArchiveDb;
            (app.lblArcAuthMode, app.cmbArcAuthMode, app.txtArcServer, app.txtArcPort, app.txtArcDb, app.txtArcUser, app.lblArcGmsa, app.txtArcPwd, app.chkArcShowPwd) = ConnectionRows(arc, 180);
            (txtArcServer, txtArcPort, txtArcDb, txtArcUser, txtArcPwd) = (app.txtArcServer, app.txtArcPort, app.txtArcDb, app.txtArcUser, app.txtArcPwd);
            chkArcWinAuth = app.chkArcWinAuth = Check(arc, Lang.T("Windows authentication"), 560, 170);
            chkArcWinAuth.Enabled = false;
            var btnArcTest = Btn(arc, Lang.T("Test Connection"), 180, 204, 150);
            lblArcTestResult = app.lblArcTestResult = Add(arc, new Label { Location = new Point(340, 211), AutoSize = false, Size = new Size(500, 36), Font = new Font("Segoe UI", 9f) });
            cmbArchiveType.SelectedIndex = AuditService.GetAppKv("AuditArchiveDbType", "SQLite") switch { "SqlServer" => 1, "MySQL" => 2, "PostgreSQL" => 3, _ => 0 };
            app.cmbArcAuthMode.SelectedIndex = AuditService.GetAppKv("AuditArchiveDbAuthMode", "SQL") switch { "WinCurrentUser" => 1, "WinServiceAccount" => 2, _ => 0 };
            txtArcServer.Text = AuditService.GetAppKv("AuditArchiveDbServer", "");
            txtArcPort.Text = AuditService.GetAppKv("AuditArchiveDbPort", "0") is var ap && ap != "0" ? ap : "";
            txtArcDb.Text = AuditService.GetAppKv("AuditArchiveDbName", "");
            txtArcUser.Text = AuditService.GetAppKv("AuditArchiveDbUser", "");
            txtArcPwd.Text = AppSettings.LoadArchiveDbPassword();
            app.btnArchiveNow.Click += app.OnArchiveNowClick;
            cmbArchiveType.SelectedIndexChanged += app.CmbArchiveType_SelectedIndexChanged;
            app.cmbArcAuthMode.SelectedIndexChanged += app.CmbArcAuthMode_SelectedIndexChanged;
            txtArcUser.TextChanged += app.TxtArcUser_TextChanged;
            app.chkArcShowPwd.CheckedChanged += app.ChkArcShowPwd_CheckedChanged;
            btnArcTest.Click += app.BtnArcTest_Click;
            y += 260;

            // ── Sync progress per CA (its height follows the rows, so it comes last) ──
            db.pnlSyncService = Add(pnl, new Panel { Location = new Point(20, y), Size = new Size(860, 140), BackColor = Color.FromArgb(245, 248, 254), BorderStyle = BorderStyle.FixedSingle });
            db.lblProgressHeader = Add(db.pnlSyncService, new Label { Text = Lang.T("Sync Progress"), Location = new Point(10, 8), AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120) });
            db.lblProgressOverall = Add(db.pnlSyncService, new Label { Location = new Point(130, 10), AutoSize = true, Font = new Font("Segoe UI", 9f) });
            db.pnlProgressRows = Add(db.pnlSyncService, new Panel { Location = new Point(10, 60), Size = new Size(820, 22) });
            db.pnlSyncService.Layout += db.PnlSyncService_Layout;
            db.progressTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            db.progressTimer.Tick += db.ProgressTimer_Tick;
            (app.pnlMigrateSpin, app.migrateSpinTimer) = MakeLockSpinner(Lang.T("Copying data…"));
            app.pnlMigrateSpin.Size = new Size(260, 120);
            pnl.Controls.Add(app.pnlMigrateSpin);
            pnl.Resize += app.OnDatabaseResize;
            pnl.Scroll += app.OnDatabaseScroll;
            pnl.VisibleChanged += db.ScDatabase_VisibleChanged;

            // Settle the state: the stored engine's tile, the archive fields, the primary ticks.
            db._originalDbTypeIdx = Array.FindIndex(engines, e => e.Item1.Equals(_settings.AuditLiveDbType ?? "", StringComparison.OrdinalIgnoreCase));
            if (db._originalDbTypeIdx < 0) db._originalDbTypeIdx = 0;
            app.cmbLiveDbType.SelectedIndex = db._originalDbTypeIdx;
            app.UpdateArchiveControls();
            db.UpdateEngineControls();
            app.RefreshPrimaryDbSelection();

            // Every input saves through Save & Apply after a pause (the autosave timer).
            foreach (var t in new[] { _txtAuditDbSettings, app.txtSyncAccount, txtArcServer, txtArcPort, txtArcDb, txtArcUser, txtArcPwd }) app.WireAutoSaveTextLeave(t);
            foreach (var n in new[] { numRetentionValue, numCaLogWarn, numArchiveDays }) app.WireAutoSaveNumeric(n);
            foreach (var c in new[] { cmbRetentionUnit, cmbArchiveType, app.cmbArcAuthMode }) app.WireAutoSaveCombo(c);
            app.WireAutoSaveCheck(app.chkCaDbSync);
            app.WireAutoSaveCheck(app.chkSyncGmsa);
            return pnl;
        }

        // App Settings › Data › Data Locations: where each store lives; the log folder and the
        // GPO cache move through MoveLogDirectory / MoveGpoCacheDirectory (MainForm.SettingsPaths.cs).
        private Panel BuildAppSettingsDataLocationsPage(AppSettingsSectionScope app)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
            app.pnlDataLocInner = new Panel { Location = new Point(20, 20), Size = new Size(560, 420), BackColor = ClrBackground };
            pnl.Controls.Add(app.pnlDataLocInner);
            // The rows are laid out each time the page shows, so they give the folders in use
            // then (the logger takes its folder from the database after the form is built).
            pnl.VisibleChanged += (_, _) =>
            {
                if (!pnl.Visible) return;
                app.pnlDataLocInner.Controls.Clear();
                app.dlY = 0;
                app._currentLogDir = AppLogger.EffectiveLogDir;
                app._currentGpoCacheDir = AuditService.GetAppKv("GpoCacheDir", "");
                app.AddDataLocHeader(Lang.T("Movable"));
                app.AddDataLocMoveRow(Lang.T("Diagnostic logs"), app._currentLogDir, app.MoveLogDirectory);
                app.AddDataLocMoveRow(Lang.T("GPO SYSVOL cache"), app._currentGpoCacheDir, app.MoveGpoCacheDirectory);
                app.AddDataLocHeader(Lang.T("Read-only"));
                app.AddDataLocRow(Lang.T("Audit database (SQLite)"), AuditService.DbPath, true);
                app.AddDataLocRow(Lang.T("User settings"), UserSettings.FilePath, true);
            };
            return pnl;
        }
    }
}
