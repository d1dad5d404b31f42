using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;
using Lordalin.Helpers;

namespace Lordalin;

public partial class MainForm : Form
{
    private sealed partial class AppSettingsSectionScope
    {
        // -- Live Database form: one tile per engine --
        // Each engine tile: a description line, a "use as primary" checkbox, a per-tile status box
        // (blank initially) and the engine's placeholder body text.
        // Engine keys: "SQLite" (local file), "SqlServer", "MySQL", "PostgreSQL".
        internal void AddEngineTile(Panel host, string engineKey, string displayName, string desc, string placeholderBody) {
            int y = 60;
            host.Controls.Add(new Label { Text = Lang.T(desc), Location = new Point(20, y), Size = new Size(820, 24),
                Font = new Font("Segoe UI", 9f, FontStyle.Italic), ForeColor = Color.FromArgb(80, 100, 130) });
            y += 36;
            var cb = new CheckBox { Text = Lang.T("Use as primary database"), Location = new Point(20, y), AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120), Cursor = Cursors.Hand };
            host.Controls.Add(cb);
            primaryCheckboxes.Add((engineKey, cb));
            y += 32;
            var lblMigrateStatus = new TextBox {                                                 // per-engine status -- this tile's own migrate/setup result (blank initially)
                Location = new Point(20, y), Size = new Size(560, 60),
                Font = new Font("Segoe UI", 9f, FontStyle.Italic), ForeColor = Color.FromArgb(80, 80, 110), Text = "",
                ReadOnly = true, Multiline = true, BorderStyle = BorderStyle.None, BackColor = host.BackColor,
                TabStop = false, Cursor = Cursors.IBeam, ScrollBars = ScrollBars.None, WordWrap = true };   // multiline + word-wrap so long text folds onto several lines instead of overflowing one line
            host.Controls.Add(lblMigrateStatus);
            y += 70;
            cb.CheckedChanged += (_, _) => {
                // When this tile becomes primary: flush the previous engine's form fields
                // before loading this engine's fields.
                if (cb.Checked && scDbSqlSrv.Visible && scDbMySql.Visible && scDbPostgres.Visible)
                {
                    // Only a real change of engine flushes the old fields. Re-checking the engine
                    // that is already loaded skips the save, so its stored values are not
                    // overwritten by the form's current contents before the reload.
                    if (!string.IsNullOrEmpty(_liveFormPrevEngine)
                        && !string.Equals(_liveFormPrevEngine, engineKey, StringComparison.OrdinalIgnoreCase))
                    {
                        FormSaveEngineFields(_liveFormPrevEngine);
                    }
                    // Loading must follow the save. All engines share the same text boxes, so
                    // loading first would overwrite the previous engine's values before they were
                    // stored.
                    FormLoadEngineFields(engineKey);
                    // Recorded only after the load, so the next switch flushes the fields into
                    // this engine's keys.
                    _liveFormPrevEngine = engineKey;
                }
            };
            host.Controls.Add(new Label { Text = Lang.T(placeholderBody),
                Location = new Point(20, y), Size = new Size(820, 80), Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(60, 80, 110) });
        }

        // Save the live-database form's current field values for one engine under "Live_<engine>_*"
        // keys -- called when switching away from an engine tile.
        internal void FormSaveEngineFields(string engineKey) {
            if (string.IsNullOrEmpty(engineKey)) return;
            string pk = "Live_" + engineKey + "_";
            // Failures are swallowed so a tile switch never throws. Any keys written before the
            // failing call stay written.
            try {
                AuditService.SetAppKv(pk + "Server",   txtLiveServer.Text.Trim());
                AuditService.SetAppKv(pk + "Port",     txtLivePort.Text.Trim());
                AuditService.SetAppKv(pk + "Database", txtLiveDb.Text.Trim());
                AuditService.SetAppKv(pk + "User",     txtLiveUser.Text.Trim());
                // Index mapping must stay in step with the switch in FormLoadEngineFields. Any
                // index other than 1 or 2, including -1 for no selection, is stored as "Sql".
                AuditService.SetAppKv(pk + "AuthMode", cmbLiveAuthMode.SelectedIndex switch { 1 => "WinCurrentUser", 2 => "WinServiceAccount", _ => "Sql" });
                // The password is stored per engine.
                AppSettings.SaveLiveDbPasswordForEngine(engineKey, txtLivePwd.Text);
            } catch { }
        }

