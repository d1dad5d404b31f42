/*
 * Switches the live audit database to another engine when a tile's primary box is ticked, and
 * holds small layout and lookup helpers for the same settings page. The switch runs in a fixed
 * order: guard checks, elevation, input checks, confirmation, connection string build, a
 * background connection test, a one-time background copy out of SQLite, saving settings and
 * password, reading the saved settings back, then writing the same keys into the local key-value
 * store and the target engine's AppKv table, and finally an optional elevated restart. Each early
 * exit calls RefreshDbTilesState so the tiles match the stored settings again. LiveDbTileContext
 * bundles the controls and callbacks the handler reads, and GetEntryExecutablePath supplies the
 * path used for relaunching.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    /// <summary>
    /// Controls and callbacks shared by the database tiles on the live-database panel.
    /// </summary>
    private sealed class LiveDbTileContext
    {
        // The flag is the page's own, which RefreshPrimaryDbSelection sets while it ticks the tiles.
        public AppSettingsSectionScope scope;
        /// <summary>
        /// Read through the scope on every access, so the handler sees the flag's current value
        /// rather than one captured when the context was built.
        /// </summary>
        public bool _suppressDbPrimaryChanged => scope._suppressDbPrimaryChanged;
        /// <summary>
        /// The handler treats index 0 as SQLite and indexes 1 to 3 as SqlServer, MySQL and
        /// PostgreSQL.
        /// </summary>
        public ComboBox cmbLiveDbType;
        /// <summary>
        /// Index 0 means SQL login; any index of 1 or more counts as Windows authentication, with 1
        /// and 2 stored as two different Windows modes.
        /// </summary>
        public ComboBox cmbLiveAuthMode;
        public TextBox txtLiveServer;
        public TextBox txtLiveDb;
        public TextBox txtLiveUser;
        public TextBox txtLivePort;
        public TextBox txtLivePwd;
        public CheckBox chkLiveRequireTls;
        /// <summary>
        /// Redraws the tiles from stored settings; called on every exit path, so a rejected or
        /// failed tick is visually undone.
        /// </summary>
        public Action RefreshDbTilesState;
        /// <summary>
        /// Takes an engine key and shows that engine's input fields; the handler wraps each call in
        /// an empty catch.
        /// </summary>
        public Action<string> ShowEngineFields;
    }

    /// <summary>
    /// Handles ticking a database tile's "primary" box: tests the new connection,
    /// copies the data out of SQLite on the first switch, persists the new
    /// connection details and offers a restart.
    /// </summary>
    private async void OnDbPrimaryCheckedChanged(LiveDbTileContext tiles, CheckBox cb, string engineKey, string displayName, TextBox lblMigrateStatus)
    {
        // Returns at once while the page itself is ticking tiles, so a refresh does not start a
        // switch.
        if (tiles._suppressDbPrimaryChanged)
            return;
        // Unticking never changes the engine; the tiles are just redrawn from settings.
        if (!cb.Checked)
        {
            tiles.RefreshDbTilesState();
            return;
        }
        try { tiles.ShowEngineFields(engineKey); } catch { }

        // Switching to SQLite needs no test, copy or elevation: only the type key is written to
        // the key-value store and settings, and the type combo goes back to index 0. A failed save
        // is only logged.
        if (string.Equals(engineKey, "SQLite", StringComparison.OrdinalIgnoreCase))
        {
            AuditService.SetAppKv("AuditLiveDbType", engineKey);
            _settings.AuditLiveDbType = engineKey;
            try
            {
                _settings.Save();
            }
            catch (Exception ex)
            {
                AppLogger.Error("SetPrimary(SQLite): _settings.Save failed: " + ex.GetType().Name + ": " + ex.Message, null);
            }
            try
            {
                if (tiles.cmbLiveDbType.SelectedIndex != 0)
                    tiles.cmbLiveDbType.SelectedIndex = 0;
            }
            catch { }
            tiles.RefreshDbTilesState();
            return;
        }

        // Any external engine requires elevation because the new connection details are saved to
        // the machine-wide registry; without it the user may relaunch elevated or cancel.
        if (!AppSettings.IsRunningAsAdmin())
        {
            var answer = AppDialog.Show(this,
                Lang.T("Changing the primary database requires Administrator rights so Lordalin can write the new connection details to HKLM\\SOFTWARE\\BrivaRia\\Lordalin and the LordalinCaSync service can be installed against the new engine.\n\nLordalin is currently running with standard user rights. Without elevation the copy can complete but the registry will not update — on the next launch the app will revert to the previous engine and the sync service will fail to install.\n\nRelaunch Lordalin as Administrator now? (Yes = relaunch elevated and pick up where you left off; No = cancel the change.)"),
                Lang.T("Administrator Rights Required"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1,
                _userSettings.DarkMode);
            if (answer == DialogResult.Yes)
            {
                try
                {
                    var exe = GetEntryExecutablePath();
                    if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
                    {
                        AppDialog.Show(this,
                            Lang.T("Could not locate the Lordalin executable to relaunch. Please close Lordalin and start it manually with Run as administrator."),
                            Lang.T("Relaunch Failed"),
                            MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1,
                            _userSettings.DarkMode);
                        tiles.RefreshDbTilesState();
                        return;
                    }
                    // Shell execute with the "runas" verb asks Windows for elevation; if that
                    // cannot happen Process.Start throws and the catch below reports it.
                    Process.Start(new ProcessStartInfo(exe)
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                    });
                    // The current instance exits so the elevated one replaces it; the tick itself
                    // is not carried over.
                    Application.Exit();
                }
                catch (Exception ex)
                {
                    AppDialog.Show(this,
                        Lang.T("Could not relaunch Lordalin as Administrator: {0}", ex.Message),
                        Lang.T("Relaunch Failed"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1,
                        _userSettings.DarkMode);
                }
            }
            tiles.RefreshDbTilesState();
            return;
        }

        // Falls back to the settings value, and then to "SQLite", when the key is absent.
        var currentType = AuditService.GetAppKv("AuditLiveDbType", _settings.AuditLiveDbType ?? "SQLite");
        bool migrationsDone = AuditService.GetAppKv("DatabaseMigrationsCompleted", "0") == "1";
        string newServer = tiles.txtLiveServer.Text.Trim();
        string newDb = tiles.txtLiveDb.Text.Trim();
        string newUser = tiles.txtLiveUser.Text.Trim();
        // A blank or non-numeric port becomes 0; for example "" or "abc" gives 0, which is passed
        // to BuildExternalConnStr unchanged.
        int newPort = int.TryParse(tiles.txtLivePort.Text.Trim(), out var port) ? port : 0;
        bool newWinAuth = tiles.cmbLiveAuthMode.SelectedIndex >= 1;
        string newPwd = tiles.txtLivePwd.Text;
        bool newRequireTls = tiles.chkLiveRequireTls.Checked;

        // Username is required only for SQL login, so an empty user passes with Windows auth; the
        // password is never checked here.
        if (string.IsNullOrEmpty(newServer) || string.IsNullOrEmpty(newDb) || (!newWinAuth && string.IsNullOrEmpty(newUser)))
        {
            AppDialog.Show(this,
                Lang.T("Fill in Server, Database, and Username (unless using Windows Authentication) before switching the primary engine."),
                Lang.T("Connection Details Required"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1,
                _userSettings.DarkMode);
            tiles.RefreshDbTilesState();
            return;
        }

        // Data is only copied on the very first move away from the local SQLite file.
        bool willCopyData = !migrationsDone && string.Equals(currentType, "SQLite", StringComparison.OrdinalIgnoreCase);
        int existingRows = 0;
        if (willCopyData)
        {
            // The count only feeds the confirmation text; if counting throws, the dialog shows 0
            // and the copy still runs.
            try { existingRows = AuditService.CountSqliteAuditEntries(); } catch { }
        }

        var confirmText = willCopyData
            ? Lang.T("Setting {0} as the primary database will COPY all Lordalin data 1-way from the local SQLite file into {0} ({1}/{2}) — about {3:N0} record(s) to move. The SQLite file is left untouched as a backup, but every subsequent read and write will go to {0}.\n\nThis is a one-time copy. Proceed?", displayName, newServer, newDb, existingRows)
            : Lang.T("Switch the primary database to {0} ({1}/{2})?\n\nLordalin has already been migrated to an external engine. This change re-points the live connection only; no data will be copied.", displayName, newServer, newDb);
        // The default button is No, so pressing Enter cancels the switch.
        if (AppDialog.Show(this, confirmText,
                Lang.T("Confirm Primary Database — {0}", displayName),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2,
                _userSettings.DarkMode) != DialogResult.Yes)
        {
            tiles.RefreshDbTilesState();
            return;
        }

        try { tiles.ShowEngineFields(engineKey); } catch { }

        string newConnStr;
        try
        {
            // Building the string can throw on bad input; the message is shown in red on the
            // status box and nothing is changed.
            newConnStr = AuditService.BuildExternalConnStr(engineKey, newServer, newPort, newDb, newUser, newPwd, newWinAuth, newRequireTls);
        }
        catch (Exception ex)
        {
            lblMigrateStatus.ForeColor = Color.FromArgb(170, 30, 30);
            lblMigrateStatus.Text = Lang.T("Connection string error: {0}", ex.Message);
            AppLogger.Verbose($"SetPrimary({engineKey}): BuildExternalConnStr failed: {ex.GetType().Name}: {ex.Message}");
            tiles.RefreshDbTilesState();
            return;
        }

        // The box stays disabled during the awaited work so it cannot be toggled mid-switch; every
        // later failure path enables it again.
        cb.Enabled = false;
        lblMigrateStatus.ForeColor = Color.FromArgb(60, 60, 100);
        lblMigrateStatus.Text = Lang.T("Testing connection to {0}…", newServer);
        AppLogger.Verbose($"SetPrimary({engineKey}): testing connection to {newServer}/{newDb}");
        // Only the probe string gets the startup timeout; the copy and the mirror below use the
        // plain string.
        string probeCs = AuditService.AddStartupTimeout(engineKey, newConnStr);
        // The test runs on a worker thread so the form stays responsive; a null or empty result
        // means success, and any text is the error shown to the user.
        string testError = await Task.Run(() => AuditService.TestExternalConnection(engineKey, probeCs));
        if (!string.IsNullOrEmpty(testError))
        {
            lblMigrateStatus.ForeColor = Color.FromArgb(170, 30, 30);
            lblMigrateStatus.Text = Lang.T("Connection failed: {0} — primary engine NOT changed.", testError);
            AppLogger.Verbose("SetPrimary(" + engineKey + "): connection failed: " + testError);
            cb.Enabled = true;
            tiles.RefreshDbTilesState();
            return;
        }

        if (willCopyData)
        {
            lblMigrateStatus.Text = Lang.T("Connection OK. Copying data into {0}…", displayName);
            AppLogger.Verbose($"SetPrimary({engineKey}): connection ok, copying {existingRows} record(s)");
            try
            {
                // Progress created here on the UI thread posts each (done, total) report back to
                // that thread, so the label is updated there and not from the worker.
                var progress = new Progress<(int, int)>(p =>
                    lblMigrateStatus.Text = Lang.T("Copying… {0:N0} / {1:N0} records", p.Item1, p.Item2));
                // Returns the count moved and an error text; a non-empty error stops the switch
                // before any setting changes, and the count shows how far the copy got.
                var (migrated, copyError) = await Task.Run(() => AuditService.MigrateToExternalDb(engineKey, newConnStr, progress));
                if (!string.IsNullOrEmpty(copyError))
                {
                    lblMigrateStatus.ForeColor = Color.FromArgb(170, 30, 30);
                    lblMigrateStatus.Text = Lang.T("Copy failed after {0:N0} record(s): {1} — primary engine NOT changed.", migrated, copyError);
                    AppLogger.Verbose($"SetPrimary({engineKey}): copy failed after {migrated} records: {copyError}");
                    cb.Enabled = true;
                    tiles.RefreshDbTilesState();
                    return;
                }
                // Set only after a complete copy, so every later switch, including one back and
                // forth, skips the copy.
                AuditService.SetAppKv("DatabaseMigrationsCompleted", "1");
                AuditService.Log("DatabaseMigration", $"Engine={engineKey}; Server={newServer}; Db={newDb}", $"Records migrated: {migrated}", true);
                AppLogger.Verbose($"SetPrimary({engineKey}): copy complete — {migrated} record(s) moved");
                lblMigrateStatus.ForeColor = Color.FromArgb(20, 110, 40);
                lblMigrateStatus.Text = Lang.T("Copy complete — {0:N0} record(s) moved to {1}. Switching primary…", migrated, displayName);
            }
            catch (Exception ex)
            {
                lblMigrateStatus.ForeColor = Color.FromArgb(170, 30, 30);
                lblMigrateStatus.Text = Lang.T("Copy error: {0} — primary engine NOT changed.", ex.Message);
                AppLogger.Verbose($"SetPrimary({engineKey}): unhandled exception {ex.GetType().Name}: {ex.Message}");
                cb.Enabled = true;
                tiles.RefreshDbTilesState();
                return;
            }
        }

        // Settings change only after the connection test and any copy have passed.
        _settings.AuditLiveDbType = engineKey;
        _settings.AuditLiveDbServer = newServer;
        _settings.AuditLiveDbPort = newPort;
        _settings.AuditLiveDbName = newDb;
        _settings.AuditLiveDbUser = newUser;
        // Maps the combo index to the stored mode: 1 gives "WinCurrentUser", 2 gives
        // "WinServiceAccount", anything else gives "SQL".
        _settings.AuditLiveDbAuthMode = tiles.cmbLiveAuthMode.SelectedIndex switch
        {
            1 => "WinCurrentUser",
            2 => "WinServiceAccount",
            _ => "SQL",
        };
        _settings.AuditLiveDbWinAuth = newWinAuth;
        // TLS is kept per engine; a key other than the three named leaves every TLS setting
        // unchanged.
        switch (engineKey)
        {
            case "SqlServer":
                _settings.AuditLiveSqlServerTls = newRequireTls;
                break;
            case "MySQL":
                _settings.AuditLiveMySqlTls = newRequireTls;
                break;
            case "PostgreSQL":
                _settings.AuditLivePostgresTls = newRequireTls;
                break;
        }

        bool saveOk = false;
        string saveErr = "";
        AppLogger.Info($"SetPrimary({engineKey}): saving to registry — IsRunningAsAdmin={AppSettings.IsRunningAsAdmin()}, " +
            $"Type={engineKey}, Server={newServer}, Port={newPort}, Db={newDb}, User={newUser}, WinAuth={newWinAuth}");
        try
        {
            // A failed save is recorded and not rethrown; the read-back below decides whether to
            // warn the user.
            _settings.Save();
            saveOk = true;
        }
        catch (Exception ex)
        {
            saveErr = ex.GetType().Name + ": " + ex.Message;
            AppLogger.Error("SetPrimary(" + engineKey + "): _settings.Save threw: " + saveErr, null);
        }

        // Runs whether or not the save succeeded; the log line records only the password length.
        AppSettings.SaveLiveDbPasswordForEngine(engineKey, newPwd);
        AppLogger.Info($"SetPrimary({engineKey}): password persisted (len={newPwd?.Length ?? 0}) to per-engine + global slots");

        try
        {
            // Reloads the settings to confirm the write; type, server and database are compared
            // case-insensitively, and a mismatch shows an error dialog but does not stop the rest
            // of the switch.
            var readback = AppSettings.Load();
            AppLogger.Info($"SetPrimary({engineKey}): registry readback — Type={readback.AuditLiveDbType}, " +
                $"Server={readback.AuditLiveDbServer}, Port={readback.AuditLiveDbPort}, " +
                $"Db={readback.AuditLiveDbName}, User={readback.AuditLiveDbUser}, " +
                $"WinAuth={readback.AuditLiveDbWinAuth}");
            if (!string.Equals(readback.AuditLiveDbType, engineKey, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(readback.AuditLiveDbServer, newServer, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(readback.AuditLiveDbName, newDb, StringComparison.OrdinalIgnoreCase))
            {
                AppLogger.Error($"SetPrimary({engineKey}): REGISTRY READBACK MISMATCH — " +
                    $"saveOk={saveOk}, saveErr={saveErr}. The Save() call returned but the registry " +
                    "is showing different values. This usually means the running process is writing " +
                    "to a virtualised key (HKEY_USERS\\<sid>_Classes\\VirtualStore\\…) instead of HKLM. " +
                    "Re-launch Lordalin via right-click → Run as administrator and try again.", null);
                AppDialog.Show(this,
                    Lang.T("The new database connection details did not write through to HKLM correctly.\n\nSaved: {0} / {1}\nRegistry sees: {2} / {3}\n\nThis is almost always caused by Windows redirecting the write to a virtualised registry hive because the launching token wasn't elevated. Close Lordalin and relaunch it with right-click → Run as administrator before trying again.\n\nSave error (if any): {4}",
                        engineKey, newDb, readback.AuditLiveDbType, readback.AuditLiveDbName,
                        string.IsNullOrEmpty(saveErr) ? "(none — Save returned cleanly)" : saveErr),
                    Lang.T("Registry Write Did Not Stick"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1,
                    _userSettings.DarkMode);
            }
            else
            {
                AppLogger.Info("SetPrimary(" + engineKey + "): registry readback OK — values committed");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"SetPrimary({engineKey}): registry readback failed: {ex.GetType().Name}: {ex.Message}", null);
        }

        // Also fills the global password slot, turning null into an empty string.
        AppSettings.SaveLiveDbPassword(newPwd ?? "");
        // The same connection keys, without the password, go into the local key-value store so it
        // agrees with the saved settings.
        AuditService.SetAppKv("AuditLiveDbType", engineKey);
        AuditService.SetAppKv("AuditLiveDbServer", newServer);
        AuditService.SetAppKv("AuditLiveDbPort", newPort.ToString());
        AuditService.SetAppKv("AuditLiveDbName", newDb);
        AuditService.SetAppKv("AuditLiveDbUser", newUser);
        AuditService.SetAppKv("AuditLiveDbAuthMode", _settings.AuditLiveDbAuthMode);
        AuditService.SetAppKv("AuditLiveDbWinAuth", newWinAuth ? "1" : "0");

        // Mirror the connection keys onto the target engine so it knows it is the live store.
        try
        {
            // One upsert per dialect, keyed on AppKv's Key column. The default branch only matters
            // for unknown keys, and those throw NotSupportedException below, so the mirror is
            // skipped for them.
            string upsertSql = engineKey switch
            {
                "SqlServer" => "MERGE AppKv AS t USING (SELECT @key AS [Key]) AS s ON t.[Key]=s.[Key] WHEN MATCHED THEN UPDATE SET [Value]=@val WHEN NOT MATCHED THEN INSERT ([Key],[Value]) VALUES (@key,@val);",
                "MySQL" => "INSERT INTO AppKv (`Key`,`Value`) VALUES (@key,@val) ON DUPLICATE KEY UPDATE `Value`=@val",
                "PostgreSQL" => "INSERT INTO AppKv (\"Key\",\"Value\") VALUES (@key,@val) ON CONFLICT(\"Key\") DO UPDATE SET \"Value\"=EXCLUDED.\"Value\"",
                _ => "INSERT INTO AppKv ([Key],[Value]) VALUES (@key,@val) ON CONFLICT([Key]) DO UPDATE SET [Value]=excluded.[Value]",
            };
            var pairs = new (string Key, string Value)[]
            {
                ("AuditLiveDbType", engineKey),
                ("AuditLiveDbServer", newServer),
                ("AuditLiveDbPort", newPort.ToString()),
                ("AuditLiveDbName", newDb),
                ("AuditLiveDbUser", newUser),
                ("AuditLiveDbAuthMode", _settings.AuditLiveDbAuthMode),
                ("AuditLiveDbWinAuth", newWinAuth ? "1" : "0"),
            };
            using DbConnection conn = engineKey switch
            {
                "SqlServer" => new SqlConnection(newConnStr),
                "MySQL" => new MySqlConnection(newConnStr),
                "PostgreSQL" => new NpgsqlConnection(newConnStr),
                _ => throw new NotSupportedException("Unknown engine: " + engineKey),
            };
            // Opens and writes synchronously on the UI thread; any failure here is caught and only
            // logged, and the switch still counts as done.
            conn.Open();
            foreach (var (key, value) in pairs)
            {
                // Each pair gets a new command with named @key and @val parameters, so values are
                // never spliced into the SQL text.
                using var cmd = conn.CreateCommand();
                cmd.CommandText = upsertSql;
                var keyParam = cmd.CreateParameter();
                keyParam.ParameterName = "@key";
                keyParam.Value = key;
                cmd.Parameters.Add(keyParam);
                var valParam = cmd.CreateParameter();
                valParam.ParameterName = "@val";
                valParam.Value = value;
                cmd.Parameters.Add(valParam);
                cmd.ExecuteNonQuery();
            }
            AppLogger.Info($"SetPrimary({engineKey}): mirrored AuditLiveDb* AppKv values onto target engine ({pairs.Length} keys)");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"SetPrimary({engineKey}): could not mirror AppKv onto target ({ex.GetType().Name}: {ex.Message}). The registry remains the source of truth — GUI will still show {engineKey} ticked thanks to RefreshDbTilesState reading _settings.AuditLiveDbType.", null);
        }

        // Unknown engine keys select index 0, the SQLite entry.
        int typeIndex = engineKey switch
        {
            "SqlServer" => 1,
            "MySQL" => 2,
            "PostgreSQL" => 3,
            _ => 0,
        };
        try
        {
            if (tiles.cmbLiveDbType.SelectedIndex != typeIndex)
                tiles.cmbLiveDbType.SelectedIndex = typeIndex;
        }
        catch { }

        cb.Enabled = true;
        lblMigrateStatus.ForeColor = Color.FromArgb(20, 110, 40);
        // Only the copy path mentions a restart in the status text, though the dialog below offers
        // one in both cases.
        lblMigrateStatus.Text = willCopyData
            ? Lang.T("Done. {0} is now the primary database. Restart Lordalin to begin using it.", displayName)
            : Lang.T("Done. {0} is now the primary database.", displayName);
        tiles.RefreshDbTilesState();

        var restartText = willCopyData
            ? Lang.T("Migration to {0} complete and the new connection has been saved. Lordalin needs to restart so all components pick up the new live database.\n\nRestart Lordalin now?", displayName)
            : Lang.T("{0} is now the primary database. Lordalin needs to restart so all components pick up the new live database.\n\nRestart Lordalin now?", displayName);
        // Declining leaves the new settings saved, to be used on the next start.
        if (AppDialog.Show(this, restartText,
                Lang.T("Restart Required"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1,
                _userSettings.DarkMode) != DialogResult.Yes)
            return;

        try
        {
            var exe = GetEntryExecutablePath();
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
            {
                // Without an executable path this falls back to Application.Restart, which does
                // not use the runas verb.
                Application.Restart();
                return;
            }
            // Relaunches elevated the same way as the earlier prompt, then ends this instance.
            Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
            });
            Application.Exit();
        }
        catch (Exception ex)
        {
            AppDialog.Show(this,
                Lang.T("Could not relaunch Lordalin: {0}\n\nPlease close and reopen Lordalin manually (right-click → Run as administrator) to finish switching to {1}.", ex.Message, displayName),
                Lang.T("Restart Failed"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1,
                _userSettings.DarkMode);
        }
    }

    /// <summary>Path of the running executable, preferring the .exe over the .dll host.</summary>
    private static string GetEntryExecutablePath()
    {
        // Tries the entry assembly's location first, then the process's main module, and returns
        // an empty string if both are null; callers treat that as not found.
        var path = Assembly.GetEntryAssembly()?.Location
                   ?? Process.GetCurrentProcess().MainModule?.FileName
                   ?? "";
        // Under a .dll host the extension is swapped, so "app.dll" becomes "app.exe"; callers
        // check with File.Exists that the result exists.
        if (path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            path = Path.ChangeExtension(path, ".exe");
        return path;
    }

    /// <summary>Width of the live-database reference panel: half the host tile, at least 720.</summary>
    private static int LiveDbRefWidth(Panel hostTile)
    {
        // Example: a host width of 2000 gives 970, while a width of 1000 gives 470, which is
        // raised to 720.
        return Math.Max(720, hostTile.ClientSize.Width / 2 - 30);
    }

    private static void ResizeLiveDbRef(Panel pnlLiveDbRef, Panel hostTile)
    {
        // A disposed panel is left alone.
        if (!pnlLiveDbRef.IsDisposed)
            pnlLiveDbRef.Width = LiveDbRefWidth(hostTile);
    }

    /// <summary>
    /// Pins the buttons and their labels to the bottom of the panel and lets
    /// the list view fill the space above them.
    /// </summary>
    private static void LayoutListPanel(Panel target, List<Control> ctrls, ListView lv)
    {
        // An empty client area returns without moving anything.
        int height = target.ClientSize.Height;
        int width = target.ClientSize.Width;
        if (height <= 0 || width <= 0)
            return;

        int buttonHeight = 28;
        // Example: a height of 500 puts the buttons at top 437 (500 − 35 − 28), labels at 443 and
        // the list bottom at 423.
        int buttonTop = height - 35 - buttonHeight;
        foreach (var button in ctrls.OfType<Button>())
            button.Top = buttonTop;
        // A label that is the list view's parent is excluded, so it is not moved along with the
        // button labels.
        foreach (var label in ctrls.OfType<Label>().Where(l => !ReferenceEquals(l, lv.Parent)))
            label.Top = buttonTop + 6;

        int listBottom = buttonTop - 14;
        // The list keeps at least 400 by 160 pixels even in a smaller panel, so it can then reach
        // the buttons or extend past the edge.
        lv.Size = new Size(Math.Max(400, width - 40), Math.Max(160, listBottom - lv.Top));
    }

    private void ShowArcTestResult(string err)
    {
        // A null or empty error means the connection succeeded.
        lblArcTestResult.Text = string.IsNullOrEmpty(err) ? "✔ Connected successfully" : "✘ " + err;
        lblArcTestResult.ForeColor = string.IsNullOrEmpty(err) ? Color.FromArgb(20, 100, 20) : Color.FromArgb(160, 30, 30);
    }

    /// <summary>Places the TOTP header, list and button in the right half of the security area.</summary>
    private static void LayoutTotpColumn(Control scSecurity, Control totpHdr2, Control totpList2, Control totpBtn2)
    {
        int width = scSecurity.ClientSize.Width;
        int height = scSecurity.ClientSize.Height;
        if (width <= 0 || height <= 0)
            return;

        int left = width / 2;
        // Example: a width of 900 gives left 450 and a column of 434; a width of 500 gives left
        // 250 and a column of 280 (234 raised to 280).
        int columnWidth = Math.Max(280, width - left - 16);
        totpHdr2.Location = new Point(left, 16);
        totpList2.Location = new Point(left, 38);
        totpList2.Size = new Size(columnWidth, Math.Max(160, height - 38 - 50));
        // The button is aligned to the column's right edge, 8 pixels below the list.
        totpBtn2.Location = new Point(left + columnWidth - totpBtn2.Width, totpList2.Bottom + 8);
    }

    private static List<(string, string)> LoadOuComputers(string ouPath)
    {
        // Returns the pairs exactly as the LDAP service gives them.
        return LdapService.GetComputersInOu(ouPath);
    }

    /// <summary>Looks up the server role of each newly added server.</summary>
    private static List<(string, string)> DetectServerRoles(List<string> addedServers)
    {
        var roles = new List<(string, string)>();
        // One entry per input server in input order; a null role becomes an empty string and
        // duplicates are kept.
        foreach (var server in addedServers)
            roles.Add((server, LdapService.DetectServerRole(server) ?? ""));
        return roles;
    }
}

public partial class MainForm
{
    /// <summary>
    /// Set by ShowArcTestResult, so it must be assigned before that method runs.
    /// </summary>
    private Label lblArcTestResult;
}
