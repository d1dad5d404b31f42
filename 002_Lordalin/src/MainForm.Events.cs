/*
 * Event handlers for two areas of the main form: a form that creates or updates a scheduled script
 * task on a CA server, and the certificate templates page. Small state classes hold the controls
 * and values each handler needs, so a handler method can be wired to an event directly. The task
 * form reads its inputs into a string dictionary and passes it, with the target server, to the
 * onCreate callback. On the templates page, ApplyTemplateFilter rebuilds the grid from
 * _allTemplates and refills the row-to-template maps that the click, context-menu and delete
 * handlers rely on. A right-click records the row and column that the menu and the delete action
 * later read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm
{
    // ── Scheduled script task form: Create / Update button ──
    private sealed partial class ScriptTaskFormState
    {
        /// <summary>
        /// Checks the target server and script folder, builds the parameter set, then awaits
        /// onCreate while the button is disabled; a validation failure stops before any call is
        /// made.
        /// </summary>
        internal async void OnCreateClick(object sender, EventArgs e)
        {
            // The target server is carried in the outer panel's Tag; a missing or non-string Tag
            // becomes "" and is rejected below.
            string targetServer = pnlOuter.Tag as string ?? "";
            if (string.IsNullOrWhiteSpace(targetServer))
            {
                lblFrmStatus.ForeColor = Color.Red;
                lblFrmStatus.Text = "No target server set. Go back and select a CA row.";
                return;
            }

            // Trailing backslashes are removed, so "D:\Scripts\" becomes "D:\Scripts".
            string scriptFolder = txtScriptPath.Text.Trim().TrimEnd('\\');
            // A folder is required only when creating; in modify mode a blank folder falls through
            // to the default path below.
            if (!isModify && string.IsNullOrWhiteSpace(scriptFolder))
            {
                lblFrmStatus.ForeColor = Color.Red;
                lblFrmStatus.Text = "Script deployment folder is required.";
                return;
            }
            if (string.IsNullOrWhiteSpace(scriptFolder))
                scriptFolder = @"C:\PKI\Scripts";

            // Event-triggered tasks get Frequency "ONEVENT" and an event log, ID list and provider
            // chosen by isPendingEvt; time-based tasks leave those three empty. Any schedule
            // control left null falls back to a default: "Weekly", "SUN", "1", "06:00", "false" or
            // "".
            var parameters = new Dictionary<string, string>
            {
                ["ScriptFolder"]  = scriptFolder,
                ["_ScriptFile"]   = scriptFile,
                ["Frequency"]     = isEventTriggered ? "ONEVENT" : cmbFreq?.SelectedItem?.ToString() ?? "Weekly",
                ["EventLog"]      = isEventTriggered ? (isPendingEvt ? "Security" : "Application") : "",
                ["EventIds"]      = isEventTriggered ? (isPendingEvt ? "4886" : "21,22,53,54") : "",
                ["EventProvider"] = isEventTriggered ? (isPendingEvt ? "" : "Microsoft-Windows-CertificationAuthority") : "",
                ["DayOfWeek"]     = cmbDay?.SelectedItem?.ToString() ?? "SUN",
                ["DayOfMonth"]    = txtDayOfMonth?.Text.Trim() ?? "1",
                ["StartTime"]     = txtTime?.Text.Trim() ?? "06:00",
                ["RepeatEnabled"] = (chkRepeat?.Checked ?? false) ? "true" : "false",
                ["RepeatHours"]   = txtRepeatHours?.Text.Trim() ?? "",
                ["RunAs"]         = "SYSTEM"
            };

            // Extra controls add entries keyed by their dictionary key and overwrite a common
            // entry that has the same key; a control of any other type gives "".
            foreach (var pair in taskSpecificControls)
            {
                parameters[pair.Key] = pair.Value switch
                {
                    CheckBox chk => chk.Checked ? "true" : "false",
                    ComboBox cmb => cmb.SelectedItem?.ToString() ?? "",
                    TextBox txt  => txt.Text.Trim(),
                    _            => ""
                };
            }

            // Alert tasks also get the SMTP settings and a full recipient list: the team address
            // with trailing ';' removed, joined to ExtraTo, e.g. "A;" plus "B" gives "A;B". With
            // no ExtraTo only the team address is used.
            if (taskKey == "Alert")
            {
                parameters["From"]       = owner._userSettings.SmtpFrom;
                parameters["SmtpServer"] = owner._userSettings.SmtpServer;
                parameters["SmtpPort"]   = owner._userSettings.SmtpPort.ToString();
                string extraTo = parameters.GetValueOrDefault("ExtraTo", "").Trim();
                parameters["FullTo"] = string.IsNullOrWhiteSpace(extraTo)
                    ? owner._userSettings.PkiTeamEmail
                    : owner._userSettings.PkiTeamEmail.TrimEnd(';') + ";" + extraTo;
            }

            // The button stays disabled until onCreate finishes, so a second click cannot start a
            // second deployment.
            btnCreate.Enabled = false;
            lblFrmStatus.ForeColor = Color.FromArgb(80, 100, 130);
            lblFrmStatus.Text = isModify ? "Updating scheduled task…" : "Deploying script and creating scheduled task…";
            bool ok = await onCreate(targetServer, parameters);
            btnCreate.Enabled = true;
            // Only failure writes a status here; a successful result leaves the in-progress text
            // for the callback to change.
            if (!ok)
            {
                lblFrmStatus.ForeColor = Color.Red;
                lblFrmStatus.Text = "✗ Task operation failed. Check the details above or review permissions and paths.";
            }
        }
    }

    // ── Frequency combo: show weekday or day-of-month inputs ──
    private sealed class ScriptTaskFrequencyState
    {
        public Label lblDom;
        public ScriptTaskFormState taskForm;

        /// <summary>
        /// Weekly shows the weekday combo and Monthly shows the day-of-month box and its label; any
        /// other frequency hides both.
        /// </summary>
        internal void OnFrequencyChanged(object sender, EventArgs e)
        {
            bool weekly  = taskForm.cmbFreq.SelectedItem?.ToString() == "Weekly";
            bool monthly = taskForm.cmbFreq.SelectedItem?.ToString() == "Monthly";
            taskForm.cmbDay.Visible = weekly;
            taskForm.txtDayOfMonth.Visible = monthly;
            lblDom.Visible = monthly;
        }
    }

    // ── Repeat checkbox: show repeat-hours input ──
    private sealed class ScriptTaskRepeatState
    {
        public Label lblHoursUnit;
        public ScriptTaskFrequencyState frequencyState;

        /// <summary>
        /// The repeat-hours box and its unit label follow the checkbox state.
        /// </summary>
        internal void OnRepeatChanged(object sender, EventArgs e)
        {
            frequencyState.taskForm.txtRepeatHours.Visible = frequencyState.taskForm.chkRepeat.Checked;
            lblHoursUnit.Visible = frequencyState.taskForm.chkRepeat.Checked;
        }
    }

    // ── Certificate templates page ──
    private sealed partial class TemplatesPageState
    {
        public MainForm form;
        public ContextMenuStrip ctxTmplRow;
        /// <summary>
        /// Grid row and column of the last right-click, set by OnGridMouse and read by the menu and
        /// delete handlers; the row is reset to -1 after a delete.
        /// </summary>
        public int tmplRightClickRow;
        public int tmplRightClickCol;
        public ToolStripMenuItem mnuTmplDelete;
        public TextBox txtFilter;
        public Button btnRefresh;
        public Panel toolbar;
        public Panel pnlTmplHeader;

        /// <summary>
        /// Commits a checkbox edit at once so the Sel value is read correctly without the user
        /// leaving the cell.
        /// </summary>
        internal void OnGridCurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (form._gridTemplates.IsCurrentCellDirty)
                form._gridTemplates.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        /// <summary>
        /// The menu is rebuilt on every opening; it is cancelled when the recorded row no longer
        /// exists or has no template, which can happen after the grid is refiltered.
        /// </summary>
        internal void OnTemplateMenuOpening(object sender, CancelEventArgs ev)
        {
            ctxTmplRow.Items.Clear();
            if (tmplRightClickRow < 0 || tmplRightClickRow >= form._gridTemplates.Rows.Count
                || !form._rowToTemplate.TryGetValue(tmplRightClickRow, out CertificateTemplate template))
            {
                ev.Cancel = true;
                return;
            }

            DataGridViewRow row = form._gridTemplates.Rows[tmplRightClickRow];
            // A copy entry for the clicked cell is offered for any column except the Sel checkbox,
            // and only when the cell has text.
            if (tmplRightClickCol >= 0 && tmplRightClickCol < form._gridTemplates.Columns.Count
                && form._gridTemplates.Columns[tmplRightClickCol].Name != "Sel")
            {
                var cellCopy = new TemplateCellCopyState { page = this };
                string header = form._gridTemplates.Columns[tmplRightClickCol].HeaderText;
                cellCopy.cellVal = row.Cells[tmplRightClickCol].Value?.ToString() ?? "";
                if (!string.IsNullOrEmpty(cellCopy.cellVal))
                {
                    // Values longer than 45 characters are cut to 42 plus an ellipsis, so a
                    // 60-character OID shows its first 42 characters and "…".
                    string shown = cellCopy.cellVal.Length > 45 ? cellCopy.cellVal.Substring(0, 42) + "…" : cellCopy.cellVal;
                    var item = new ToolStripMenuItem($"Copy {header}: \"{shown}\"");
                    item.Click += cellCopy.OnCopyClick;
                    ctxTmplRow.Items.Add(item);
                    ctxTmplRow.Items.Add(new ToolStripSeparator());
                }
            }

            AddCopyItem("Copy Display Name", template.DisplayName);
            AddCopyItem("Copy Short Name", template.ShortName);
            AddCopyItem("Copy OID", template.OID);
            ctxTmplRow.Items.Add(new ToolStripSeparator());
            ctxTmplRow.Items.Add(mnuTmplDelete);
        }

        /// <summary>
        /// Adds a copy entry whose value is fixed now in its own state object; an empty value adds
        /// nothing.
        /// </summary>
        internal void AddCopyItem(string label, string val)
        {
            var copy = new TemplateValueCopyState { page = this, val = val };
            if (string.IsNullOrEmpty(copy.val))
                return;
            var item = new ToolStripMenuItem(label);
            item.Click += copy.OnCopyClick;
            ctxTmplRow.Items.Add(item);
        }

        /// <summary>
        /// Only right clicks on a data cell whose row maps to a template open the menu; header hits
        /// have negative indices and are ignored.
        /// </summary>
        internal void OnGridMouse(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
                return;
            DataGridView.HitTestInfo hit = form._gridTemplates.HitTest(e.X, e.Y);
            if (hit.RowIndex < 0 || hit.ColumnIndex < 0)
                return;
            if (!form._rowToTemplate.ContainsKey(hit.RowIndex))
                return;
            // The row and column are stored before Show, because the Opening handler reads them.
            tmplRightClickRow = hit.RowIndex;
            tmplRightClickCol = hit.ColumnIndex;
            ctxTmplRow.Show(form._gridTemplates, e.Location);
        }

        /// <summary>
        /// Deletes the right-clicked template after a confirmation prompt and a TOTP check. Once a
        /// template is found, each outcome (declined, verification failed, or delete attempted)
        /// writes an audit entry.
        /// </summary>
        internal async void OnDeleteTemplateClick(object sender, EventArgs e)
        {
            var deletion = new TemplateDeleteState();
            if (tmplRightClickRow < 0 || !form._rowToTemplate.TryGetValue(tmplRightClickRow, out CertificateTemplate template))
                return;

            deletion.dn = template.LdapPath.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase)
                ? template.LdapPath.Substring("LDAP://".Length)
                : template.LdapPath;

            string message = "Permanently delete this certificate template from Active Directory?\n\n" +
                $"Display Name:  {template.DisplayName}\n" +
                $"Short Name:    {template.ShortName}\n" +
                $"OID:           {template.OID}\n" +
                $"Type:          {(template.IsCustomTemplate ? "Custom" : "Default (Microsoft)")}\n" +
                $"Schema Ver.:   {template.SchemaVersion}   Revision: {template.Revision}\n" +
                $"Validity:      {template.ValidityPeriod}\n" +
                $"Published On:  {(string.IsNullOrEmpty(template.PublishedOn) ? "(not published)" : template.PublishedOn)}\n\n" +
                $"Distinguished Name:\n{deletion.dn}\n\n";
            // The extra warning is added only when the template lists a CA it is published on.
            if (!string.IsNullOrEmpty(template.PublishedOn))
                message += "⚠  This template is published on one or more CAs. Enrolled certificates may\n   be affected if the template is deleted while still active.\n\n";
            message += "This action cannot be undone.";

            // No is the default button, so pressing Enter does not delete.
            if (MessageBox.Show(message, "Confirm Delete Certificate Template", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                AuditService.Log("Delete AD Template", deletion.dn, "ShortName=" + template.ShortName + "; User declined confirmation prompt", false);
                return;
            }

            // A null result means verification failed or was cancelled; a non-null result, even an
            // empty one, lets the delete go ahead.
            string authUser = form.VerifyTotp("Delete AD template " + template.ShortName, "Delete AD Template");
            if (authUser == null)
            {
                MessageBox.Show(Lang.T("Verification failed — action cancelled."), Lang.T("Access Denied"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                AuditService.Log("Delete AD Template", deletion.dn, "ShortName=" + template.ShortName + "; TOTP verification failed or cancelled", false);
                return;
            }

            string details = $"DisplayName={template.DisplayName}; ShortName={template.ShortName}; OID={template.OID}; " +
                $"Type={(template.IsCustomTemplate ? "Custom" : "Default")}; " +
                $"PublishedOn={(string.IsNullOrEmpty(template.PublishedOn) ? "(none)" : template.PublishedOn)}; " +
                $"SchemaVersion={template.SchemaVersion}; Revision={template.Revision}; " +
                $"Validity={template.ValidityPeriod}; RenewalOverlap={template.RenewalOverlap}; " +
                $"WhenCreated={template.WhenCreated}; WhenChanged={template.WhenChanged}; " +
                $"HashAlgorithm={template.HashAlgorithm}; MinKeySize={template.MinimumKeySize}; " +
                $"KeyUsage={template.KeyUsage}; DN={deletion.dn}";
            // The AuthUser part is added to the audit only when a user name came back.
            string authPart = string.IsNullOrEmpty(authUser) ? "" : "; AuthUser=" + authUser;
            string auditDetails = details + authPart;
            bool deleted = false;

            // The finally block logs the audit entry whether the delete succeeded or the catch
            // reported an error; deleted is true only after the call returned.
            try
            {
                try
                {
                    // The directory call runs on a pool thread so the UI stays responsive;
                    // DeleteTemplate touches only its dn field.
                    await Task.Run(deletion.DeleteTemplate);
                    deleted = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Delete failed:\n" + ex.Message, "Delete Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                AuditService.Log("Delete AD Template", deletion.dn, auditDetails, deleted);
            }

            if (!deleted)
                return;

            // The template leaves the master list and the grid is rebuilt; the stored row is
            // cleared because row indices change.
            form._allTemplates.Remove(template);
            tmplRightClickRow = -1;
            ApplyTemplateFilter();
        }

        /// <summary>
        /// Rebuilds the grid and both maps from _allTemplates. The filters combine with AND, and
        /// the text query matches display or short name case-insensitively. Custom-only and
        /// default-only together would show nothing, but their change handlers uncheck each other.
        /// </summary>
        internal void ApplyTemplateFilter()
        {
            string query = txtFilter.Text.Trim();
            bool publishedOnly = form._chkTmplPublished.Checked;
            bool customOnly    = form._chkTmplCustomOnly.Checked;
            bool defaultOnly   = form._chkTmplDefaultOnly.Checked;

            form._gridTemplates.Rows.Clear();
            form._rowToTemplate.Clear();
            form._tmplToGridRow.Clear();

            IEnumerable<CertificateTemplate> templates = form._allTemplates;
            if (publishedOnly)
                templates = templates.Where(t => !string.IsNullOrEmpty(t.PublishedOn));
            if (customOnly)
                templates = templates.Where(t => t.IsCustomTemplate);
            if (defaultOnly)
                templates = templates.Where(t => !t.IsCustomTemplate);
            if (!string.IsNullOrEmpty(query))
                templates = templates.Where(t => t.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
                                              || t.ShortName.Contains(query, StringComparison.OrdinalIgnoreCase));

            foreach (CertificateTemplate template in templates)
            {
                string type = template.IsCustomTemplate ? "Custom" : "Default";
                // The values must follow the grid's column order: Sel (false), security icon,
                // DisplayName, ShortName, type, PublishedOn, OID. Rows.Add returns the new row's
                // index, which keys both maps.
                int rowIndex = form._gridTemplates.Rows.Add(new object[]
                {
                    false, form.TemplateSecurityIcon(template), template.DisplayName, template.ShortName, type, template.PublishedOn, template.OID
                });
                form._rowToTemplate[rowIndex] = template;
                form._tmplToGridRow[template] = rowIndex;
                form.ApplyTemplateRowStyle(form._gridTemplates.Rows[rowIndex], template);
            }

            // The count is the number of rows shown after filtering, not the size of
            // _allTemplates.
            form._lblTmplStatus.Text = $"{form._gridTemplates.Rows.Count} template(s)";
            form._gridTemplates.ClearSelection();
            form._gridTemplates.CurrentCell = null;
            // Every new row starts unchecked, so the select-all header is reset to match.
            form._gridTemplates.Columns["Sel"].HeaderText = "☐";
            form._gridTemplates.AutoResizeColumn(form._gridTemplates.Columns["OID"].Index, DataGridViewAutoSizeColumnMode.AllCells);
        }

        /// <summary>
        /// Keeps both export buttons a fixed distance from the right edge; a width of 1000 puts PDF
        /// at x 872 and Excel at x 734.
        /// </summary>
        internal void OnToolbarResize(object sender, EventArgs e)
        {
            int width = toolbar.ClientSize.Width;
            form._btnTmplExportPdf.Location   = new Point(width - 128, 6);
            form._btnTmplExportExcel.Location = new Point(width - 266, 6);
        }

        internal void OnRefreshClick(object sender, EventArgs e)
        {
            // On a trial license the refresh goes ahead only when ConsumeTrialRefresh returns
            // true.
            if (form._licenseStatus == AppSettings.LicenseStatus.Trial && !form.ConsumeTrialRefresh(btnRefresh))
                return;
            LoadTemplates();
        }

        internal void OnFilterTextChanged(object sender, EventArgs e)
        {
            ApplyTemplateFilter();
        }

        /// <summary>
        /// The filter choice is saved to user settings before the grid is refiltered, so it carries
        /// over to later sessions.
        /// </summary>
        internal void OnPublishedOnlyChanged(object sender, EventArgs e)
        {
            form._userSettings.TmplPublishedOnly = form._chkTmplPublished.Checked;
            form._userSettings.Save();
            ApplyTemplateFilter();
        }

        /// <summary>
        /// Custom-only and default-only exclude each other. Unchecking the other box fires its
        /// handler too, which saves and refilters again.
        /// </summary>
        internal void OnCustomOnlyChanged(object sender, EventArgs e)
        {
            if (form._chkTmplCustomOnly.Checked)
                form._chkTmplDefaultOnly.Checked = false;
            form._userSettings.TmplCustomOnly = form._chkTmplCustomOnly.Checked;
            form._userSettings.Save();
            ApplyTemplateFilter();
        }

        internal void OnDefaultOnlyChanged(object sender, EventArgs e)
        {
            if (form._chkTmplDefaultOnly.Checked)
                form._chkTmplCustomOnly.Checked = false;
            form._userSettings.TmplDefaultOnly = form._chkTmplDefaultOnly.Checked;
            form._userSettings.Save();
            ApplyTemplateFilter();
        }

        /// <summary>
        /// With no template open in the detail view, PDF export goes to the multi-selection export
        /// path. Otherwise only the open template and its ACL are exported.
        /// </summary>
        internal async void OnExportPdfClick(object sender, EventArgs e)
        {
            if (form._currentTemplate == null)
            {
                form.ExportSelectedAsync(true);
                return;
            }

            var export = new TemplateExportState();
            export.t   = form._currentTemplate;
            export.acl = form._currentTemplateAcl;
            // Invalid file-name characters are removed by splitting on them and joining the
            // pieces, so "A:B" becomes "AB". The short name is used unless it is empty.
            string safeName = string.Concat((export.t.ShortName.Length > 0 ? export.t.ShortName : export.t.DisplayName)
                .Split(Path.GetInvalidFileNameChars()));
            export.dlg = new SaveFileDialog
            {
                Title    = "Export Template — PDF",
                Filter   = "PDF files|*.pdf",
                FileName = "Template_" + safeName + ".pdf"
            };

            // The dialog is disposed only after the background export, which reads its FileName,
            // has finished.
            using (export.dlg)
            {
                if (export.dlg.ShowDialog() != DialogResult.OK)
                    return;
                form._btnTmplExportPdf.Enabled = false;
                try
                {
                    await Task.Run(export.ExportPdf);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Export failed:\n" + ex.Message, "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    form._btnTmplExportPdf.Enabled = true;
                }
            }
        }

        internal void OnExportExcelClick(object sender, EventArgs e)
        {
            form.ExportSelectedAsync(false);
        }

        /// <summary>
        /// Clicking the Sel header checks every row unless all are already checked, in which case
        /// it clears them all. On an empty grid All is true, so nothing changes and the header
        /// shows unchecked.
        /// </summary>
        internal void OnGridColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (form._gridTemplates.Columns[e.ColumnIndex].Name != "Sel")
                return;
            bool selectAll = !form._gridTemplates.Rows.Cast<DataGridViewRow>()
                .All(r => r.Cells["Sel"].Value is bool selected && selected);
            foreach (DataGridViewRow row in form._gridTemplates.Rows)
                row.Cells["Sel"].Value = selectAll;
            form._gridTemplates.Columns["Sel"].HeaderText = selectAll ? "☑" : "☐";
            form._gridTemplates.InvalidateColumn(e.ColumnIndex);
        }

        /// <summary>
        /// The hand cursor marks DisplayName cells, whose click opens the detail view.
        /// </summary>
        internal void OnGridCellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && form._gridTemplates.Columns[e.ColumnIndex].Name == "DisplayName")
            {
                form._gridTemplates.Cursor = Cursors.Hand;
                return;
            }
            form._gridTemplates.Cursor = Cursors.Default;
        }

        internal void OnGridCellMouseLeave(object sender, DataGridViewCellEventArgs e)
        {
            form._gridTemplates.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Sel cells are toggled here, with null read as false, and committed at once. A
        /// DisplayName click opens the detail view only for rows that map to a template.
        /// </summary>
        internal void OnGridCellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            if (form._gridTemplates.Columns[e.ColumnIndex].Name == "Sel")
            {
                DataGridViewCell cell = form._gridTemplates.Rows[e.RowIndex].Cells["Sel"];
                cell.Value = !(bool)(cell.Value ?? false);
                form._gridTemplates.CommitEdit(DataGridViewDataErrorContexts.Commit);
                return;
            }
            if (form._gridTemplates.Columns[e.ColumnIndex].Name == "DisplayName"
                && form._rowToTemplate.TryGetValue(e.RowIndex, out CertificateTemplate template))
            {
                form.ShowTemplateDetail(template);
            }
        }

        /// <summary>
        /// The publish and unpublish buttons share one spot 176 pixels from the right, and the
        /// title width stops 128 pixels before it, never below 0. A width of 600 puts the buttons
        /// at x 424 and makes the title 296 wide.
        /// </summary>
        internal void OnTemplateHeaderResize(object sender, EventArgs e)
        {
            int left = pnlTmplHeader.ClientSize.Width - 176;
            form._btnPublishTemplate.Location   = new Point(left, 9);
            form._btnUnpublishTemplate.Location = new Point(left, 9);
            form._lblTemplateDetailTitle.Width  = Math.Max(0, left - 120 - 8);
        }

        internal void OnCloseDetailClick(object sender, EventArgs e)
        {
            form.HideTemplateDetail();
        }
    }

    // Fields of the create/update form that BuildSchedTaskCreateForm builds.
    private sealed partial class ScriptTaskFormState
    {
        public MainForm owner = null!;
        public Panel pnlOuter = null!;
        public Label lblFrmStatus = null!;
        public Button btnCreate = null!;
        public TextBox txtScriptPath = null!;
        public bool isModify;
        public string scriptFile = "";
        public string taskKey = "";
        public bool isEventTriggered;
        public bool isPendingEvt;
        public ComboBox? cmbFreq;
        public ComboBox? cmbDay;
        public TextBox? txtDayOfMonth;
        public TextBox? txtTime;
        public CheckBox? chkRepeat;
        public TextBox? txtRepeatHours;
        /// <summary>
        /// Extra input controls for a given task type; each key becomes a parameter name in
        /// OnCreateClick.
        /// </summary>
        public Dictionary<string, Control> taskSpecificControls = new();
        /// <summary>
        /// Receives the target server and parameters, runs the deploy or update, and returns
        /// whether it succeeded.
        /// </summary>
        public Func<string, Dictionary<string, string>, Task<bool>> onCreate = null!;
    }

    private sealed partial class TemplatesPageState
    {
        // Reloads the templates through the tab's loader (set by the Templates tab builder).
        internal void LoadTemplates() => form._loadTemplates();
    }

    // ── Copy one cell value of the right-clicked template row ──
    private sealed class TemplateCellCopyState
    {
        public TemplatesPageState page = null!;
        public string cellVal = "";
        /// <summary>
        /// Each menu item gets its own state object, so the copied text is the value captured when
        /// the menu was built.
        /// </summary>
        internal void OnCopyClick(object? sender, EventArgs e) => page.form.TryCopyToClipboard(cellVal);
    }

    // ── Copy a named template value (display name, short name, OID) ──
    private sealed class TemplateValueCopyState
    {
        public TemplatesPageState page = null!;
        public string val = "";
        internal void OnCopyClick(object? sender, EventArgs e) => page.form.TryCopyToClipboard(val);
    }

    // ── Delete one template object from AD by its DN ──
    private sealed class TemplateDeleteState
    {
        public string dn = "";

        /// <summary>
        /// The delete uses only the first part of the DN before the first comma.
        /// </summary>
        internal void DeleteTemplate()
        {
            // The DN starts with the template's CN; only the AD object is removed (no CA is
            // unpublished here).
            string first = dn.Split(',')[0];
            // "CN=WebServer2,CN=Certificate Templates,…" gives "WebServer2"; a first part without
            // "CN=" is passed through as is.
            string cn = first.StartsWith("CN=", StringComparison.OrdinalIgnoreCase) ? first.Substring(3) : first;
            LdapService.DeleteCertificateTemplate(cn, Array.Empty<string>());
        }
    }

    // ── PDF export of the template shown in the detail view ──
    private sealed class TemplateExportState
    {
        public CertificateTemplate t = null!;
        /// <summary>
        /// ACL rows of the open template, exported with it as one pair.
        /// </summary>
        public List<(string, bool, bool, bool, bool, bool)> acl = new();
        public SaveFileDialog dlg = null!;

        /// <summary>
        /// Runs on a pool thread and writes a single template, with its ACL, to the file chosen in
        /// the dialog.
        /// </summary>
        internal void ExportPdf() =>
            ExportService.ExportToPdf(dlg.FileName,
                new List<(CertificateTemplate, List<(string, bool, bool, bool, bool, bool)>)> { (t, acl) });
    }
}