        // Load one engine's fields from its "Live_<engine>_*" keys; for the currently active engine
        // the single-engine AuditLiveDb* settings serve as defaults.
        internal void FormLoadEngineFields(string engineKey) {
            if (string.IsNullOrEmpty(engineKey)) return;
            string pk = "Live_" + engineKey + "_";
            try {
                // The AuditLiveDb* values seed only the engine named in AuditLiveDbType. Every
                // other engine defaults to empty fields and "Sql" auth, so one engine's server is
                // never copied into another's tile.
                string legacyServer = engineKey.Equals(gjy.gcc.fzg._settings.AuditLiveDbType, StringComparison.OrdinalIgnoreCase) ? gjy.gcc.fzg._settings.AuditLiveDbServer : "";
                // A port of 0 or below counts as unset and shows as an empty box, not "0".
                string legacyPort   = engineKey.Equals(gjy.gcc.fzg._settings.AuditLiveDbType, StringComparison.OrdinalIgnoreCase) && gjy.gcc.fzg._settings.AuditLiveDbPort > 0 ? gjy.gcc.fzg._settings.AuditLiveDbPort.ToString() : "";
                string legacyName   = engineKey.Equals(gjy.gcc.fzg._settings.AuditLiveDbType, StringComparison.OrdinalIgnoreCase) ? gjy.gcc.fzg._settings.AuditLiveDbName : "";
                string legacyUser   = engineKey.Equals(gjy.gcc.fzg._settings.AuditLiveDbType, StringComparison.OrdinalIgnoreCase) ? gjy.gcc.fzg._settings.AuditLiveDbUser : "";
                string legacyAuth   = engineKey.Equals(gjy.gcc.fzg._settings.AuditLiveDbType, StringComparison.OrdinalIgnoreCase) ? gjy.gcc.fzg._settings.AuditLiveDbAuthMode : "Sql";

                txtLiveServer.Text = AuditService.GetAppKv(pk + "Server",   legacyServer);
                txtLivePort.Text   = AuditService.GetAppKv(pk + "Port",     legacyPort);
                txtLiveDb.Text     = AuditService.GetAppKv(pk + "Database", legacyName);
                txtLiveUser.Text   = AuditService.GetAppKv(pk + "User",     legacyUser);
                string authAt = AuditService.GetAppKv(pk + "AuthMode", legacyAuth);
                // Unknown or empty stored modes fall back to index 0, the SQL-login entry,
                // mirroring the "Sql" default written on save.
                cmbLiveAuthMode.SelectedIndex = authAt switch { "WinCurrentUser" => 1, "WinServiceAccount" => 2, _ => 0 };

                // Per-engine password; the single-engine slot is the fallback for the active engine.
                string savedPwd = AppSettings.LoadLiveDbPasswordForEngine(engineKey);
                // The single-engine password slot is used only when the engine has no password of
                // its own and is the active engine.
                if (string.IsNullOrEmpty(savedPwd) && engineKey.Equals(gjy.gcc.fzg._settings.AuditLiveDbType, StringComparison.OrdinalIgnoreCase))
                    savedPwd = AppSettings.LoadLiveDbPassword();
                txtLivePwd.Text = savedPwd;
            } catch { }
        }

