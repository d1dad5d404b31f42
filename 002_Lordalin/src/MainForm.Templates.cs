/*
 * Builds the Certificate Templates tab of the main form and holds the helpers its handlers call.
 * The tab has a two-row toolbar (filter box, Refresh, three filter boxes, export buttons), a grid
 * of templates, a detail panel that takes the grid's place, and a status strip. Grid rows reach
 * their templates through _rowToTemplate, keyed by row index; the detail panel keeps the pinned
 * template in _rtfTemplateDetail.Tag. Much of the handling is passed on to the TemplatesPageState
 * in _tmplPage, so that object is created before any handler is wired to it. The template list
 * first loads when the page becomes visible, through _loadTemplates.
 */
using ClosedXML.Excel;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm
{
    // ================================================================
    // Templates tab
    // ================================================================
    private Panel BuildTabTemplates()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };

        // ---- Toolbar (row 1: filter + Refresh | row 2: checkboxes) ----
        _pnlTmplToolbar = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Color.FromArgb(230, 236, 248) };

        var lblFilter = new Label
        {
            Text = "Filter:", Location = new Point(8, 13), AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        var txtFilter = new TextBox
        {
            Location = new Point(54, 10), Width = 260, Font = new Font("Segoe UI", 9f),
            PlaceholderText = "Search display name or short name…"
        };
        var btnRefresh = MakeButton("  ↺  Refresh", 322, ClrRefreshGreen, 110);
        // The page-state object gets the form, the filter box and the Refresh button. It must
        // exist before the subscriptions further down, because those bind delegates to this
        // instance at the moment they are added.
        _tmplPage = new TemplatesPageState { form = this, txtFilter = txtFilter, btnRefresh = btnRefresh };
        // Registers the button with the list UpdateTrialRefreshButtons works on, then calls it at
        // once so the new button is included straight away.
        _trialRefreshButtons.Add(btnRefresh);
        UpdateTrialRefreshButtons();

        // Divider between row 1 and checkboxes
        var tmplDivider = new Panel
        {
            Location = new Point(0, 43), Size = new Size(4000, 1), BackColor = Color.FromArgb(200, 210, 230)
        };

        // All three filter boxes start from the saved user settings; SaveTemplateFilters writes
        // the same three values back.
        _chkTmplPublished = new CheckBox
        {
            Text = "Published Only", Location = new Point(8, 50), AutoSize = true,
            Checked = _userSettings.TmplPublishedOnly, Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(20, 100, 20)
        };
        _chkTmplCustomOnly = new CheckBox
        {
            Text = "Custom Only", Location = new Point(152, 50), AutoSize = true,
            Checked = _userSettings.TmplCustomOnly, Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(80, 40, 120)
        };
        _chkTmplDefaultOnly = new CheckBox
        {
            Text = "Default Only", Location = new Point(268, 50), AutoSize = true,
            Checked = _userSettings.TmplDefaultOnly, Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(40, 80, 120)
        };

        // Status label at bottom
        _lblTmplStatus = new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), ForeColor = Color.Gray,
            Padding = new Padding(8, 0, 0, 0)
        };

        // Row 1 sits near y 10, the divider at y 43 and the checkboxes at y 50, all inside the
        // 72-pixel toolbar.
        _pnlTmplToolbar.Controls.AddRange([
            lblFilter, txtFilter, btnRefresh, tmplDivider,
            _chkTmplPublished, _chkTmplCustomOnly, _chkTmplDefaultOnly
        ]);

        // ---- Grid ----
        _gridTemplates = MakeGrid();
        _gridTemplates.ReadOnly = false; // enabled so checkbox column is editable
        _gridTemplates.MultiSelect = false;
        _gridTemplates.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _gridTemplates.Cursor = Cursors.Hand;
        _gridTemplates.ShowCellToolTips = true;
        // Override MakeGrid's default scroll settings — templates grid uses scrollable area.
        _gridTemplates.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _gridTemplates.ScrollBars          = ScrollBars.Both;

        // Column 0 is the selection checkbox; clicks on its header go to the page handler instead
        // of sorting.
        _gridTemplates.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = "Sel", HeaderText = "☐",
            Width = 30, AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            Resizable = DataGridViewTriState.False, SortMode = DataGridViewColumnSortMode.NotSortable
        });
        // Narrow status column — shows ⚠ for modified+unpublished templates
        _gridTemplates.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Status", HeaderText = "",
            Width = 30, AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleCenter,
                Font      = new Font("Segoe UI", 11f),
                Padding   = new Padding(0)
            }
        });
        AddColFixed(_gridTemplates, "DisplayName", "Display Name", 240);
        AddColFixed(_gridTemplates, "ShortName",   "Short Name",   200);
        AddColFixed(_gridTemplates, "Type",        "Type",          90);
        AddColFixed(_gridTemplates, "PublishedOn", "Published On",  350);
        AddColFixed(_gridTemplates, "OID",         "OID",           220);

        _gridTemplates.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // A checkbox edit normally stays pending until the cell is left. Committing while the
            // cell is dirty makes the new tick take effect at once.
            if (_gridTemplates.IsCurrentCellDirty)
                _gridTemplates.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };

        // Right-click context menu
        int tmplRightClickRow = -1;
        // Captured by the MouseDown and Opening handlers; -1 means the last right-click hit no
        // cell (a header or empty space).
        int tmplRightClickCol = -1;
        var ctxTmplRow        = new ContextMenuStrip();
        var mnuTmplDelete     = new ToolStripMenuItem("🗑  Delete from AD")
            { ForeColor = Color.FromArgb(180, 30, 30) };
        ctxTmplRow.Opening += (_, e) =>
        {
            // Delete needs a real cell under the click and a template, either pinned in the detail
            // view or on the grid's current row.
            bool canDelete = tmplRightClickRow >= 0 && tmplRightClickCol >= 0
                && (_rtfTemplateDetail.Tag is CertificateTemplate || GetSelectedTemplate() != null);
            // The item shows only under the Trial license. When it is hidden the opening is
            // cancelled, so an empty menu never appears.
            mnuTmplDelete.Visible = _licenseStatus == AppSettings.LicenseStatus.Trial && canDelete;
            if (!mnuTmplDelete.Available) e.Cancel = true;
        };
        ctxTmplRow.Items.Add(mnuTmplDelete);
        _gridTemplates.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            // The menu is shown here by hand rather than attached to the grid, so a right-click
            // outside the cells opens nothing.
            var hit = _gridTemplates.HitTest(e.X, e.Y);
            tmplRightClickRow = hit.RowIndex;
            tmplRightClickCol = hit.ColumnIndex;
            if (hit.RowIndex >= 0 && hit.ColumnIndex >= 0)
            {
                // Moving the current cell to the clicked cell first makes GetSelectedTemplate
                // return that row's template when Opening runs.
                _gridTemplates.CurrentCell = _gridTemplates.Rows[hit.RowIndex].Cells[hit.ColumnIndex];
                ctxTmplRow.Show(_gridTemplates, e.Location);
            }
        };
        mnuTmplDelete.Click += (_, _) => DeleteTemplateFromRightClick();

        // Build row-index → template map on each load (since sorting changes indices)
        _rowToTemplate = new Dictionary<int, CertificateTemplate>();

        // Both export buttons are created at x 0; LayoutTemplateToolbarButtons places them
        // whenever the toolbar resizes. They are registered with the export guards and start
        // disabled in evaluation mode.
        _btnTmplExportPdf   = MakeButton("  Export PDF",   0, Color.FromArgb(160, 30, 30),  120);
        _btnTmplExportExcel = MakeButton("📊 Export Excel",0, Color.FromArgb(21, 128, 61), 130);
        _exportGuards.Add(_btnTmplExportPdf);
        _exportGuards.Add(_btnTmplExportExcel);
        if (IsEvaluationMode)
        {
            _btnTmplExportPdf.Enabled = false;
            _btnTmplExportExcel.Enabled = false;
        }

        _btnTmplExportPdf.Anchor   = AnchorStyles.Top | AnchorStyles.Right;
        _btnTmplExportExcel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Re-runs the right-aligned layout on every toolbar resize.
        _pnlTmplToolbar.SizeChanged += (_, _) => LayoutTemplateToolbarButtons(_btnTmplExportPdf, _btnTmplExportExcel);
        _pnlTmplToolbar.Controls.Add(_btnTmplExportPdf);
        _pnlTmplToolbar.Controls.Add(_btnTmplExportExcel);

        // Later reloads, such as Refresh, run the catalog load with its security scan; the load
        // holds this page's Refresh button off while it runs.
        this.btnRefresh = btnRefresh;
        _loadTemplates = RefreshTemplateCatalogAsync;
        // The list loads the first time the page is shown.
        panel.VisibleChanged += CreateLazySectionBuilder(panel, "Certificate Templates", (_, _) => _loadTemplates());

        // Clears the pinned template before reloading, so neither the detail view nor the delete
        // menu keeps a template from the previous load.
        btnRefresh.Click   += (s, e) => {
            _rtfTemplateDetail.Tag = null; _rtfTemplateDetail.Clear(); SetTemplateUnpinnedState();
            // The page's handler counts the refresh against the Trial allowance, then reloads.
            _tmplPage.OnRefreshClick(s, e); };
        // Typing filters at once without saving anything; the checkbox handlers below also persist
        // the filter state.
        txtFilter.TextChanged    += (_, _) => ApplyTmplFilter(txtFilter.Text);
        _chkTmplPublished.CheckedChanged  += (_, _) => { ApplyTmplFilter(txtFilter.Text); SaveTemplateFilters(); };
        // Custom Only and Default Only exclude each other: the page's handlers untick the other box.
        _chkTmplCustomOnly.CheckedChanged  += _tmplPage.OnCustomOnlyChanged;
        // The delete is left out here because the context menu drives it through
        // DeleteTemplateFromRightClick.
        _chkTmplDefaultOnly.CheckedChanged += _tmplPage.OnDefaultOnlyChanged;
        _btnTmplExportPdf.Click       += _tmplPage.OnExportPdfClick;
        _btnTmplExportExcel.Click     += _tmplPage.OnExportExcelClick;

        // Sort header click
        _gridTemplates.ColumnHeaderMouseClick += (_, e) =>
        {
            // Column 0 is the checkbox column and is never sorted. Other columns pass the current
            // sort state in, and the lambdas write the new state back to the fields.
            if (e.ColumnIndex == 0) { _tmplPage.OnGridColumnHeaderMouseClick(_gridTemplates, e); return; }
            SortGrid(_gridTemplates, e.ColumnIndex, _tmplSortCol, _tmplSortAsc, v => _tmplSortCol = v, v => _tmplSortAsc = v);
        };

        // Reset the grid cursor to the default
        _gridTemplates.Cursor = Cursors.Default;

        // Row hover
        _gridTemplates.CellMouseEnter += (_, e) => { if (e.RowIndex >= 0) HoverRow(_gridTemplates, e.RowIndex, true); };
        // Both the enter and leave handlers skip the header row (index -1).
        _gridTemplates.CellMouseLeave += (_, e) => { if (e.RowIndex >= 0) HoverRow(_gridTemplates, e.RowIndex, false); };

        // Left-click row → detail view (a right-click opens the row's menu)
        _gridTemplates.CellMouseClick += (_, e) => { if (e.Button == MouseButtons.Left && e.RowIndex >= 0 && _rowToTemplate.TryGetValue(e.RowIndex, out var clicked)) ShowTemplateDetail(clicked); };

        // ---- Detail view panel ----
        _pnlTemplateDetail = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, Visible = false };

        var pnlTmplHeader = new Panel
        {
            Dock = DockStyle.Top, Height = 48,
            BackColor = Color.FromArgb(230, 236, 248), Padding = new Padding(8, 0, 8, 0)
        };
        var btnBackTmpl = MakeButton("  ← Back", 8, ClrBtnGray, 100);
        _lblTemplateDetailTitle = new Label
        {
            AutoSize = false, Location = new Point(120, 0), Size = new Size(700, 48),
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 60, 120)
        };
        // Hidden until a template is pinned in the detail view. It is also placed in the read-only
        // guards and disabled under the Trial or Expired license, as are the Unpublish and Accept
        // Risk buttons.
        _btnPublishTemplate = new Button
        {
            Text = "  ▶  Publish Template",
            Anchor    = AnchorStyles.Top | AnchorStyles.Right,
            Height    = 30, Width = 160,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(21, 128, 61),
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
            Visible   = false
        };
        _btnPublishTemplate.FlatAppearance.BorderSize = 0;
        _btnPublishTemplate.Click += PublishTemplate_Click;
        _readOnlyGuards.Add(_btnPublishTemplate);
        if (_licenseStatus is AppSettings.LicenseStatus.Trial
                           or AppSettings.LicenseStatus.Expired)
            _btnPublishTemplate.Enabled = false;

        _btnUnpublishTemplate = new Button
        {
            Text = "  ■  Unpublish Template",
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Height = 30, Width = 168,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(120, 50, 10),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Visible=false
        };
        _btnUnpublishTemplate.FlatAppearance.BorderSize = 0;
        _btnUnpublishTemplate.Click += UnpublishTemplate_Click;
        _readOnlyGuards.Add(_btnUnpublishTemplate);
        if (_licenseStatus is AppSettings.LicenseStatus.Trial
                           or AppSettings.LicenseStatus.Expired)
            _btnUnpublishTemplate.Enabled = false;

        pnlTmplHeader.SizeChanged += (_, _) =>
        {
            // Keeps both buttons right-aligned with an 8-pixel gap. For a header 1000 wide,
            // Unpublish sits at 1000-168-8 = 824, and Publish at 1000-168-160-16 = 656, so it ends
            // at 816.
            _btnUnpublishTemplate.Location = new Point(pnlTmplHeader.Width - _btnUnpublishTemplate.Width - 8,  8);
            _btnPublishTemplate.Location   = new Point(pnlTmplHeader.Width - _btnUnpublishTemplate.Width
                                                        - _btnPublishTemplate.Width - 16, 8);
        };

        // The title label runs from x 120 to 820, so it can overlap the buttons. Bringing the
        // buttons to the front keeps them on top of it.
        pnlTmplHeader.Controls.AddRange([btnBackTmpl, _lblTemplateDetailTitle, _btnPublishTemplate,_btnUnpublishTemplate]);
        _btnPublishTemplate.BringToFront();
        _btnUnpublishTemplate.BringToFront();

        var pnlDetailBg = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 8, 16, 8),
            BackColor = ClrBackground
        };
        _rtfTemplateDetail = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None,
            BackColor = ClrBackground, Font = new Font("Segoe UI", 9.5f),
            ScrollBars = RichTextBoxScrollBars.Vertical
        };

        // Starts hidden; SetTemplateUnpinnedState hides it again whenever no template is pinned.
        _pnlRiskFooter = new Panel
        {
            Dock = DockStyle.Bottom, Height = 52,
            BackColor = Color.FromArgb(255, 245, 230), Visible = false
        };
        _btnAcceptRisk = new Button
        {
            Text = "  ⚠  Accept Risk", Location = new Point(16, 10),
            Width = 160, Height = 32, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(160, 80, 0), ForeColor = Color.White,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        _btnAcceptRisk.FlatAppearance.BorderSize = 0;
        _btnAcceptRisk.Click += AcceptRisk_Click;
        _readOnlyGuards.Add(_btnAcceptRisk);
        if (_licenseStatus is AppSettings.LicenseStatus.Trial
                           or AppSettings.LicenseStatus.Expired)
            _btnAcceptRisk.Enabled = false;
        _pnlRiskFooter.Controls.Add(_btnAcceptRisk);
        // The docked footer is added after the Fill text box. WinForms docks the last-added
        // control first, so the footer keeps its bottom strip and the text box fills the rest.
        pnlDetailBg.Controls.Add(_rtfTemplateDetail);
        pnlDetailBg.Controls.Add(_pnlRiskFooter);

        // The same last-added-docks-first rule applies: the Top header is added last, so it takes
        // the top strip before the Fill background.
        _pnlTemplateDetail.Controls.Add(pnlDetailBg);
        _pnlTemplateDetail.Controls.Add(pnlTmplHeader);

        // Back clears the pinned template the same way Refresh does, then swaps the grid and its
        // toolbar back in for the detail panel.
        btnBackTmpl.Click += (_, _) =>
        {
            // Clearing the Tag unpins the template, so the delete menu's check falls back to the
            // grid's current row.
            _rtfTemplateDetail.Tag = null;
            _rtfTemplateDetail.Clear();
            SetTemplateUnpinnedState();
            HideTemplateDetail();
        };

        // ---- Status label strip ----
        var pnlTmplStatus = new Panel
        {
            Dock = DockStyle.Bottom, Height = 24, BackColor = Color.FromArgb(240, 242, 248)
        };
        pnlTmplStatus.Controls.Add(_lblTmplStatus);

        // The Fill grid and the hidden Fill detail panel come first, and the Bottom status strip
        // and Top toolbar come last. The edges are therefore claimed before the Fill controls take
        // what is left.
        panel.Controls.Add(_gridTemplates);
        panel.Controls.Add(_pnlTemplateDetail);
        panel.Controls.Add(pnlTmplStatus);
        panel.Controls.Add(_pnlTmplToolbar);
        return panel;
    }

    // ================================================================
    // TEMPLATES TAB
    // ================================================================
    private void PopulateStatsCAList()
    {
        // "All CAs" takes index 0, so the CA at _caList[i] appears at item i+1. The selection is
        // reset to All each time.
        _cmbCAs.Items.Clear();
        _cmbCAs.Items.Add("All CAs");
        foreach (var ca in _caList)
            _cmbCAs.Items.Add(ca.CAName);
        _cmbCAs.SelectedIndex = 0;
    }

    // ================================================================
    // Templates tab helpers
    // ================================================================
    // Handlers of the Templates tab page (filter, delete, export, header); set by BuildTabTemplates.
    private TemplatesPageState _tmplPage = null!;
    /// <summary>
    /// -1 means no column is sorted yet, so the first header click on any column sorts it
    /// ascending.
    /// </summary>
    private int  _tmplSortCol = -1;
    private bool _tmplSortAsc = true;

    /// <summary>The template of the grid's current row, or null.</summary>
    private CertificateTemplate? GetSelectedTemplate()
    {
        var row = _gridTemplates?.CurrentRow;
        // Returns null if the grid is not built yet, has no current row, or that row index has no
        // entry in the map.
        return row != null && row.Index >= 0 && _rowToTemplate.TryGetValue(row.Index, out var t) ? t : null;
    }

    // The filter text box is the page's own, so the text argument and the box always agree.
    private void ApplyTmplFilter(string query) => _tmplPage.ApplyTemplateFilter();

    private void SaveTemplateFilters()
    {
        // All three boxes are saved together, so the box whose change triggered the save and any
        // box a handler unticked both end up stored.
        _userSettings.TmplPublishedOnly = _chkTmplPublished.Checked;
        _userSettings.TmplCustomOnly    = _chkTmplCustomOnly.Checked;
        _userSettings.TmplDefaultOnly   = _chkTmplDefaultOnly.Checked;
        _userSettings.Save();
    }

    /// <summary>
    /// Picks the row whose template the page's delete handler will act on, then calls that handler.
    /// </summary>
    private void DeleteTemplateFromRightClick()
    {
        // The pinned template wins over the grid row, as in the menu's Opening check.
        int row = _gridTemplates.CurrentCell?.RowIndex ?? -1;
        // The pinned template's row comes from _tmplToGridRow. Otherwise the current cell's row is
        // used, or -1 when there is no current cell.
        if (_rtfTemplateDetail.Tag is CertificateTemplate pinned && _tmplToGridRow.TryGetValue(pinned, out int pinnedRow))
            row = pinnedRow;
        // The page's delete handler reads this field, so it has to be set before the call.
        _tmplPage.tmplRightClickRow = row;
        _tmplPage.OnDeleteTemplateClick(_gridTemplates, EventArgs.Empty);
    }

    private void LayoutTemplateToolbarButtons(Button btnPdf, Button btnExcel)
    {
        int width = _pnlTmplToolbar.ClientSize.Width;
        // For a toolbar 1000 wide, PDF sits at 872 and ends at 992, and Excel sits at 734 and ends
        // at 864. That leaves an 8-pixel gap between them and 8 pixels at the right edge.
        btnPdf.Location   = new Point(width - 128, 6);
        btnExcel.Location = new Point(width - 266, 6);
    }

    /// <summary>No template is pinned in the detail view: its actions go and the title clears.</summary>
    private void SetTemplateUnpinnedState()
    {
        // Clears _currentTemplate together with the buttons, footer and title, so nothing in the
        // detail header acts on a template that is no longer shown.
        _currentTemplate = null;
        _btnPublishTemplate.Visible   = false;
        _btnUnpublishTemplate.Visible = false;
        _pnlRiskFooter.Visible        = false;
        _lblTemplateDetailTitle.Text  = "";
    }

    /// <summary>
    /// Sorts the grid by a column; a click on the sorted column reverses the order. The new
    /// column and direction are handed back through the setters.
    /// </summary>
    private static void SortGrid(DataGridView grid, int col, int curCol, bool curAsc, Action<int> setCol, Action<bool> setAsc)
    {
        // Out-of-range indices, such as the -1 of a row-header click, leave the grid and its sort
        // state unchanged.
        if (col < 0 || col >= grid.Columns.Count) return;
        // Example: with column 3 sorted ascending, a click on column 3 gives descending, and a
        // click on column 4 gives ascending.
        bool asc = col == curCol ? !curAsc : true;
        grid.Sort(grid.Columns[col], asc ? System.ComponentModel.ListSortDirection.Ascending : System.ComponentModel.ListSortDirection.Descending);
        setCol(col);
        setAsc(asc);
    }

    private static void HoverRow(DataGridView grid, int row, bool enter)
    {
        // Guards against a row index that is no longer valid, since rows can change between the
        // mouse events.
        if (row < 0 || row >= grid.Rows.Count) return;
        var style = grid.Rows[row].DefaultCellStyle;
        // Color.Empty removes the row's own back colour, so the grid's default cell style shows
        // again when the mouse leaves.
        style.BackColor = enter ? Color.FromArgb(232, 240, 252) : Color.Empty;
    }
}
