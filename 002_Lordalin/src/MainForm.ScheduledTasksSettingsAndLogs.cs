/*
 * Builds two MainForm panels: an editor for the Task Scheduler task names and an audit log viewer.
 * The task-name editor fills each text box from AuditService's app key-value store. Save passes
 * every trimmed box back through its setter, then calls _settings.Save. The log viewer's filter
 * bar, menu and export buttons all feed RefreshLogs or CSV export. RefreshLogs fetches up to
 * LogsQueryLimit rows for the date range, then filters them on the client through LogActionGroup
 * and the search text. Its closures share the grid, the status label and a local _hasQueried flag,
 * and _logsRefresh exposes the search routine to the rest of the form.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ── Scheduled Tasks settings ──────────────────────────────────────
        private Panel BuildScheduledTasksSettingsPanel()
        {
            // AutoScroll lets the seven task rows plus the Save button scroll when the panel is
            // shorter than their stacked height.
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true };

            // Each entry pairs a getter and setter on one AuditService app key with the
            // description and trigger caption shown beside it. Array order is display order, and a
            // key never set reads back as an empty string, so its box starts blank.
            var tasks = new (Func<string> get, Action<string> set,
                             string label, string trigger)[]
            {
                (() => AuditService.GetAppKv("TaskNameLordalinBackup", ""),
                 v => AuditService.SetAppKv("TaskNameLordalinBackup", v),
                 "Backs up Lordalin configuration (registry), audit database, and diagnostic logs on this machine. Runs via a PowerShell script configured in Operations → Scheduled Tasks.",
                 "Scheduled  (local machine)"),
                (() => AuditService.GetAppKv("TaskNameCleanCa", ""),
                 v => AuditService.SetAppKv("TaskNameCleanCa", v),
                 "Removes expired certificate records, failed requests, and pending requests older than the configured threshold from the CA database.",
                 "Scheduled"),
                (() => AuditService.GetAppKv("TaskNameCertExpiryAlert", ""),
                 v => AuditService.SetAppKv("TaskNameCertExpiryAlert", v),
                 "Sends certificate expiry digest emails to the PKI admins group and CC list. Alerts are issued at 30, 15, and 7 days before expiry for configured templates.",
                 "Query Based"),
                (() => AuditService.GetAppKv("TaskNameFailedRequestAlert", ""),
                 v => AuditService.SetAppKv("TaskNameFailedRequestAlert", v),
                 "Sends an email to the PKI admins group and CC list when a new failed certificate request is detected.",
                 "Event Triggered"),
                (() => AuditService.GetAppKv("TaskNamePendingAlert", ""),
                 v => AuditService.SetAppKv("TaskNamePendingAlert", v),
                 "Sends an email to the PKI admins group and CC list when a new pending certificate request is awaiting approval.",
                 "Event Triggered"),
                (() => AuditService.GetAppKv("TaskNameDefragCa", ""),
                 v => AuditService.SetAppKv("TaskNameDefragCa", v),
                 "Defragments the ADCS certificate database using ESENTUTL. The CertSvc service will be stopped temporarily during the operation.",
                 "Scheduled"),
                (() => AuditService.GetAppKv("TaskNameBackupCa", ""),
                 v => AuditService.SetAppKv("TaskNameBackupCa", v),
                 "Backs up all CA artifacts required for disaster recovery, including the database, registry, CertEnroll folder, and configuration files. The private key must be backed up separately per documented procedures.",
                 "Scheduled"),
            };

            // y is the running vertical cursor: each control is placed at the current y, which is
            // then advanced by that control's height plus a gap.
            int y = 20;

            var hdr = new Label
            {
                Text     = "── Scheduled Tasks ──",
                AutoSize = true, Location = new Point(20, y),
                Font     = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(40, 40, 100),
            };
            // With y starting at 20, the header takes 20–54 and the hint 54–82, so the first task
            // row starts at y = 82.
            y += 34;
            pnl.Controls.Add(hdr);

            var hint = new Label
            {
                Text     = "Customise the Task Scheduler task names registered on this server.",
                AutoSize = true, Location = new Point(20, y),
                Font     = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = Color.Gray,
            };
            y += 28;
            pnl.Controls.Add(hint);

            // The Save button's location here is a placeholder; it is moved below the last row
            // once the loop has fixed the final y.
            var btnSave = new Button
            {
                Text = "Save", Location = new Point(20, 0), Width = 80, Height = 28,
                FlatStyle = FlatStyle.Flat, BackColor = ClrBtnBlue,
                ForeColor = Color.White, Font = new Font("Segoe UI", 8.5f)
            };
            btnSave.FlatAppearance.BorderSize = 0;

            // Hidden until a save succeeds, then shown for two seconds by a one-shot timer in the
            // Click handler.
            var lblSaved = new Label
            {
                Text = "Saved.", AutoSize = true, Location = new Point(0, 0),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = Color.FromArgb(0, 140, 0), Visible = false
            };

            // Each text box is stored with its setter, so the Save handler can write every row
            // back without knowing the key names.
            var titleBoxes = new System.Collections.Generic.List<(TextBox box, Action<string> set)>();
            // Separators are kept in a list so the SizeChanged handler can resize them all later.
            var taskRowSeps = new System.Collections.Generic.List<Panel>();

            foreach (var (get, set, label, trigger) in tasks)
            {
                // labelY pins the top of this row so the later y updates do not shift the controls
                // that belong to it.
                int labelY = y;

                var lblTitle = new Label
                {
                    Text = "Task Name", AutoSize = true,
                    Location = new Point(20, labelY + 3),
                    Font = new Font("Segoe UI", 8.5f),
                    ForeColor = Color.FromArgb(60, 60, 60)
                };
                // The box is filled once from the getter when the panel is built; later changes to
                // the stored value are not reflected until the panel is rebuilt.
                var txtTitle = new TextBox
                {
                    Text = get(), Location = new Point(120, labelY), Width = 360,
                    Font = new Font("Segoe UI", 9f),
                    BorderStyle = BorderStyle.FixedSingle
                };
                titleBoxes.Add((txtTitle, set));

                // The width comes from the panel's client width at build time, with a floor of
                // 300. For example, a 1000 px client width gives 1000 − 520 − 20 = 460. The right
                // anchor then stretches the label as the panel resizes.
                var lblDesc = new Label
                {
                    Text      = label,
                    Location  = new Point(520, labelY),
                    Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                    AutoSize  = false,
                    Size      = new Size(Math.Max(300, pnl.ClientSize.Width - 520 - 20), 40),
                    Font      = new Font("Segoe UI", 8f),
                    ForeColor = Color.FromArgb(80, 80, 80)
                };

                var lblTrigger = new Label
                {
                    Text      = "Trigger:  " + trigger,
                    AutoSize  = true,
                    Location  = new Point(520, labelY + 44),
                    Font      = new Font("Segoe UI", 8f, FontStyle.Italic),
                    ForeColor = Color.FromArgb(100, 100, 160),
                };

                // Each row takes 90 px down to its separator, plus a 14 px gap, so rows are 104 px
                // apart. The first row, at 82, puts its separator at 172 and the next row at 186.
                y = labelY + 90;

                // The separator spans the panel but never narrows below 660 px, the span the
                // task-name box and description column need.
                var hrow = new Panel { Location = new Point(0, y), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Width = Math.Max(660, pnl.ClientSize.Width), Height = 1, BackColor = Color.FromArgb(210, 215, 230) };
                taskRowSeps.Add(hrow);
                y += 14;

                pnl.Controls.AddRange([lblTitle, txtTitle, lblDesc, lblTrigger, hrow]);
            }

            // Reapplies the 660 px floor on every resize, because the right anchor alone would let
            // separators shrink with a narrow panel.
            pnl.SizeChanged += (_, _) => { foreach (var hr in taskRowSeps) hr.Width = Math.Max(660, pnl.ClientSize.Width); };

            // After the loop y sits 14 px below the last separator; 8 more px separate the Save
            // button from it.
            y += 8;
            btnSave.Location = new Point(20, y);
            // x = 110 places the label just right of the 80 px button at x = 20, and +6 centres
            // its text against the 28 px button height.
            lblSaved.Location = new Point(110, y + 6);
            pnl.Controls.AddRange([btnSave, lblSaved]);

            btnSave.Click += (_, _) =>
            {
                // Setters run first with trimmed text, so a box cleared to spaces stores an empty
                // string. _settings.Save follows.
                foreach (var (txt, set) in titleBoxes)
                    set(txt.Text.Trim());

                try
                {
                    _settings.Save();
                    lblSaved.Visible = true;
                    // Each successful save starts its own two-second timer, which hides the label
                    // and disposes itself in its Tick handler. Repeated saves create several
                    // timers, and the first one to fire hides the label.
                    var t = new System.Windows.Forms.Timer { Interval = 2000 };
                    t.Tick += (_, _) => { lblSaved.Visible = false; t.Dispose(); };
                    t.Start();
                    // The audit entry records only how many boxes were written, not the names
                    // themselves.
                    AuditService.Log("RenameScheduledTasks", "Settings", $"Titles={titleBoxes.Count} saved");
                }
                catch (Exception ex)
                {
                    // On failure the "Saved." label stays hidden, and the error is both shown to
                    // the user and logged with success set to false.
                    MessageBox.Show(this, "Could not save task names:\n\n" + ex.Message,
                        "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    AuditService.Log("RenameScheduledTasks", "Settings", "Failed=" + ex.Message,
                    success: false);
                }
            };

            return pnl;
        }

        // Trial licence states (the evaluation trial and a trial activation key).
        private bool IsTrialLicense =>
            _licenseStatus is AppSettings.LicenseStatus.Trial or AppSettings.LicenseStatus.TrialActivated;

        // Most rows one query shows in the log grid; Export All reads every row.
        private const int LogsQueryLimit = 5000;

        // Loads the audit log rows for the date range, keeps those of the chosen action group that
        // contain the search text, and fills the grid, the count label and the status bar.
        private void RefreshLogs(DataGridView grid, Label statusBar, ComboBox cmbFilter, TextBox txtSearch,
                                 DateTimePicker dtpFrom, DateTimePicker dtpTo, Label lblLogCount)
        {
            // A checked picker's local time is converted to UTC text. For example, 14:30 local at
            // UTC+2 becomes "… 12:30:00". An unchecked picker passes null, which leaves that end
            // of the range open.
            string? fromStr = dtpFrom.Checked ? dtpFrom.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") : null;
            string? toStr   = dtpTo.Checked   ? dtpTo.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss")   : null;
            // Only the first LogsQueryLimit rows for the date range are fetched, at offset 0. The
            // group and search filters below see only those rows.
            var result = AuditService.GetLogs(LogsQueryLimit, 0, fromStr, toStr);
            // The grid is cleared before the validation check, so a failed query leaves the grid
            // empty rather than showing stale rows.
            grid.Rows.Clear();
            if (!result.ValidationPassed)
            {
                statusBar.Text = Lang.T("Query failed: {0}", result.ErrorMessage);
                lblLogCount.Text = "";
                return;
            }
            // Index 0 is "All Actions" and skips the group test. Indexes 1–8 are compared with
            // LogActionGroup's return values, so the two must stay aligned.
            int group = cmbFilter.SelectedIndex;
            string search = txtSearch.Text.Trim();
            int shown = 0;
            grid.SuspendLayout();
            foreach (DataRow dr in result.Events.Rows)
            {
                // Reads a column as text. A null value becomes "", and so does a DBNull cell,
                // since its ToString returns an empty string.
                string Col(string name) => dr[name]?.ToString() ?? "";
                var action = Col("Action");
                if (group > 0 && LogActionGroup(action) != group) continue;
                // The search is a case-insensitive substring match over Actor, Machine, Action,
                // Target and Details; Timestamp and Success are not searched.
                if (search.Length > 0 && !new[] { Col("Actor"), Col("Machine"), action, Col("Target"), Col("Details") }
                        .Any(v => v.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                // Success may arrive as a real bool or as text. Only "1", "True" or "true" count
                // as success, so null, empty or any other value is shown as Failed.
                bool ok = dr["Success"] is bool b ? b : Col("Success") is "1" or "True" or "true";
                // Values must follow the grid's column order as built in BuildLogsContentPanel:
                // Timestamp, Actor, Machine, Action, Target, Details, Success.
                int idx = grid.Rows.Add(Col("Timestamp"), Col("Actor"), Col("Machine"), action, Col("Target"), Col("Details"),
                                        ok ? "OK" : "Failed");
                // Failed rows keep their place in the grid but get dark red text, so they stand
                // out without a separate filter.
                if (!ok) grid.Rows[idx].DefaultCellStyle.ForeColor = Color.FromArgb(170, 30, 30);
                shown++;
            }
            grid.ResumeLayout();
            lblLogCount.Text = Lang.T("{0} event(s)", shown);
            // The second count is the number of rows fetched, not the total in the database. Once
            // 5000 rows come back, "of 5000" may understate the range.
            statusBar.Text = shown == 0
                ? Lang.T("No events match the filter.")
                : Lang.T("Showing {0} of {1} event(s) in the range.", shown, result.Events.Rows.Count);
        }

        // Index in the Action filter list (1-8) of the group an audit action belongs to: by its
        // catalogue category where it has one, else by words in the action name.
        private static int LogActionGroup(string action)
        {
            // Has is true when any of the words occurs anywhere in the action name, ignoring case.
            bool Has(params string[] words) => words.Any(w => action.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
            // These word checks run before the catalogue lookup, so an action containing "Purge"
            // or "Template" lands in 7 or 2 whatever category the catalogue gives it.
            if (Has("Archive", "Retention", "Purge")) return 7;
            if (Has("Template")) return 2;
            // No catalogue id, or no entry matching that id, leaves cat null, so the switch falls
            // through to the word fallbacks.
            var id = LordalinEventIds.GetIdFor(action);
            var cat = id is null ? null : LordalinEventIds.All.FirstOrDefault(e => e.Id == id.Value)?.Category;
            // Settings, tasks and PKI assets share group 4, and collector and forest share group
            // 8, matching the combined labels in the Action list.
            switch (cat)
            {
                case LordalinEventIds.CatCertOps:    return 1;
                case LordalinEventIds.CatRisk:       return 3;
                case LordalinEventIds.CatPkiAssets:
                case LordalinEventIds.CatSettings:
                case LordalinEventIds.CatTasks:      return 4;
                case LordalinEventIds.CatAuth:       return 5;
                case LordalinEventIds.CatLifecycle:  return 6;
                case LordalinEventIds.CatCollector:
                case LordalinEventIds.CatForest:     return 8;
            }
            // In the fallbacks, the first match wins. An uncatalogued name containing both "Scan"
            // and "Cert" lands in 8, because the Scan check comes before the Cert check.
            if (Has("Risk")) return 3;
            if (Has("PIN", "TOTP", "OTP", "Survey")) return 5;
            if (Has("Scan", "Collect", "Sync")) return 8;
            if (Has("Cert", "Revoke", "Request", "Crl")) return 1;
            if (Has("Server", "Group", "Config", "Setting", "Task", "Backup", "Maintenance")) return 4;
            // Any name that matches nothing falls into group 6, "App Events".
            return 6;
        }

        /// <summary>
        /// Builds the Logs tab: a filter bar, a grid above a collapsible detail pane, and a status
        /// bar. Every filter change, Enter in the search box and the Query button rerun
        /// RefreshLogs, and the grid is filled once before the tab is returned.
        /// </summary>
        private Panel BuildLogsContentPanel()
        {
            var tab  = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(245, 247, 252), Padding = new Padding(0) };
            var topBar = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Color.FromArgb(230, 236, 248) };

            // Action type filter — wider to accommodate categories
            var lblAf = new Label { Text = "Action:", AutoSize = true, Location = new Point(8, 13), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            var cmbFilter = new ComboBox
            {
                Location = new Point(72, 10), Size = new Size(190, 26),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9f)
            };
            // Item order defines the indexes RefreshLogs compares with LogActionGroup: 1
            // certificate, 2 template, 3 risk, 4 server/config, 5 security, 6 app, 7 archive, 8
            // scan. Reordering these items breaks the filter.
            cmbFilter.Items.AddRange(new object[] { Lang.T("All Actions"), Lang.T("Certificate Actions"), Lang.T("Template Actions"),
                          Lang.T("Risk Acceptance"), Lang.T("Server / Group Config / Maintenance"), Lang.T("Security (PIN / OTP / Survey)"), Lang.T("App Events"), Lang.T("Archive"), Lang.T("Scan Events") });
            // This is set before the SelectedIndexChanged handler is attached further down, so it
            // does not trigger an early query.
            cmbFilter.SelectedIndex = 0;

            // Search box
            var lblSearch = new Label { Text = "Search:", AutoSize = true, Location = new Point(274, 13), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            var txtSearch = new TextBox
            {
                Location = new Point(338, 10), Size = new Size(260, 26),
                Font = new Font("Segoe UI", 9f),
                Anchor = AnchorStyles.Left | AnchorStyles.Top,
                PlaceholderText = "actor, machine, target, details…"
            };

            // The position is computed from topBar's width at construction, and the right anchor
            // then keeps that same distance from the right edge as the bar resizes.
            var btnRefresh = new Button
            {
                Text = "  ↻  Query", Size = new Size(120, 28),
                Location = new Point(topBar.Width - 128, 8),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 90, 170), ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f), Cursor = Cursors.Hand
            };
            btnRefresh.FlatAppearance.BorderSize = 0;
            // The button joins _trialRefreshButtons, and UpdateTrialRefreshButtons runs at once so
            // the new button gets whatever state that method applies to the list.
            _trialRefreshButtons.Add(btnRefresh);
            UpdateTrialRefreshButtons();

            var btnExport = new Button
            {
                Text = "  ⬇  Export CSV", Size = new Size(130, 28),
                Location = new Point(topBar.Width - 266, 8),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(60, 130, 90), ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f), Cursor = Cursors.Hand
            };
            btnExport.FlatAppearance.BorderSize = 0;
            // The Export CSV button joins _exportGuards alongside the other export controls held
            // by the form.
            _exportGuards.Add(btnExport);

            var lblLogCount = new Label
            {
                Text = "", AutoSize = false,
                Size = new Size(200, 22), Location = new Point(topBar.Width - 208, 53),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = Color.FromArgb(80, 80, 110)
            };

            var lblDateFrom = new Label { Text = "From:", AutoSize = true, Location = new Point(8, 53), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            // The From filter is on by default, three hours back from build time, so the first
            // query shows recent activity only.
            var dtpFrom     = new DateTimePicker
            {
                Location = new Point(62, 50), Size = new Size(160, 26),
                Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm",
                Value = DateTime.Now.AddHours(-3),   // default: past 3 hours
                Font = new Font("Segoe UI", 9f),
                ShowCheckBox = true, Checked = true  // checked = date filter active
            };

            var lblDateTo = new Label { Text = "To:", AutoSize = true, Location = new Point(234, 53), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            // The To value sits one minute ahead of build time, ready for the user who ticks the
            // box.
            var dtpTo     = new DateTimePicker
            {
                Location = new Point(264, 50), Size = new Size(160, 26),
                Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm",
                Value = DateTime.Now.AddMinutes(1),
                Font = new Font("Segoe UI", 9f),
                ShowCheckBox = true, Checked = false  // unchecked = no upper bound, so a later Query shows events up to now
            };

            // Every control in the bar has an absolute location, so the order they are added in
            // does not affect the layout.
            topBar.Controls.AddRange([cmbFilter, txtSearch, dtpFrom, dtpTo,
                                       btnRefresh, btnExport, lblLogCount, lblAf, lblSearch, lblDateFrom, lblDateTo]);

            // DataGridView — fixed columns + stretch Details
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false, RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                ScrollBars = ScrollBars.Both,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                GridColor = Color.FromArgb(220, 228, 244),
                RowTemplate = { Height = 22 },
                Font = new Font("Segoe UI", 8.5f),
                ColumnHeadersDefaultCellStyle = { Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) },
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 28
            };
            // Header colours are set after construction because EnableHeadersVisualStyles = false
            // is what lets these custom header styles show.
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(44, 90, 160);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(44, 100, 170);
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.White;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(200, 215, 245);
            grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(20, 30, 60);

            // Timestamp = 155, Actor = 180, Machine = 120, Action = 160, Target = 200, Details = fill, Success = 62
            grid.Columns.Add(MakeCol("Timestamp", "Timestamp (UTC)", 155, false));
            // Column names are used for cell lookups elsewhere in this method, and column order
            // must match the value order passed to Rows.Add in RefreshLogs.
            grid.Columns.Add(MakeCol("Actor",     "Actor",           180, false));
            grid.Columns.Add(MakeCol("Machine",   "Machine",         120, false));
            grid.Columns.Add(MakeCol("Action",    "Action",          160, false));
            grid.Columns.Add(MakeCol("Target",    "Target",          200, false));
            grid.Columns.Add(MakeCol("Details",   "Details",           0, true));
            grid.Columns.Add(MakeCol("Success",   "Result",           62, false));
            // Dark mode is applied once when the panel is built, so toggling it later does not
            // restyle this grid.
            if (_userSettings.DarkMode)
                ApplyDgvDarkMode(grid);

            var statusBar = new Label
            {
                Dock = DockStyle.Bottom, Height = 24,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = Color.FromArgb(80, 80, 110),
                BackColor = Color.FromArgb(220, 228, 245)
            };

            // ── Right-click context menu on row -> copy ────
            bool _hasQueried = false;
            // _hasQueried is a local captured by the closures below. It is true only after a
            // user-driven refresh and gates the auto-refresh when the tab is shown again.
            var ctxGrid = new ContextMenuStrip { Font = new Font("Segoe UI", 9f) };
            var mnuCopy  = new ToolStripMenuItem("  Copy Row");
            ctxGrid.Items.Add(mnuCopy);
            var mnuExportVisible = new ToolStripMenuItem("  Export visible rows to CSV…");
            ctxGrid.Items.Add(mnuExportVisible);
            // Menu rules: no selection cancels the menu. Export of visible rows is disabled during
            // a trial, while a licensed install is archiving, or when the selected row's Details
            // is empty or begins "No events".
            ctxGrid.Opening += (s, e) => {
                if (grid.SelectedRows.Count == 0) { e.Cancel = true; return; }
                bool trialOrExclusiveBlock = IsTrialLicense
                    || (_licenseStatus == AppSettings.LicenseStatus.Licensed && AuditService.IsArchiving);
                // Only the first selected row is inspected, which is sufficient because
                // MultiSelect is false.
                string first = grid.SelectedRows[0].Cells["Details"].Value?.ToString() ?? "";
                bool noResults = string.IsNullOrEmpty(first) || first.StartsWith("No events");
                mnuExportVisible.Enabled = !trialOrExclusiveBlock && !noResults;
            };
            // During a trial, Copy returns without any message.
            mnuCopy.Click  += (s, e) => {
                if (IsTrialLicense) return;
                if (grid.SelectedRows.Count == 0) return;
                // Enterprise: block copy when archive is actively running
                if (_licenseStatus == AppSettings.LicenseStatus.Licensed && AuditService.IsArchiving)
                {
                    MessageBox.Show("Log operations are paused while an archive is in progress.\n\n" +
                        "Please wait for archiving to complete before copying log entries.",
                        "Operation Paused", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Copy selected row
                var row  = grid.SelectedRows[0];
                // Every cell of the row is copied one per line in column order, ending with the
                // OK/Failed result.
                var text = string.Join(Environment.NewLine, row.Cells.OfType<DataGridViewCell>().Select(c => c.Value?.ToString() ?? ""));
                TryCopyToClipboard(text);
            };
            mnuExportVisible.Click += (s, e) => {
                if (IsTrialLicense) return;
                // Exports only the rows currently shown in the grid (respects filters + date range)
                if (grid.Rows.Count == 0) return;
                // The export dialog must be confirmed with OK before the save dialog appears;
                // cancelling either dialog exports nothing.
                using var dlg = new GUI.LogExportDialog();
                dlg.StartPosition = FormStartPosition.CenterParent;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                using var sfd = new SaveFileDialog
                {
                    Filter     = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                    FileName   = $"Lordalin_Logs_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                    DefaultExt = "csv",
                    Title      = "Export visible rows to CSV"
                };
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                // Only visible columns are exported, in collection order, with their header text
                // as the CSV header row.
                var cols = grid.Columns.OfType<DataGridViewColumn>().Where(c => c.Visible).ToList();
                var sb   = new StringBuilder();
                sb.AppendLine(string.Join(",", cols.Select(c => CsvEscape(c.HeaderText))));
                foreach (DataGridViewRow r in grid.Rows)
                    sb.AppendLine(string.Join(",", cols.Select(c => CsvEscape(r.Cells[c.Index].Value?.ToString() ?? ""))));
                try
                {
                    // Encoding.UTF8 writes a byte-order mark at the start of the file.
                    File.WriteAllText(sfd.FileName, sb.ToString(), Encoding.UTF8);
                    statusBar.Text = $"Exported {grid.Rows.Count} row(s) to {Path.GetFileName(sfd.FileName)}";
                    AuditService.Log("ExportLogsVisible", Path.GetFileName(sfd.FileName), $"{grid.Rows.Count} rows");
                    var mr = MessageBox.Show(this,
                        $"Exported {grid.Rows.Count} row(s) to:\n{sfd.FileName}\n\nOpen now?",
                        "Export Complete", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    // UseShellExecute opens the CSV in whatever application the shell associates
                    // with the file type.
                    if (mr == DialogResult.Yes) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = sfd.FileName, UseShellExecute = true });
                }
                catch (System.Exception ex) { statusBar.Text = "Export failed: " + ex.Message; }
            };
            // Export All skips the grid entirely. It reads the date pickers again but applies
            // neither the Action filter nor the search text.
            btnExport.Click += (s, e) => {
                if (IsTrialLicense) return;
                // Export All — fetches full DB result set regardless of search/filter, ignores current grid
                using var dlg = new GUI.LogExportDialog();
                dlg.StartPosition = FormStartPosition.CenterParent;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The date-range conversion mirrors RefreshLogs, so Export All covers the same
                // time window as the last query would.
                string? fromStr = dtpFrom.Checked ? dtpFrom.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") : null;
                string? toStr   = dtpTo.Checked   ? dtpTo.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss")   : null;
                // Fetch all rows from DB — no client-side filter, strip LIMIT for export
                var rows = AuditService.GetLogs(0, 0, fromStr, toStr);
                if (!rows.ValidationPassed) { statusBar.Text = "Cannot fetch all results: " + rows.ErrorMessage; return; }
                // An empty result stops before the save dialog appears, so no empty file is
                // created.
                if (rows.Events.Rows.Count == 0) { statusBar.Text = Lang.T("No rows to export."); return; }
                using var sfd = new SaveFileDialog
                {
                    Filter     = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                    FileName   = $"Lordalin_Logs_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                    DefaultExt = "csv",
                    Title      = "Export " + Lang.T("All Actions") + " logs to CSV",
                };
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                var sb = new StringBuilder();
                // This header puts Result before Details, unlike the grid order; the row lines
                // below follow the same order as this header.
                sb.AppendLine("Timestamp (UTC),Actor,Machine,Action,Target,Result,Details");
                foreach (DataRow dr in rows.Events.Rows)
                    sb.AppendLine(CsvEscape(dr["Timestamp"]?.ToString() ?? "") + "," +
                        CsvEscape(dr["Actor"]?.ToString() ?? "") + "," + CsvEscape(dr["Machine"]?.ToString() ?? "") + "," +
                        CsvEscape(dr["Action"]?.ToString() ?? "") + "," + CsvEscape(dr["Target"]?.ToString() ?? "") + "," +
                        CsvEscape(dr["Success"]?.ToString() ?? "") + "," + CsvEscape(dr["Details"]?.ToString() ?? ""));
                try
                {
                    File.WriteAllText(sfd.FileName, sb.ToString(), Encoding.UTF8);
                    statusBar.Text = $"Exported {rows.Events.Rows.Count} row(s) to {Path.GetFileName(sfd.FileName)}";
                    AuditService.Log("ExportLogsAll", Path.GetFileName(sfd.FileName), $"{rows.Events.Rows.Count} rows");
                    var mr = MessageBox.Show(this,
                        $"Exported {rows.Events.Rows.Count} row(s) to:\n{sfd.FileName}\n\nOpen now?",
                        "Export Complete", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    if (mr == DialogResult.Yes) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = sfd.FileName, UseShellExecute = true });
                }
                catch (System.Exception ex) { statusBar.Text = "Export failed: " + ex.Message; }
            };
            grid.ContextMenuStrip = ctxGrid;
            // Each trigger marks _hasQueried before refreshing. Date picker handlers fire on every
            // value edit, so adjusting a date runs a new query each time.
            btnRefresh.Click += (s, e) => { _hasQueried = true; RefreshLogs(grid, statusBar, cmbFilter, txtSearch, dtpFrom, dtpTo, lblLogCount); };
            cmbFilter.SelectedIndexChanged += (s, e) => { _hasQueried = true; RefreshLogs(grid, statusBar, cmbFilter, txtSearch, dtpFrom, dtpTo, lblLogCount); };
            dtpFrom.ValueChanged           += (s, e) => { _hasQueried = true; RefreshLogs(grid, statusBar, cmbFilter, txtSearch, dtpFrom, dtpTo, lblLogCount); };
            dtpTo.ValueChanged             += (s, e) => { _hasQueried = true; RefreshLogs(grid, statusBar, cmbFilter, txtSearch, dtpFrom, dtpTo, lblLogCount); };
            void _doSearch() { _hasQueried = true; RefreshLogs(grid, statusBar, cmbFilter, txtSearch, dtpFrom, dtpTo, lblLogCount); }
            txtSearch.KeyDown              += (s, e) => { if (e.KeyCode == Keys.Enter) _doSearch(); };
            // _logsRefresh lets other parts of the form rerun the current query with the filters
            // as they stand.
            _logsRefresh = _doSearch;
            // The initial fill does not set _hasQueried, so showing the tab again does not
            // re-query until the user has run a query.
            RefreshLogs(grid, statusBar, cmbFilter, txtSearch, dtpFrom, dtpTo, lblLogCount);

            // Auto-refresh when tab becomes visible — only if a query has been run at least once
            tab.VisibleChanged += (s, e) => {
                // The tab refreshes on becoming visible only when audit logging is on in _settings
                // and the user has queried at least once.
                if (tab.Visible && _settings.AuditLogging && _hasQueried) RefreshLogs(grid, statusBar, cmbFilter, txtSearch, dtpFrom, dtpTo, lblLogCount);
            };

            // Detail panel — resizable split layout
            bool   dark    = _userSettings.DarkMode;
            // The detail-pane palette is chosen once from the dark-mode setting at build time.
            Color  detBg   = dark ? Color.FromArgb(34, 40, 56) : Color.White;
            Color  detHdr  = dark ? Color.FromArgb(44, 52, 72) : Color.FromArgb(236, 241, 250);
            Color  detFore = dark ? Color.FromArgb(225, 230, 240) : Color.FromArgb(30, 40, 70);
            Color  detLblF = dark ? Color.FromArgb(170, 185, 215) : Color.FromArgb(70, 90, 130);
            Color  splitBg = dark ? Color.FromArgb( 60,  70,  90) : Color.FromArgb(210, 220, 240);

            var detailPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = detBg,
                Padding = new Padding(0)
            };

            var detHeader = new Label
            {
                Text = "  Log Item Detail", Dock = DockStyle.Top, Height = 26,
                BackColor = detHdr, ForeColor = detFore,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Six fixed 24 px rows hold the single-line fields, and the seventh row takes the
            // remaining height for the multiline Details box.
            var detailContent = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7,
                BackColor = detBg,
                Padding = new Padding(10, 8, 10, 8),
                AutoScroll = true
            };
            detailContent.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            detailContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < 6; i++) detailContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            detailContent.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Read-only value cells and bold captions of the detail table, in the pane's colours.
            TextBox MakeDetailValue(bool multiline) => new TextBox
            {
                ReadOnly = true, BorderStyle = BorderStyle.None, Dock = DockStyle.Fill,
                BackColor = detBg, ForeColor = detFore, Font = new Font("Segoe UI", 9f),
                Multiline = multiline, WordWrap = multiline,
                ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
                Margin = new Padding(0, 4, 0, 0)
            };
            Label MakeDetailKey(string text) => new Label
            {
                Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = detLblF, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Margin = new Padding(0, 0, 8, 0)
            };

            // Only Details is multiline, with word wrap and a vertical scrollbar; the other six
            // fields are single-line.
            var detTimestamp = MakeDetailValue(false);
            var detActor     = MakeDetailValue(false);
            var detMachine   = MakeDetailValue(false);
            var detAction    = MakeDetailValue(false);
            var detTarget    = MakeDetailValue(false);
            var detResult    = MakeDetailValue(false);
            var detDetails   = MakeDetailValue(true);

            detailContent.Controls.Add(MakeDetailKey("Timestamp (UTC):"), 0, 0); detailContent.Controls.Add(detTimestamp, 1, 0);
            detailContent.Controls.Add(MakeDetailKey("Actor:"),           0, 1); detailContent.Controls.Add(detActor,     1, 1);
            detailContent.Controls.Add(MakeDetailKey("Machine:"),         0, 2); detailContent.Controls.Add(detMachine,   1, 2);
            detailContent.Controls.Add(MakeDetailKey("Action:"),          0, 3); detailContent.Controls.Add(detAction,    1, 3);
            detailContent.Controls.Add(MakeDetailKey("Target:"),          0, 4); detailContent.Controls.Add(detTarget,    1, 4);
            detailContent.Controls.Add(MakeDetailKey("Result:"),          0, 5); detailContent.Controls.Add(detResult,    1, 5);
            var lblDetK = MakeDetailKey("Details:");
            // The Details caption is top-aligned with a 4 px top margin so it lines up with the
            // first line of the multiline box.
            lblDetK.TextAlign = ContentAlignment.TopLeft;
            lblDetK.Margin = new Padding(0, 4, 8, 0);
            detailContent.Controls.Add(lblDetK, 0, 6); detailContent.Controls.Add(detDetails, 1, 6);

            // Docking processes controls from the back of the z-order. Adding the fill table first
            // lets the header claim its top strip, and the table then fills the rest.
            detailPanel.Controls.AddRange([detailContent, detHeader]);

            // With no selection, or a row whose Timestamp is null, the handler returns early and
            // the pane keeps showing the previous row's values.
            grid.SelectionChanged += (s, e) =>
            {
                if (grid.SelectedRows.Count == 0 || grid.SelectedRows[0].Cells["Timestamp"].Value == null) return;
                detTimestamp.Text = grid.SelectedRows[0].Cells["Timestamp"].Value?.ToString() ?? "";
                detActor.Text     = grid.SelectedRows[0].Cells["Actor"].Value?.ToString()     ?? "";
                detMachine.Text   = grid.SelectedRows[0].Cells["Machine"].Value?.ToString()   ?? "";
                detAction.Text    = grid.SelectedRows[0].Cells["Action"].Value?.ToString()    ?? "";
                detTarget.Text    = grid.SelectedRows[0].Cells["Target"].Value?.ToString()    ?? "";
                // Result shows the grid's OK/Failed text, not the raw Success value.
                detResult.Text    = grid.SelectedRows[0].Cells["Success"].Value?.ToString()   ?? "";
                detDetails.Text   = grid.SelectedRows[0].Cells["Details"].Value?.ToString()   ?? "";
            };

            // ── Resizable split: grid (top) + detail panel (bottom, starts collapsed) ──
            var split = new SplitContainer
            {
                Dock               = DockStyle.Fill,
                Orientation        = Orientation.Horizontal,
                FixedPanel         = FixedPanel.Panel2,
                BackColor          = splitBg,
                SplitterWidth      = 5,
                Panel2MinSize      = 80
            };
            // _detailCollapsedHeight: computed after layout so that it equals the
            // actual rendered height of the detail header bar (title + padding).
            // Panel2MinSize = 0 allows Panel2 to collapse all the way to this value.
            int _detailCollapsedHeight = 0;

            // The grid goes in the top panel and the detail pane in Panel2, which FixedPanel keeps
            // at a constant height when the tab resizes.
            split.Panel1.Controls.Add(grid);
            split.Panel2.Controls.Add(detailPanel);

            // Set sizes once the handle is ready
            split.HandleCreated += (_, _) =>
            {
                // Measure the header bar now that fonts/padding are settled
                _detailCollapsedHeight = detHeader.PreferredHeight;
                // Start fully collapsed: push everything to Panel1, leaving just
                // the header bar (title + Padding) visible in Panel2.
                int available = split.Height;
                // At a zero height the splitter is left where it is. For example, with a height of
                // 600 and a 5 px splitter, the distance becomes 595 minus the header's preferred
                // height.
                if (available > 0)
                {
                    // The minimum is lowered from 80 to 0 first, so the splitter can move down far
                    // enough to leave only the header strip in Panel2.
                    split.Panel2MinSize = 0;
                    split.SplitterDistance = Math.Max(0, available - split.SplitterWidth - _detailCollapsedHeight);
                    split.ResumeLayout(false);
                }
            };

            // The split is added before topBar and statusBar, so those two claim their top and
            // bottom strips and the split fills the space between them.
            tab.Controls.Add(split);
            tab.Controls.Add(topBar);
            tab.Controls.Add(statusBar);

            return tab;
        }
    }
}
