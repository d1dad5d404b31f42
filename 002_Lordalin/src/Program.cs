using System;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

internal static class Program
{
    // Windows Event Log source name. Entries written to the "Application" log under this
    // source are picked up by Event Viewer (eventvwr.msc → Windows Logs → Application,
    // filter by Source = Lordalin, Event ID = 1001).
    private const string EvtSource = "Lordalin";
    private const string EvtLog = "Application";

    // Set when the configured external audit DB could not be reached at startup and
    // the session fell back to local SQLite.
    internal static string? _startupExternalDbFallbackEngine;
    internal static string? _startupExternalDbFallbackReason;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    private static void Main(string[] args)
    {
        // Headless collector mode — runs without UI and exits.
        if (args.Contains("--collect", StringComparer.OrdinalIgnoreCase))
        {
            Lordalin.Services.CollectorMode.Run(args);
            return;
        }
        if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase))
        {
            PerformUninstall();
            return;
        }

        if (args.Contains("--reset", StringComparer.OrdinalIgnoreCase))
        {
            PerformReset();
            return;
        }

        // --setup-permissions: called by the full installer's postinstall task.
        // Creates the HKLM registry keys and event source with admin rights so
        // that non-admin users can use the app without being prompted.
        if (args.Contains("--setup-permissions", StringComparer.OrdinalIgnoreCase))
        {
            // Every step in this mode is wrapped in its own try block, so one failure does not
            // stop the next. The mode always exits without showing any UI.
            try { AppSettings.EnsureRegistryPermissions(); } catch { }
            // Pre-create the event source here (with admin rights) so the main
            // app instance — which runs non-elevated — doesn't have to call
            // CreateEventSource itself. If it can't find the pre-existing source,
            // event log writes fail silently.
            try
            {
                if (!System.Diagnostics.EventLog.SourceExists(EvtSource))
                    System.Diagnostics.EventLog.CreateEventSource(EvtSource, EvtLog);
            }
            catch { }
            // Also seal the docs/ folder so only SYSTEM and Administrators can
            // modify the SOPs and other support docs — regular users can read them.
            try { ProtectedFileService.SealDocsFolder(
                System.IO.Path.Combine(AppContext.BaseDirectory, "docs")); } catch { }

            // Import a setup password baked into the installer if one was supplied.
            // The installer writes it to _SetupPwd; we encrypt it and clean up.
            try
            {
                // The value is read through a read-only handle first. A writable handle is opened
                // only when there is a value to delete.
                using var read = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey("SOFTWARE\\BrivaRia\\Lordalin");
                string? sp = read?.GetValue("_SetupPwd")?.ToString();
                if (!string.IsNullOrEmpty(sp))
                {
                    // The setup password is deleted only after SaveLiveDbPassword returns. If
                    // saving throws, the plain value stays in the registry and is picked up again
                    // on the next run.
                    AppSettings.SaveLiveDbPassword(sp);
                    using var del = Microsoft.Win32.Registry.LocalMachine
                        .OpenSubKey("SOFTWARE\\BrivaRia\\Lordalin", writable: true);
                    // Passing false means an already-missing value does not throw.
                    del?.DeleteValue("_SetupPwd", false);
                }
            }
            catch { }

            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // SystemAware: scales by the system DPI in effect at sign-in (net48 has no
        // Application.SetHighDpiMode; user32's SetProcessDPIAware sets the same mode).
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) SetProcessDPIAware();

        // This handler covers exceptions on the UI thread. The AppDomain handler below only sees
        // exceptions from other threads, or ones that escape without a UI message loop.
        Application.ThreadException += (_, e) =>
            MessageBox.Show(e.Exception.ToString(), "Unhandled UI Exception",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            var ex = e.ExceptionObject?.ToString() ?? "Unknown error";
            // If even the message box fails, for example with no interactive desktop, the error is
            // appended to the crash log instead.
            try   { MessageBox.Show(ex, "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            catch { System.IO.File.AppendAllText(System.IO.Path.Combine(AppLogger.EffectiveLogDir, "Lordalin_crash.log"), $"[{DateTime.Now:u}] {ex}{Environment.NewLine}"); }
        };

        // Breadcrumb so we can tell "Program.Main entered" vs "OS failed
        // to bind the process" from the diag log alone. Only written when
        // DebugMode is on.
        try { if (Lordalin.Helpers.DebugFlags.DebugMode) Lordalin.Services.AppLogger.Info("[startup-2026-05-07-r1] Program.Main entered"); } catch { }

        // Order matters: the event source comes first so later steps can log. The DB must be
        // configured before retention runs, because the retention settings are read from the audit
        // store's key/value table. The installation row must also be written only after the store
        // is ready.
        EnsureEventSource();
        EnsureAuditDatabase();
        ApplyRetentionPolicy();
        // Bump LastSeenAt / LastSeenVersion on the singleton Installation row.
        try { AuditService.RegisterInstallation(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? ""); } catch { }

        // Re-apply the canonical update manifest URL each launch in case a stale
        // value was persisted.
        AppSettings.EnsureUpdateSourceUrl();

        // Apply provisioning package BEFORE MainForm() — the form's load path
        // reads settings that the import may provide.
        Services.ProvisioningImport.ApplyIfPresent();

        // Seal the docs/ folder on every startup.
        try { ProtectedFileService.SealDocsFolder(
            System.IO.Path.Combine(AppContext.BaseDirectory, "docs")); } catch { }

        try
        {
            // Only exceptions thrown out of the form's construction or its message loop reach this
            // catch. UI-thread exceptions are normally routed to ThreadException above.
            Application.Run(new MainForm());
        }
        catch (Exception ex)
        {
            // Write crash log next to the app's log folder.
            var crashLog = System.IO.Path.Combine(AppLogger.EffectiveLogDir, "Lordalin_crash.log");
            try {
                System.IO.File.AppendAllText(crashLog,
                    $"[{DateTime.Now:u}] {ex}{Environment.NewLine}");
            } catch { }
            MessageBox.Show(ex.ToString(), "Startup Crash",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    internal static void ApplyRetentionPolicy()
    {
        try
        {
            string rv = AuditService.GetAppKv("AuditRetentionValue", "0");
            // A missing, non-numeric, zero or negative value all mean "keep forever", so a bad
            // stored value never purges anything.
            int val = int.TryParse(rv, out int rvInt) ? rvInt : 0;
            if (val <= 0) return;   // "Keep forever" — nothing to do
            string unit = AuditService.GetAppKv("AuditRetentionUnit", "Years");
            // Any unit other than "Months" or "Years" counts as days. For example, a value of 90
            // with the unit "Days" cuts off at UtcNow minus 90 days.
            DateTime cutoff = unit switch
            {
                "Months" => DateTime.UtcNow.AddMonths(-val),
                "Years"  => DateTime.UtcNow.AddYears(-val),
                _        => DateTime.UtcNow.AddDays(-val),
            };
            // The cutoff is in UTC, so the purge assumes stored timestamps compare as UTC.
            AuditService.PurgeOlderThan(cutoff);
            // Cert-sync rows accumulate at one row per cert per sync cycle;
            // purge them under the same retention window.
            AuditService.PurgeOldCaCertSyncRows(cutoff);
        }
        catch { /* Don't block startup on a purge failure */ }
    }

    internal static void EnsureAuditDatabase()
    {
        try
        {
            var settings = AppSettings.Load();
            // gMSAs end in '$' -- they're Windows principals that CANNOT be used
            // as SQL Server logins with a password. Detect upfront so we can
            // show actionable diagnostic and refuse to silently retry.
            bool isGmsa = !string.IsNullOrEmpty(settings.AuditLiveDbUser) &&
                          settings.AuditLiveDbUser.TrimEnd().EndsWith("$", StringComparison.Ordinal);
            // isGmsa is also read after initialisation to decide whether the error dialog adds the
            // gMSA tip.
            bool useWinAuth = settings.AuditLiveDbWinAuth || isGmsa;

            // Startup elevation diagnostic, logged alongside the DB settings.
            string win32FalseReason = "(diag failed)";
            // The diagnostic string starts as "(diag failed)" so the startup log line is still
            // written if the elevation check throws.
            try { win32FalseReason = AppSettings.GetElevationDiagnostics(); }
            catch (Exception dex)
            {
                try { Lordalin.Services.AppLogger.Error("AppStartup: GetElevationDiagnostics threw: " + dex.GetType().Name + ": " + dex.Message, null); } catch { }
            }
            string runningAs = "(unknown)";
            try { runningAs = System.Security.Principal.WindowsIdentity.GetCurrent().Name; } catch { }
            try
            {
                AppLogger.Info(
                    $"AppStartup: {win32FalseReason}, User={runningAs}, " +
                    $"AuditLiveDbType={settings.AuditLiveDbType}, " +
                    $"Server={settings.AuditLiveDbServer}, Port={settings.AuditLiveDbPort}, " +
                    $"Db={settings.AuditLiveDbName}, User={settings.AuditLiveDbUser}, " +
                    $"WinAuth={settings.AuditLiveDbWinAuth}, AuthMode={settings.AuditLiveDbAuthMode}");
            }
            catch { }

            // For SQLite the shard is purely a local file. For external engines, prefer
            // the configured DB so the whole app sees the same data regardless of which
            // host the user logs in from.
            if (settings.AuditLiveDbType != "SQLite")
            {
                // Probe the configured external DB BEFORE we go Configure() it. If
                // the configured server is unreachable, do NOT lock
                // the in-memory backend into the broken engine — that would
                // poison every session query and silently mask all audit data.
                // Instead use SQLite as the primary so the app still works, and
                // log the fallback prominently so the operator knows to fix
                // App Settings → Database.
                string probeFailure = "";
                bool unreachable = false;
                string testCs = "";   // connection string used by the probe
                try
                {
                    string pw = AppSettings.LoadLiveDbPassword();
                    string realCs = AuditService.BuildExternalConnStr(
                        settings.AuditLiveDbType, settings.AuditLiveDbServer,
                        settings.AuditLiveDbPort, settings.AuditLiveDbName,
                        settings.AuditLiveDbUser, pw, useWinAuth,
                        settings.GetLiveDbTlsRequired(settings.AuditLiveDbType));
                    // Add a connection timeout for the startup probe so an
                    // unreachable DNS name (e.g. a decommissioned server entry)
                    // doesn't block app startup on the client library default.
                    testCs = AuditService.AddStartupTimeout(
                        settings.AuditLiveDbType, realCs);
                    // Wrap the whole probe in Task.Run + .Wait(8s) as a hard
                    // ceiling. Some failure modes (DNS that never resolves,
                    // firewall DROP packets, TLS handshake hangs) can run past
                    // the connection timeout set above.
                    var probeTask = System.Threading.Tasks.Task.Run(
                        () => AuditService.TestExternalConnection(
                            settings.AuditLiveDbType, testCs));
                    // Wait returns false after 8 seconds while the probe task keeps running in the
                    // background; the result is then ignored and the session falls back to SQLite.
                    // Configure is only called on the success branch, so a hung or failing probe
                    // never binds the backend to the external engine.
                    if (!probeTask.Wait(TimeSpan.FromSeconds(8)))
                    {
                        unreachable  = true;
                        probeFailure = "connection probe timed out after 8s";
                    }
                    else if (!string.IsNullOrEmpty(probeTask.Result))
                    {
                        unreachable  = true;
                        probeFailure = probeTask.Result!;
                    }
                    else
                    {
                        // The real connection string is passed here, not testCs, so the startup
                        // timeout added for the probe does not carry over into normal session use.
                        AuditService.Configure(settings.AuditLiveDbType, realCs, sqliteDir: null);
                    }
                }
                catch (Exception ex)
                {
                    unreachable  = true;
                    probeFailure = ex.Message;
                }

                if (unreachable)
                {
                    // An empty AuditDbPath is passed as null so Configure picks its own default
                    // location, the same rule as the SQLite branch below.
                    AuditService.Configure("SQLite", connStr: null, sqliteDir: (settings.AuditDbPath.Length > 0) ? settings.AuditDbPath : null);
                    AppLogger.Info($"Startup: configured live DB '{settings.AuditLiveDbType}' is unreachable " +
                                   $"({probeFailure}). Falling back to SQLite for this session — " +
                                   $"open Settings → App Settings → Database to fix the connection.");
                    // These two statics are the only record of the fallback for the rest of the
                    // process. Both stay null when the probe succeeds or the engine is SQLite, so
                    // a null engine means no fallback happened.
                    _startupExternalDbFallbackReason     = probeFailure;
                    _startupExternalDbFallbackEngine     = settings.AuditLiveDbType;
                    // No modal here; the fallback is logged and the reason kept
                    // for the main window.
                }
                else
                {
                    AppLogger.Info($"Startup: configured live DB '{settings.AuditLiveDbType}' probe OK — using as primary");
                }
            }
            else
            {
                AppLogger.Info("Startup: AuditLiveDbType=SQLite — using local SQLite as primary");
                AuditService.Configure("SQLite", connStr: null, sqliteDir: (settings.AuditDbPath.Length > 0) ? settings.AuditDbPath : null);
            }

            AuditService.EnsureInitialized();
            // InitError is only shown in a warning dialog. Startup continues and MainForm still
            // opens against whatever backend was configured.
            if (AuditService.InitError is not null)
            {
                string tip = isGmsa
                    ? "\n\nThis account looks like a gMSA (ends in '$'). gMSAs are Windows " +
                      "principals — they cannot be used as SQL Server logins with a " +
                      "password. Either:\n" +
                      "  • Configure the SQL Server audit DB to use Windows Authentication " +
                      "(Integrated Security) and map the CURRENT Windows user as a SQL " +
                      "login with the required rights, or\n" +
                      "  • Pick a regular domain / SQL account for the audit DB connection " +
                      "and reserve the gMSA for the LordalinCaSync service only " +
                      "(the sync service runs as the gMSA; the interactive app does not)."
                    : "";
                MessageBox.Show(
                    $"Audit database could not be initialised:\n\n{AuditService.InitError}\n\n" +
                    $"Path: {AuditService.DbPath}" + tip,
                    "Audit DB Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"EnsureAuditDatabase failed:\n\n{ex}",
                            "Audit DB Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Registers the "Lordalin" Windows Event Log source under "Application" if
    /// it is missing, so entries appear in Event Viewer
    /// (eventvwr.msc → Windows Logs → Application, source: Lordalin).
    /// If the source already exists but points to a wrong log, it is re-created.
    /// </summary>
    internal static void EnsureEventSource()
    {
        try
        {
            // Creating or deleting an event source needs admin rights. For a normal user this
            // throws and the warning dialog below is shown. The source is expected to have been
            // created by setup-permissions.
            if (System.Diagnostics.EventLog.SourceExists(EvtSource))
            {
                // Verify it points to the right log; recreate if not.
                string currentLog = System.Diagnostics.EventLog.LogNameFromSourceName(EvtSource, ".");
                // A source registered under some other log is removed and re-registered under
                // Application. This also needs elevation.
                if (!string.Equals(currentLog, EvtLog, StringComparison.OrdinalIgnoreCase))
                {
                    System.Diagnostics.EventLog.DeleteEventSource(EvtSource);
                    System.Diagnostics.EventLog.CreateEventSource(EvtSource, EvtLog);
                }
            }
            else
            {
                System.Diagnostics.EventLog.CreateEventSource(EvtSource, EvtLog);
            }

            // Write a startup informational entry so operators can confirm the
            // source is working (also handy for correlating app restarts).
            System.Diagnostics.EventLog.WriteEntry(EvtSource,
                "Lordalin started.  Diagnostic events (e.g. CAExchange enrollment failures) " +
                "will be written here with Event ID 1001.",
                System.Diagnostics.EventLogEntryType.Information, 1000);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"The \"{EvtSource}\" Windows Event Log source could not be registered.\r\n\r\n" +
                $"Error: {ex.Message}\r\n\r\n" +
                $"Lordalin will continue to run, but CAExchange enrollment failures and other " +
                $"diagnostic events will NOT be written to the Application Event Log.\r\n\r\n" +
                $"To fix this, run Lordalin once as an administrator (right-click → Run as administrator). " +
                $"Once the source is registered it persists and normal users can write events.",
                "Event Log Source Not Registered",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    private static void PerformReset()
    {
        var errors = new System.Text.StringBuilder();

        // Reset removes only the HKLM key and the per-user AppData folder. Unlike uninstall, it
        // leaves ProgramData alone.
        try { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\BrivaRia\Lordalin", throwOnMissingSubKey: false); }
        catch (Exception ex) { errors.AppendLine($"Registry: {ex.Message}"); }

        try
        {
            var folder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BrivaRia", EvtSource);
            if (System.IO.Directory.Exists(folder))
                System.IO.Directory.Delete(folder, recursive: true);
        }
        catch (Exception ex) { errors.AppendLine($"AppData folder: {ex.Message}"); }

        // A reset that succeeds exits silently. A dialog is shown only on partial failure, and
        // visual styles are enabled just for that dialog.
        if (errors.Length > 0)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MessageBox.Show("Reset completed with errors:\n\n" + errors,
                "Reset — Partial", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static void PerformUninstall()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Collect everything that will be removed so we can show it on the warning screen.
        string appDataPath  = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrivaRia", EvtSource);
        string programData  = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BrivaRia", EvtSource);

        var triviaList = new System.Text.StringBuilder();
        triviaList.AppendLine("REGISTRY");
        triviaList.AppendLine("────────────────────────────────────────────────");

        // The listing is built before confirmation so the user sees exactly what will be deleted.
        // Missing locations are shown as "not present" instead of being skipped.
        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BrivaRia\Lordalin"))
        {
            if (key is not null)
            {
                triviaList.AppendLine(@"HKEY_LOCAL_MACHINE\SOFTWARE\BrivaRia\Lordalin");
                foreach (var vn in key.GetValueNames())
                    triviaList.AppendLine($"  [{vn}]");
                foreach (var sub in key.GetSubKeyNames())
                    triviaList.AppendLine($"  \\{sub}  (subkey)");
            }
            else
                triviaList.AppendLine(@"HKEY_LOCAL_MACHINE\SOFTWARE\BrivaRia\Lordalin  — not present");
        }

        triviaList.AppendLine();
        triviaList.AppendLine("APPDATA FOLDER");
        triviaList.AppendLine("────────────────────────────────────────────────");
        if (System.IO.Directory.Exists(appDataPath))
        {
            triviaList.AppendLine(appDataPath);
            // Only files are listed. Empty subfolders are not shown, but they are still removed by
            // the recursive delete.
            foreach (var f in System.IO.Directory.GetFiles(appDataPath, "*", System.IO.SearchOption.AllDirectories))
                triviaList.AppendLine($"  {f}");
        }
        else
            triviaList.AppendLine($"{appDataPath}  — not present");

        triviaList.AppendLine();
        triviaList.AppendLine("PROGRAMDATA FOLDER");
        triviaList.AppendLine("────────────────────────────────────────────────");
        if (System.IO.Directory.Exists(programData))
        {
            triviaList.AppendLine(programData);
            foreach (var f in System.IO.Directory.GetFiles(programData, "*", System.IO.SearchOption.AllDirectories))
                triviaList.AppendLine($"  {f}");
        }
        else
            triviaList.AppendLine($"{programData}  — not present");

        // ── Warning screen ────────────────────────────────────────
        bool confirmed = false;
        using (var warning = new System.Windows.Forms.Form())
        {
            warning.Text            = "Uninstall — Final Confirmation";
            warning.Size            = new System.Drawing.Size(680, 520);
            warning.MinimumSize     = new System.Drawing.Size(520, 400);
            warning.StartPosition   = System.Windows.Forms.FormStartPosition.CenterScreen;
            warning.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            warning.MaximizeBox     = false;

            var lblTitle = new System.Windows.Forms.Label
            {
                Text      = "Lordalin — Uninstall\r\n\r\nThe following registry entries and files will be permanently deleted.\r\nThe application executable will NOT be removed.\r\n\r\nClick Yes to erase all data and exit.",
                Dock      = System.Windows.Forms.DockStyle.Top,
                AutoSize  = false,
                Height    = 90,
                Padding   = new System.Windows.Forms.Padding(12, 10, 12, 0),
                Font      = new System.Drawing.Font("Segoe UI", 9.5f),
                ForeColor = System.Drawing.Color.FromArgb(160, 30, 30),
            };

            var txtList = new System.Windows.Forms.TextBox
            {
                Multiline   = true,
                ReadOnly    = true,
                ScrollBars  = System.Windows.Forms.ScrollBars.Both,
                WordWrap    = false,
                Dock        = System.Windows.Forms.DockStyle.Fill,
                Font        = new System.Drawing.Font("Consolas", 8.5f),
                BackColor   = System.Drawing.Color.FromArgb(245, 245, 248),
                Text        = triviaList.ToString(),
            };

            var pnlBtn = new System.Windows.Forms.FlowLayoutPanel
            {
                Dock          = System.Windows.Forms.DockStyle.Bottom,
                Height        = 50,
                Padding       = new System.Windows.Forms.Padding(8),
                FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
                WrapContents  = false,
                AutoSize      = false,
            };

            var btnYes = new System.Windows.Forms.Button
            {
                Text         = "Yes, Remove All",
                DialogResult = System.Windows.Forms.DialogResult.Yes,
                Width        = 140,
                Height       = 30,
                BackColor    = System.Drawing.Color.FromArgb(180, 40, 40),
                ForeColor    = System.Drawing.Color.White,
                FlatStyle    = System.Windows.Forms.FlatStyle.Flat,
                Margin       = new System.Windows.Forms.Padding(0, 4, 0, 4),
            };
            btnYes.FlatAppearance.BorderSize = 0;

            var btnNo = new System.Windows.Forms.Button
            {
                Text         = "No, Cancel",
                DialogResult = System.Windows.Forms.DialogResult.No,
                Width        = 120,
                Height       = 30,
                Margin       = new System.Windows.Forms.Padding(8, 4, 0, 4),
            };

            pnlBtn.Controls.Add(btnYes);
            pnlBtn.Controls.Add(btnNo);
            // Fill must be added before the Top and Bottom docked controls so it takes only the
            // space they leave. Docking is resolved from the highest z-order down, so the control
            // added first is laid out last.
            warning.Controls.AddRange(new System.Windows.Forms.Control[] { txtList, lblTitle, pnlBtn });
            // Enter confirms and Esc cancels. Closing the window with the X returns Cancel, which
            // is not Yes, so it also aborts the uninstall.
            warning.AcceptButton = btnYes;
            warning.CancelButton = btnNo;

            confirmed = (warning.ShowDialog() == System.Windows.Forms.DialogResult.Yes);
        }

        if (!confirmed) return;

        var errors = new System.Text.StringBuilder();

        // Each deletion is tried on its own, so a locked file in one location does not stop the
        // others. All errors are gathered into one report.
        try { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\BrivaRia\Lordalin", throwOnMissingSubKey: false); }
        catch (Exception ex) { errors.AppendLine($"Registry: {ex.Message}"); }

        try { if (System.IO.Directory.Exists(appDataPath)) System.IO.Directory.Delete(appDataPath, recursive: true); }
        catch (Exception ex) { errors.AppendLine($"AppData folder: {ex.Message}"); }

        try { if (System.IO.Directory.Exists(programData)) System.IO.Directory.Delete(programData, recursive: true); }
        catch (Exception ex) { errors.AppendLine($"ProgramData folder: {ex.Message}"); }

        if (errors.Length > 0)
            MessageBox.Show("Uninstall completed with errors:\n\n" + errors,
                "Uninstall — Partial", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        else
            MessageBox.Show("All Lordalin data has been removed successfully.",
                "Uninstall Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