        // Per-engine host tile: embed the shared pnlLiveDbRef (server/database/auth fields) into the
        // given tile at fixed coordinates (20, 240) with a fixed height of 360; only the width follows the tile.
        internal void EmbedLiveDbPanelIntoHost(Panel hostTile, int engineIdx) {
            if (pnlLiveDbRef == null) return;
            string engineKey = engineIdx switch { 1 => "SqlServer", 2 => "MySQL", 3 => "PostgreSQL", _ => "SQLite" };
            // Flush the outgoing engine's fields first; skip when the same engine is already loaded.
            if (!string.IsNullOrEmpty(_liveFormPrevEngine)
                && !string.Equals(_liveFormPrevEngine, engineKey, StringComparison.OrdinalIgnoreCase))
            {
                // Same save-before-load order as the tile checkbox: the shared panel fields still
                // hold the outgoing engine's values at this point.
                FormSaveEngineFields(_liveFormPrevEngine);
            }
            FormLoadEngineFields(engineKey);
            _liveFormPrevEngine = engineKey;

            pnlLiveDbRef.Location = new Point(20, 240);
            pnlLiveDbRef.Size = new Size(PanelWidth(), 360);
            // Anchor=Top|Left only - the height stays fixed.
            pnlLiveDbRef.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            hostTile.Controls.Add(pnlLiveDbRef);
            pnlLiveDbRef.BringToFront();
            // Width-only re-flow when the tile is resized.
            hostTile.SizeChanged += (_, _) => {
                pnlLiveDbRef.Size = new Size(PanelWidth(), pnlLiveDbRef.Height);
            };
            // Guarded so that setting the same index does not raise SelectedIndexChanged again.
            if (cmbLiveDbType.SelectedIndex != engineIdx)
                cmbLiveDbType.SelectedIndex = engineIdx;
            // Keep the editable fields at the full available width.
            try {
                // Leaves 130 px for the label column and 20 px margin. An 860 px panel gives 710
                // px fields.
                int innerW = pnlLiveDbRef.Width - 130 - 20;
                cmbLiveAuthMode.Width = innerW;
                txtLiveServer.Width   = innerW;
                txtLiveDb.Width       = innerW;
                cmbLiveAuthMode.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                txtLiveServer.Anchor   = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                txtLiveDb.Anchor       = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            } catch { }

            // Keeps 20 px on each side with a floor of 300. For example, a 900 px tile gives an
            // 860 px panel, and a 250 px tile still gives 300.
            int PanelWidth() => Math.Max(300, hostTile.Width - 20 - 20);
        }

        internal void SqlServerHost_VisibleChanged(object sender, EventArgs e) {
            if (scDbSqlSrv.Visible) EmbedLiveDbPanelIntoHost(scDbSqlSrv, 1);
        }

        internal void MySqlHost_VisibleChanged(object sender, EventArgs e) {
            if (scDbMySql.Visible) EmbedLiveDbPanelIntoHost(scDbMySql, 2);
        }

        internal void PostgresHost_VisibleChanged(object sender, EventArgs e) {
            if (scDbPostgres.Visible) EmbedLiveDbPanelIntoHost(scDbPostgres, 3);
        }

        // CA DB Sync: place the grant button and its label on the row of the "dbsy_chk" control,
        // in the right half of the section.
        internal void LayoutGrantControls() {
            if (grantBtn == null || grantLbl == null) return;
            Control[] found = scDbSync.Controls.Find("dbsy_chk", true);
            // Falls back to y=80 when no "dbsy_chk" control exists anywhere under scDbSync.
            int top = found.Length > 0 ? found[0].Top : 80;
            // Starts at the centre plus 20 px, but never left of 380. For example, a 1000 px wide
            // section gives 520, and a 600 px one gives 380.
            int left = Math.Max(380, scDbSync.ClientSize.Width / 2 + 20);
            grantBtn.Location = new Point(left, top - 2);
            grantLbl.Location = new Point(left + grantBtn.Width + 12, top + 2);
            // Stretches to 16 px from the right edge, with a floor of 200 px even if that
            // overflows the section.
            grantLbl.Width = Math.Max(200, scDbSync.ClientSize.Width - grantLbl.Left - 16);
            grantBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            grantLbl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        }

