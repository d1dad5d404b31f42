/*
 * Keeps the state and event handlers for an application settings page: license activation status,
 * backup, restore, migration, log folder display and update checks. The public fields hold the
 * controls and values that the handlers read and update. Every handler gets settings, license
 * status and the dialog owner through pageContext.gjy.gcc.fzg. Backup and restore do their file
 * work in a thread-pool task, then post the results back with BeginInvoke before they touch any
 * control. A successful backup stores its folder in lastBackupPath and enables Migrate; migration
 * writes activation.dat into that folder, and a later restore imports that file if it is there.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;
using System.Drawing;
using System.Linq;
using Lordalin.Helpers;
using DrawingPoint = System.Drawing.Point;

namespace Lordalin
{
    public partial class MainForm
    {
        /// <summary>
        /// Groups the page's controls and state so its handlers can be attached as instance methods
        /// that share one set of fields.
        /// </summary>
        private sealed class AppSettingsPageContext
        {
            public Label lblActStatus = null!; public Button btnActivate = null!; public string installationId = null!;
            public Button btnMigBackup = null!; public Label lblMigStatus = null!; public Button btnMigMigrate = null!;
            /// <summary>
            /// lastBackupPath stays null until a backup succeeds. OnMigrate exports activation
            /// state into this folder, so this field links the Backup step to the Migrate step.
            /// </summary>
            public string? lastBackupPath; public Button btnMigRestore = null!;
            public TextBox txtLogFolderVal = null!;
            public string appVerBase = null!;
            public MainForm.AppSettingsSectionScope pageContext = null!;
            /// <summary>
            /// Any clipboard exception is swallowed, so a copy click never raises out of the
            /// handler.
            /// </summary>
            internal void OnCopyInstallationId(object? sender, EventArgs e) { try { pageContext.gjy.gcc.fzg.TryCopyToClipboard(installationId, true); } catch {} }
            /// <summary>
            /// Once the activation dialog closes, reads the license status and expiry again and
            /// rewrites the status label and button text. If the status is neither Licensed nor
            /// TrialActivated, the label and button keep their current values.
            /// </summary>
            internal void OnActivate(object? sender, EventArgs e)
            {
                pageContext.gjy.gcc.fzg.ShowActivationDialog();
                // Days remaining sets the label color. A licensed install with 30 or fewer days,
                // or a trial with 2 or fewer, gets the alternate color. For example, a licensed
                // install with 30 days switches color and one with 31 does not.
                int days = AppSettings.GetActivationDaysRemaining(installationId);
                if (pageContext.gjy.gcc.fzg._licenseStatus == AppSettings.LicenseStatus.Licensed)
                {
                    var exp = AppSettings.GetActivationExpiryDate(installationId);
                    if (exp.HasValue)
                    {
                        // The expiry is shown as full month name, day and four-digit year.
                        lblActStatus.Text = $"✔ Activated — expires {exp.Value:MMMM d, yyyy}";
                        lblActStatus.ForeColor = days <= 30 ? Color.FromArgb(133, 77, 14) : Color.FromArgb(20, 110, 40);
                    }
                    else
                    {
                        lblActStatus.Text = "✔ Activated";
                        lblActStatus.ForeColor = Color.FromArgb(20, 110, 40);
                    }
                    // A licensed install offers re-activation; the trial branch below keeps the
                    // plain Activate text.
                    btnActivate.Text = "Re-activate";
                }
                else if (pageContext.gjy.gcc.fzg._licenseStatus == AppSettings.LicenseStatus.TrialActivated)
                {
                    var exp = AppSettings.GetActivationExpiryDate(installationId);
                    if (exp.HasValue)
                    {
                        lblActStatus.Text = $"⏱ Trial activation — expires {exp.Value:MMMM d, yyyy}";
                        lblActStatus.ForeColor = days <= 2 ? Color.FromArgb(133, 77, 14) : Color.FromArgb(20, 90, 50);
                    }
                    else
                    {
                        lblActStatus.Text = "⏱ Trial activation";
                        lblActStatus.ForeColor = Color.FromArgb(20, 90, 50);
                    }
                    btnActivate.Text = "Activate";
                }
            }
            /// <summary>
            /// Backs up registry settings, the local database file and log files into a new
            /// timestamped folder, then hands the outcome to OnBackupCompleted.
            /// </summary>
            internal void OnBackup(object? sender, EventArgs e)
            {
                // The SQLite check runs once on the UI thread and is captured, so the manifest
                // step in the background uses the same decision the user confirmed.
                bool capturedIsSqlite = string.Equals(pageContext.gjy.gcc.fzg._settings.AuditLiveDbType, "SQLite", StringComparison.OrdinalIgnoreCase);
                // For any database type other than SQLite, the user must confirm that the active
                // audit database is left out. Any answer but Yes cancels before a folder is
                // chosen.
                if (!capturedIsSqlite)
                {
                    if (AppDialog.Show(pageContext.gjy.gcc.fzg,
                        $"The active database is {pageContext.gjy.gcc.fzg._settings.AuditLiveDbType} (external).\n\n" +
                        "Lordalin cannot back up an external database — that must be handled by your\n" +
                        "database administrator or existing backup infrastructure.\n\n" +
                        "This backup will include:\n" +
                        "  • Application settings (registry)\n" +
                        "  • Local SQLite database (if present)\n" +
                        "  • Diagnostic log files\n\n" +
                        "NOT included (external DB):\n" +
                        "  • Active audit database — use your DB server's own backup tools\n\n" +
                        "Proceed?",
                        "External Database — Backup",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1,
                        pageContext.gjy.gcc.fzg._userSettings.DarkMode) != DialogResult.Yes) return;
                }
                using var dlg = new FolderBrowserDialog { Description = "Select destination folder for the Lordalin backup" };
                if (dlg.ShowDialog(pageContext.gjy.gcc.fzg) != DialogResult.OK) return;
                // The timestamped subfolder keeps each backup separate, for example
                // LordalinBackup_20240105_093012.
                string dest = Path.Combine(dlg.SelectedPath, $"LordalinBackup_{DateTime.Now:yyyyMMdd_HHmmss}");
                // The Backup button stays disabled until OnBackupCompleted enables it again, which
                // prevents overlapping backups.
                btnMigBackup.Enabled = false;
                lblMigStatus.ForeColor = Color.FromArgb(60, 80, 120);
                lblMigStatus.Text = "Backing up…";
                // The background work returns (ok, msg). On success msg is the backup folder; on
                // failure it is the collected error lines.
                Task.Run(() => {
                    var errors = new System.Text.StringBuilder();
                    // Failing to create the folder is the only thing that stops the backup. Each
                    // later step catches its own exception and adds a line to errors, so one
                    // failing step does not skip the others.
                    try { Directory.CreateDirectory(dest); }
                    catch (Exception ex) { return (false, "Cannot create folder: " + ex.Message); }
                    // Exports the registry key with reg.exe, where "/y" overwrites an existing
                    // file without asking. A nonzero first tuple item is recorded as an error.
                    try { if (ProcessHelper.RunProcess("reg", new[] { "export", "HKLM\\SOFTWARE\\BrivaRia\\Lordalin", Path.Combine(dest, "LordalinSettings.reg"), "/y" }).Item1 != 0) errors.AppendLine("Registry export returned non-zero."); }
                    catch (Exception ex) { errors.AppendLine($"Registry: {ex.Message}"); }
                    // The database file is copied only if it exists. It keeps its file name, which
                    // is the name OnRestore looks for.
                    try { string dbPath = Lordalin.Services.AuditService.DbPath; if (File.Exists(dbPath)) File.Copy(dbPath, Path.Combine(dest, Path.GetFileName(dbPath)), overwrite: true); }
                    catch (Exception ex) { errors.AppendLine($"Database: {ex.Message}"); }
                    try {
                        string sourceLogDir = AppLogger.EffectiveLogDir;
                        // Copies only top-level *.log files into a Logs subfolder, which is the
                        // folder OnRestore reads back.
                        if (Directory.Exists(sourceLogDir)) { string logDest = Path.Combine(dest, "Logs"); Directory.CreateDirectory(logDest); foreach (var file in Directory.GetFiles(sourceLogDir, "*.log", SearchOption.TopDirectoryOnly)) File.Copy(file, Path.Combine(logDest, Path.GetFileName(file)), overwrite: true); }
                    } catch (Exception ex) { errors.AppendLine($"Logs: {ex.Message}"); }
                    // Writes a plain-text manifest of what was and was not captured. Its errors
                    // are swallowed and never affect the result.
                    try {
                        var manifest = new System.Text.StringBuilder();
                        manifest.AppendLine("Lordalin Backup");
                        manifest.AppendLine($"Created:  {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                        manifest.AppendLine($"Machine:  {Environment.MachineName}");
                        manifest.AppendLine();
                        manifest.AppendLine("Included:");
                        manifest.AppendLine("  Registry:  HKLM\\SOFTWARE\\BrivaRia\\Lordalin");
                        manifest.AppendLine($"  Database:  {Lordalin.Services.AuditService.DbPath}");
                        manifest.AppendLine($"  Logs:      {AppLogger.EffectiveLogDir}");
                        manifest.AppendLine();
                        // Lists the external database as excluded only when the captured check
                        // found a type other than SQLite.
                        if (!capturedIsSqlite)
                        {
                            manifest.AppendLine("NOT included:");
                            manifest.AppendLine($"  Active audit database ({pageContext.gjy.gcc.fzg._settings.AuditLiveDbType}) — use your DB server's backup tools.");
                            manifest.AppendLine();
                        }
                        manifest.AppendLine("Not included (reinstall from download):");
                        manifest.AppendLine("  Application binaries (re-run the installer)");
                        manifest.AppendLine();
                        manifest.AppendLine("User preferences (optional — to preserve personal settings):");
                        manifest.AppendLine($"  Copy manually: {UserSettings.FilePath}");
                        File.WriteAllText(Path.Combine(dest, "backup-manifest.txt"), manifest.ToString());
                    } catch { }
                    // Trim removes the trailing newline that AppendLine leaves. Any error line
                    // makes ok false, even when the other parts were copied.
                    return (errors.Length == 0, errors.Length > 0 ? errors.ToString().Trim() : dest);
                }).ContinueWith(OnBackupCompleted);
            }
            /// <summary>
            /// Runs as a continuation outside the UI thread, so every control update and the audit
            /// entry are posted through BeginInvoke on pageContext.gjy.gcc.fzg.
            /// </summary>
            internal void OnBackupCompleted(Task<(bool ok, string msg)> t)
            {
                var (ok, msg) = t.Result;
                pageContext.gjy.gcc.fzg.BeginInvoke(new Action(() => {
                    btnMigBackup.Enabled = true;
                    // Only a successful backup enables Migrate and records the folder that
                    // OnMigrate will write activation state into.
                    if (ok) { btnMigMigrate.Enabled = true; lastBackupPath = msg; }
                    lblMigStatus.ForeColor = ok ? Color.FromArgb(30, 110, 50) : Color.Red;
                    // On success the label shows just the timestamped folder name, while the audit
                    // log gets the full path. On failure it shows the error text.
                    lblMigStatus.Text = ok ? $"✔ Backup saved to {Path.GetFileName(msg)}" : $"✗ {msg}";
                    AuditService.Log("BackupLordalin", msg, ok ? "Success" : msg, ok);
                }));
            }
            /// <summary>
            /// Restores registry settings, database, logs and activation state from a chosen backup
            /// folder, then restarts the application if no error occurred.
            /// </summary>
            internal void OnRestore(object? sender, EventArgs e)
            {
                bool capturedIsSqlite = string.Equals(pageContext.gjy.gcc.fzg._settings.AuditLiveDbType, "SQLite", StringComparison.OrdinalIgnoreCase);
                using var dlg = new FolderBrowserDialog { Description = "Select the LordalinBackup_* folder to restore from" };
                if (dlg.ShowDialog(pageContext.gjy.gcc.fzg) != DialogResult.OK) return;
                string src = dlg.SelectedPath;
                string regFile = Path.Combine(src, "LordalinSettings.reg");
                string dbFile = Path.Combine(src, Path.GetFileName(Lordalin.Services.AuditService.DbPath));
                var missing = new System.Collections.Generic.List<string>();
                // Only the registry export is required. The database, the Logs folder and
                // activation.dat are each restored only when present, so a folder with just the
                // .reg file passes this check.
                if (!File.Exists(regFile)) missing.Add("LordalinSettings.reg");
                if (missing.Count > 0) {
                    AppDialog.Show(pageContext.gjy.gcc.fzg,
                        "The selected folder is missing required backup files:\n\n  • " + string.Join("\n  • ", missing) + "\n\nVerify you selected a valid LordalinBackup_* folder.",
                        "Invalid Backup Folder", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, pageContext.gjy.gcc.fzg._userSettings.DarkMode);
                    return;
                }
                // The prompt text depends on the database type. When the active database is not
                // SQLite, it warns that the external database must be restored separately.
                string restoreMsg = capturedIsSqlite
                    ? "This will overwrite your current Lordalin settings and audit database with the selected backup.\n\n" +
                      "The application will need to restart after restore completes.\n\n" +
                      "Continue?"
                    : $"This will overwrite your current Lordalin settings (registry) and local SQLite database with the selected backup.\n\n" +
                      $"The active database is {pageContext.gjy.gcc.fzg._settings.AuditLiveDbType} (external) — external database restore must be done separately.\n\n" +
                      "The application will need to restart after restore completes.\n\n" +
                      "Continue?";
                if (AppDialog.Show(pageContext.gjy.gcc.fzg, restoreMsg, "Restore Lordalin — Confirm",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, pageContext.gjy.gcc.fzg._userSettings.DarkMode) != DialogResult.Yes) return;
                // The Restore button stays disabled until the continuation below enables it again.
                btnMigRestore.Enabled = false;
                lblMigStatus.ForeColor = Color.FromArgb(60, 80, 120);
                lblMigStatus.Text = "Restoring…";
                string capturedDbFile = dbFile;
                Task.Run(() => {
                    var errors = new System.Text.StringBuilder();
                    try {
                        // reg import writes the exported values back. A nonzero first tuple item
                        // counts as an error.
                        if (ProcessHelper.RunProcess("reg", new[] { "import", regFile }).Item1 != 0) errors.AppendLine("Registry import returned non-zero.");
                    } catch (Exception ex) { errors.AppendLine($"Registry: {ex.Message}"); }
                    if (File.Exists(capturedDbFile)) {
                        try {
                            string dbPath = Lordalin.Services.AuditService.DbPath;
                            // Creates the database directory first, so the copy also works on a
                            // machine where it does not exist yet.
                            Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
                            File.Copy(capturedDbFile, dbPath, overwrite: true);
                        } catch (Exception ex) { errors.AppendLine($"Database: {ex.Message}"); }
                    }
                    // Log restore errors are swallowed and never make the restore fail.
                    try { string sourceLogDir = Path.Combine(src, "Logs"); string destLogDir = AppLogger.EffectiveLogDir; if (Directory.Exists(sourceLogDir)) { Directory.CreateDirectory(destLogDir); foreach (var file in Directory.GetFiles(sourceLogDir, "*.log", SearchOption.TopDirectoryOnly)) File.Copy(file, Path.Combine(destLogDir, Path.GetFileName(file)), overwrite: true); } } catch { }
                    // Restore the activation state file written before deactivation
                    try {
                        string activationFile = Path.Combine(src, "activation.dat");
                        if (File.Exists(activationFile)) {
                            // activation.dat is the file OnMigrate exports. An import failure is
                            // only logged and does not count as a restore error.
                            bool ok = Lordalin.Models.AppSettings.ImportActivationState(activationFile);
                            AppLogger.Info(ok ? "Activation state restored from migration backup." : "Activation state file found but import failed.");
                        }
                    } catch { }
                    // null means every counted step succeeded; otherwise the value is the trimmed
                    // error text.
                    return errors.Length == 0 ? (string?)null : errors.ToString().Trim();
                }).ContinueWith(t => {
                    string? err = t.Result;
                    bool ok = err == null;
                    pageContext.gjy.gcc.fzg.BeginInvoke(new Action(() => {
                        btnMigRestore.Enabled = true;
                        AuditService.Log("RestoreLordalin", src, ok ? "Success" : err, ok);
                        if (ok) {
                            AppDialog.Show(pageContext.gjy.gcc.fzg, "Restore completed successfully.\n\nLordalin will now restart to apply the restored settings.",
                                "Restore Complete", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, pageContext.gjy.gcc.fzg._userSettings.DarkMode);
                            // Restarts only after a fully successful restore, so the restored
                            // settings are read on the next start.
                            System.Windows.Forms.Application.Restart();
                        } else {
                            lblMigStatus.ForeColor = Color.Red;
                            // Long errors are cut to 80 characters plus an ellipsis; for example,
                            // a 120-character message shows its first 80. The full text stays in
                            // the audit entry.
                            lblMigStatus.Text = $"✗ {(err!.Length > 80 ? err[..80] + "…" : err)}";
                        }
                    }));
                });
            }
            /// <summary>
            /// Deactivates this installation for migration: exports activation state to the last
            /// backup, clears activation, recalculates the license state and shows the next steps.
            /// </summary>
            internal void OnMigrate(object? sender, EventArgs e)
            {
                var result = AppDialog.Show(pageContext.gjy.gcc.fzg,
                    "This will deactivate Lordalin on this computer.\n\n" +
                    "Your current activation code will be invalidated for this machine.\n" +
                    "You will need to visit the migration portal to obtain a new activation code\n" +
                    "for the new installation.\n\n" +
                    "Make sure you have already created a backup using the Backup Now button.\n\n" +
                    "Do you want to proceed with deactivation?",
                    "Migrate Lordalin — Confirm Deactivation",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1,
                    pageContext.gjy.gcc.fzg._userSettings.DarkMode);
                if (result != DialogResult.Yes) return;
                // Export the activation state to the backup folder before clearing activation
                bool stateExportOk = false;
                // Export needs a backup made in this session whose folder still exists. Without
                // one, deactivation goes ahead with nothing exported.
                if (!string.IsNullOrEmpty(lastBackupPath) && Directory.Exists(lastBackupPath))
                    stateExportOk = Lordalin.Models.AppSettings.ExportActivationState(Path.Combine(lastBackupPath, "activation.dat"));
                // ClearActivation's result only feeds the audit text; the steps below run whether
                // it succeeded or not.
                bool cleared = Lordalin.Models.AppSettings.ClearActivation();
                pageContext.gjy.gcc.fzg._settings.ActivationId = "";
                // A failed save is only logged, so the form still moves to the deactivated state.
                try { pageContext.gjy.gcc.fzg._settings.Save(); } catch (Exception ex) { Lordalin.Services.AppLogger.Error("_settings.Save failed after clearing ActivationId: " + ex.Message); }
                // Recalculates license status from the installation id and the now-empty
                // activation id, then ApplyLicenseState updates the form to match.
                pageContext.gjy.gcc.fzg._licenseStatus = Lordalin.Models.AppSettings.GetLicenseStatus(pageContext.gjy.gcc.fzg._installationId, pageContext.gjy.gcc.fzg._settings.ActivationId);
                pageContext.gjy.gcc.fzg.ApplyLicenseState();
                // The audit entry is always logged as successful; the outcomes of clearing and
                // exporting are carried in its text.
                AuditService.Log("MigrateLordalin", "License", $"Activation {(cleared ? "cleared" : "clear failed")} for migration; " +
                    $"ActivationState {(stateExportOk ? "exported to backup" : "export failed or no backup path")}", true);
                // Migrate stays disabled until another backup succeeds, because OnBackupCompleted
                // is what enables it.
                btnMigMigrate.Enabled = false;
                lblMigStatus.ForeColor = Color.FromArgb(140, 80, 30);
                lblMigStatus.Text = "Deactivated — use the migration portal to reactivate on the new machine.";
                // Exceptions from the clipboard copy and the next-steps dialog are swallowed,
                // because deactivation has already finished by this point.
                try
                {
                    pageContext.gjy.gcc.fzg.TryCopyToClipboard("https://www.licensing-portal.example/migrate.html", false);
                    AppDialog.Show(pageContext.gjy.gcc.fzg, "Lordalin has been deactivated on this machine.\n\n" +
                        "The migration portal link has been copied to your clipboard:\n" +
                        "https://www.licensing-portal.example/migrate.html\n\n" +
                        "Paste it into your browser to obtain a new activation code for the new installation.\n\n" +
                        "On the new machine, use the Restore button to import your backup,\n" +
                        "then activate with the new code.",
                        "Migration — Next Steps",
                        MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, pageContext.gjy.gcc.fzg._userSettings.DarkMode);
                } catch { }
            }
            /// <summary>
            /// Hiding the page disables Migrate. Within this class only a successful backup enables
            /// it again, so leaving the page means backing up again before migrating.
            /// </summary>
            internal void OnVisibleChanged(object? sender, EventArgs e)
            {
                if (!pageContext.scApp.Visible)
                    btnMigMigrate.Enabled = false;
            }
            /// <summary>
            /// Shows the current log folder. A failure is logged instead of thrown, and the text
            /// box keeps its previous value.
            /// </summary>
            internal void RefreshLogFolder()
            {
                try
                {
                    string dir = AppLogger.EffectiveLogDir;
                    txtLogFolderVal.Text = dir;
                }
                catch (Exception ex) { AppLogger.Error($"RefreshAppLogFolder failed: {ex.Message}"); }
            }
            internal async Task CheckForUpdatesAsync()
            {
                // Resets the label to the base version text in gray before checking. A failed
                // check therefore leaves the plain version text showing.
                pageContext.lblAppVersion.Text = appVerBase; pageContext.lblAppVersion.ForeColor = Color.Gray;
                try
                {
                    var updateResult = await Lordalin.Services.UpdateService.CheckAndApplyAsync(
                        pageContext.gjy.gcc.fzg._settings.UpdateSourceUrl, null, true, false);
                    // Only UpdateAvailable appends the new version number. Any other status keeps
                    // the base text and changes only its color.
                    if (updateResult.Status == Lordalin.Services.UpdateStatus.UpdateAvailable)
                    {
                        pageContext.lblAppVersion.Text = appVerBase + "     ⬆  v" + updateResult.NewVersion + " available";
                        pageContext.lblAppVersion.ForeColor = Color.FromArgb(140, 80, 0);
                    }
                    else { pageContext.lblAppVersion.ForeColor = Color.FromArgb(30, 60, 120); }
                }
                catch { }
            }
        }
    }
}