        internal void GrantLayout_SizeChanged(object sender, EventArgs e) {
            LayoutGrantControls();
        }

        internal void GrantLayout_VisibleChanged(object sender, EventArgs e) {
            LayoutGrantControls();
        }

        // Moves the named controls from the Assessments page onto target under a header, shifting
        // them up to start at y=100; a ListView among them is stretched to fill the page.
        internal void MoveAssessmentControls(string[] names, Panel target, string headerText) {
            var ctrls = new List<Control>();
            foreach (string name in names) {
                Control[] found = scAssessments.Controls.Find(name, true);
                // Names not found are skipped. Only the first match is used when several controls
                // share a name.
                if (found.Length > 0) ctrls.Add(found[0]);
            }
            // With no matches, nothing is added to target, not even the header.
            if (ctrls.Count == 0) return;
            target.Controls.Add(new Label { Text = headerText, Location = new Point(20, 56), AutoSize = true,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 60, 120) });
            int top = 100;
            // Every moved control is shifted by the same amount, so their relative layout is kept.
            // For example, if the topmost is at y=340, the shift is 240 and that control lands at
            // 100.
            int shift = ctrls.Min(c => c.Top) - top;
            foreach (Control ctrl in ctrls) {
                ctrl.Location = new Point(ctrl.Location.X, ctrl.Location.Y - shift);
                // Adding to target removes the control from its Assessments parent, since a
                // control has one parent.
                target.Controls.Add(ctrl);
            }
            ListView lv = ctrls.OfType<ListView>().FirstOrDefault();
            if (lv != null) {
                lv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                target.SizeChanged += (_, _) => FitListView();
                // Also fitted on handle creation, because ClientSize may not be final before then.
                target.HandleCreated += (_, _) => FitListView();
                FitListView();
            }

            void FitListView() {
                // The 100 px floor keeps the list visible when the page is smaller than its offset
                // plus margin.
                lv.Width  = Math.Max(100, target.ClientSize.Width - lv.Left - 20);
                lv.Height = Math.Max(100, target.ClientSize.Height - lv.Top - 20);
            }
        }

        internal void SetAppNav(string sectionName) {
            // Matches by the panel's Tag string. An unknown section name does nothing.
            Panel btn = pnlAppNav.Controls.OfType<Panel>().FirstOrDefault(p => (string)p.Tag == sectionName);
            if (btn != null) SelectNavTile(btn);
        }

        // Autosave timer fired: run the regular Save path.
        internal void AutoSaveTimer_Tick(object sender, EventArgs e) => btnAppSave.PerformClick();

        // Single point of persistence for the Settings shell. Reads every editable input and
        // flushes to both settings models.
        internal void BtnAppSave_Click(object sender, EventArgs e)
        {
            // Stopped first so a pending autosave tick cannot run this save a second time.
            _autoSaveTimer.Stop();
            try
            {
                gjy.gcc.fzg._settings.VerboseLogging  = chkVerboseLogging.Checked;
                gjy.gcc.fzg._settings.DebugMode       = chkDebugMode.Checked;
                gjy.gcc.fzg._settings.AutoUpdate      = chkAutoUpdate.Checked;
                gjy.gcc.fzg._settings.UpdateSourceUrl = AppSettings.NormalizeUpdateUrl(
                    string.IsNullOrWhiteSpace(txtUpdateUrl.Text) ? "https://updates.example/pki/Lordalin/" : txtUpdateUrl.Text.Trim());
                gjy.gcc.fzg._settings.AuditDbPath     = gjy.gcc.fzg._txtAuditDbSettings.Text.Trim();
                // CA DB Sync tile state
                AuditService.SetAppKv("CaDbSyncEnabled", chkCaDbSync.Checked ? "1" : "0");
                AuditService.SetAppKv("CaDbSyncAccount", txtSyncAccount.Text.Trim());
                AuditService.SetAppKv("CaDbSyncIsGmsa",  chkSyncGmsa.Checked ? "1" : "0");
                AuditService.SetAppKv("AuditRetentionValue", ((int)numRetentionValue.Value).ToString());
                AuditService.SetAppKv("AuditRetentionUnit",  cmbRetentionUnit.SelectedIndex switch { 0 => "Days", 1 => "Months", _ => "Years" });
                AuditService.SetAppKv("AuditArchiveDays",    ((int)numArchiveDays.Value).ToString());
                AuditService.SetAppKv("CaLogWarnThreshold",  ((int)numCaLogWarn.Value).ToString());
                AuditService.SetAppKv("AuditArchiveDbType",  cmbArchiveType.SelectedIndex switch { 1 => "SqlServer", 2 => "MySQL", 3 => "PostgreSQL", _ => "SQLite" });
                AuditService.SetAppKv("AuditArchiveDbServer",         txtArcServer.Text.Trim());
                // Text that is not a number is stored as port "0".
                AuditService.SetAppKv("AuditArchiveDbPort",           int.TryParse(txtArcPort.Text.Trim(), out var ap) ? ap.ToString() : "0");
                AuditService.SetAppKv("AuditArchiveDbName",           txtArcDb.Text.Trim());
                AuditService.SetAppKv("AuditArchiveDbUser",           txtArcUser.Text.Trim());
                // This mapping writes "SQL" in upper case, unlike the live-database "Sql".
                AuditService.SetAppKv("AuditArchiveDbAuthMode",       cmbArcAuthMode.SelectedIndex switch { 1 => "WinCurrentUser", 2 => "WinServiceAccount", _ => "SQL" });
                // Kept alongside AuthMode: "1" for either Windows mode.
                AuditService.SetAppKv("AuditArchiveDbWinAuth",        cmbArcAuthMode.SelectedIndex >= 1 ? "1" : "0");
                AppSettings.SaveArchiveDbPassword(txtArcPwd.Text);
                AuditService.SetAppKv("OrgName",     txtOrgName.Text.Trim());
                AuditService.SetAppKv("OrgCountry",  txtOrgCountry.Text.Trim());
                AuditService.SetAppKv("OrgProvince", txtOrgProvince.Text.Trim());
                AuditService.SetAppKv("OrgCity",     txtOrgCity.Text.Trim());
                // A staged logo or template is stored only if the file still exists. A read
                // failure skips that blob without aborting the rest of the save. A cleared one
                // (empty) removes its blob.
                if (!string.IsNullOrEmpty(orgLogoStaged) && File.Exists(orgLogoStaged))
                {
                    try { byte[] b = File.ReadAllBytes(orgLogoStaged); AuditService.SetAppBlob("OrgLogo", b, Path.GetFileName(orgLogoStaged)); } catch { }
                }
                else if (string.IsNullOrEmpty(orgLogoStaged)) AuditService.DeleteAppBlob("OrgLogo");
                if (!string.IsNullOrEmpty(docTemplateStaged) && File.Exists(docTemplateStaged))
                {
                    try { byte[] b = File.ReadAllBytes(docTemplateStaged); AuditService.SetAppBlob("DocTemplate", b, Path.GetFileName(docTemplateStaged)); } catch { }
                }
                else if (string.IsNullOrEmpty(docTemplateStaged)) AuditService.DeleteAppBlob("DocTemplate");

                // Blank lines and surrounding spaces are dropped from the domain list.
                gjy.gcc.fzg._userSettings.AuthorizedDomains = gjy.gcc.fzg._txtDomains.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
                gjy.gcc.fzg._userSettings.PendingOuPattern          = gjy.gcc.fzg._txtOuPattern.Text.Trim();
                gjy.gcc.fzg._userSettings.RitmSubjectField   = gjy.gcc.fzg._cmbRitmSubjectField.SelectedIndex switch { 1 => "O", 2 => "L", 3 => "ST", 4 => "C", 5 => "E", 6 => "DC", _ => "OU" };
                gjy.gcc.fzg._userSettings.SmtpMode           = gjy.gcc.fzg._cmbSmtpMode.SelectedIndex switch { 1 => "Relay", 2 => "Authenticated", 3 => "AppPassword", _ => "None" };
                gjy.gcc.fzg._userSettings.SmtpFrom           = gjy.gcc.fzg._txtSmtpFrom.Text.Trim();
                gjy.gcc.fzg._userSettings.SmtpUser           = gjy.gcc.fzg._txtSmtpUser.Text.Trim();
                gjy.gcc.fzg._userSettings.SmtpPassword       = gjy.gcc.fzg._txtSmtpPassword.Text;
                gjy.gcc.fzg._userSettings.PkiTeamEmail       = gjy.gcc.fzg._txtPkiTeamEmail.Text.Trim();
                gjy.gcc.fzg._userSettings.CcCertActions      = gjy.gcc.fzg._txtCcCertActions.Text.Trim();
                if (gjy.gcc.fzg._userSettings.SmtpMode == "AppPassword") {
                    // App Password = single fixed Microsoft 365 target (M365 host, port 587, STARTTLS forced).
                    gjy.gcc.fzg._userSettings.SmtpServer = "smtp.office365.com";
                    // In App Password mode the server, port and TLS boxes are ignored and these
                    // fixed values are saved instead.
                    gjy.gcc.fzg._userSettings.SmtpPort   = 587;
                    gjy.gcc.fzg._userSettings.SmtpUseTls = true;
                } else {
                    gjy.gcc.fzg._userSettings.SmtpServer  = gjy.gcc.fzg._txtSmtpServer.Text.Trim();
                    // An unparsable port becomes 25.
                    gjy.gcc.fzg._userSettings.SmtpPort    = int.TryParse(gjy.gcc.fzg._txtSmtpPort.Text.Trim(), out var p) ? p : 25;
                    // TLS is kept only in Authenticated mode. Relay and None always save it off,
                    // whatever the checkbox shows.
                    gjy.gcc.fzg._userSettings.SmtpUseTls  = gjy.gcc.fzg._userSettings.SmtpMode == "Authenticated" && gjy.gcc.fzg._chkSmtpTls.Checked;
                }

                // Both models are saved only if every step above succeeded. Any exception skips
                // both saves and the logger reconfigure, silently.
                gjy.gcc.fzg._settings.Save();
                gjy.gcc.fzg._userSettings.Save();
                // Re-apply the logger settings so they take effect without a restart.
                AppLogger.Configure(AuditService.GetAppKv("LogPath", ""), gjy.gcc.fzg._settings.VerboseLogging);
            }
            catch { }
        }

        // Restarts the autosave timer; its tick runs the Save path.
        internal void PerformAutoSave()
        {
            // Stop then Start restarts the interval, so rapid edits collapse into one save after
            // the last edit.
            _autoSaveTimer.Stop();
            _autoSaveTimer.Start();
        }

        // Generic autosave hooks - every editable Settings-shell control funnels through these.
        internal void WireAutoSaveTextLeave(TextBox tb)                     { tb.Leave += (_, _) => PerformAutoSave(); }
        internal void WireAutoSaveCheck(CheckBox cb)                       { cb.CheckedChanged += (_, _) => PerformAutoSave(); }
        internal void WireAutoSaveCombo(ComboBox cb)                       { cb.SelectedIndexChanged += (_, _) => PerformAutoSave(); }
        internal void WireAutoSaveNumeric(NumericUpDown n)                  { n.ValueChanged += (_, _) => PerformAutoSave(); }
    }
}
