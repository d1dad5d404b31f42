/*
 * Builds two parts of the main form's interface: a modal dialog for emailing a certificate owner
 * about an approaching expiry, and the Operations tab's Templates panel. The dialog lets the user
 * edit the recipient, subject and body, colors the subject by days left, and on Send calls
 * SendDeclineEmail and then writes an audit entry. The method returns true only when that send
 * succeeded. The Templates panel combines a header with a filter checkbox and Refresh and Create
 * buttons, an owner-drawn tab holding a read-only grid, and a bottom action bar. Most of the
 * panel's behavior is handed to a TemplateGridScope object that keeps references to these controls
 * and supplies their event handlers.
 */
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Lordalin;

public partial class MainForm : Form
{
    // -------------------------------------------------------------------------
    // EOL Certificate Emailer
    // -------------------------------------------------------------------------

    private bool ShowEolEmailDialog(string initialTo, string subject, string body,
        CertSearchResult cert, int daysLeft)
    {
        // The dialog can be resized. The body text box takes whatever space the fixed rows above
        // it and the button panel below leave, and the Shown and Resize handlers recompute that
        // space.
        var dlg = new Form
        {
            Text            = "Email Cert Owner",
            Size            = new Size(640, 520),
            MinimumSize     = new Size(480, 440),
            StartPosition   = FormStartPosition.CenterParent,
            BackColor       = ClrBackground,
            FormBorderStyle = FormBorderStyle.Sizable
        };

        // Each label sits at x=14, 3 px below its row top, so its text lines up with the text box
        // that starts at x=80 on the same row.
        Label MkLbl(string text, int top) => new Label
        {
            Text      = text,
            AutoSize  = true,
            Location  = new Point(14, top + 3),
            Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 60, 120)
        };

        // Row cursor. Each single-line row (To, Subject) moves it down 32 px, so the Body label
        // lands at y=78.
        int y = 14;

        var lblTo = MkLbl("To:", y);
        var txtTo = new TextBox { Text = initialTo, Location = new Point(80, y), Width = 520,
                                  Font = new Font("Segoe UI", 9f) };
        y += 32;

        var lblSub = MkLbl("Subject:", y);
        var txtSubj = new TextBox { Text = subject, Location = new Point(80, y), Width = 520,
                                     Font = new Font("Segoe UI", 9f) };

        // The color tier depends on daysLeft: 10 days fails the first test (≤7) but passes ≤15,
        // giving orange (200,100,0). Zero or negative values fall into the red tier, and anything
        // above 30 keeps the normal blue.
        Color subjColor = daysLeft <= 7  ? Color.FromArgb(200,  30,  30)
                        : daysLeft <= 15 ? Color.FromArgb(200, 100,   0)
                        : daysLeft <= 30 ? Color.FromArgb(160, 130,   0)
                        :                  Color.FromArgb( 30,  60, 120);
        txtSubj.ForeColor = subjColor;
        txtSubj.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        y += 32;

        var lblBody = MkLbl("Body:", y);
        // This location is only provisional. The Shown handler moves and sizes the box once the
        // label's real bottom edge is known.
        var txtBody = new TextBox
        {
            Text       = body,
            Location   = new Point(14, y + 24),
            Multiline  = true,
            ScrollBars = ScrollBars.Vertical,
            Font       = new Font("Consolas", 8.5f),
            ReadOnly   = false
        };
        // Anchoring all four edges keeps the box attached to the dialog, and the Resize handler
        // also sets its size explicitly.
        txtBody.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;

        // Docked to the bottom edge. Its 44 px height is subtracted when the body height is
        // computed.
        var pnlButtons = new Panel
        {
            Dock      = DockStyle.Bottom,
            Height    = 44,
            BackColor = Color.FromArgb(230, 236, 252)
        };

        var btnSend = new Button
        {
            Text      = "Send",
            Width     = 90,
            Height    = 30,
            Location  = new Point(8, 7),
            FlatStyle = FlatStyle.Flat,
            BackColor = ClrBtnBlue,
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 9f)
        };
        btnSend.FlatAppearance.BorderSize = 0;

        var btnCancel = new Button
        {
            Text      = "Cancel",
            Width     = 90,
            Height    = 30,
            Location  = new Point(106, 7),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(160, 160, 160),
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 9f)
        };
        btnCancel.FlatAppearance.BorderSize = 0;

        pnlButtons.Controls.AddRange(new Control[] { btnSend, btnCancel });
        dlg.Controls.AddRange(new Control[] { lblTo, txtTo, lblSub, txtSubj,
                                               lblBody, txtBody, pnlButtons });

        // Runs after the first layout, when the AutoSize label has its final height. The body
        // starts 4 px under the label, keeps a 14 px margin on each side (width = client width −
        // 28), and stops 8 px above the button panel.
        dlg.Shown += (_, _) =>
        {
            int bodyTop = lblBody.Bottom + 4;
            txtBody.Location = new Point(14, bodyTop);
            txtBody.Size     = new Size(dlg.ClientSize.Width - 28,
                                        dlg.ClientSize.Height - bodyTop - pnlButtons.Height - 8);
        };
        // Only the size is recomputed here. The body's top stays where Shown put it, because the
        // label above it never moves.
        dlg.Resize += (_, _) =>
        {
            int bodyTop = lblBody.Bottom + 4;
            txtBody.Size = new Size(dlg.ClientSize.Width - 28,
                                    dlg.ClientSize.Height - bodyTop - pnlButtons.Height - 8);
        };

        // The recipient is trimmed. If it is empty, a warning appears and the dialog stays open. A
        // successful send is logged with the certificate's template name, CN and days left, and
        // then sets OK and closes the dialog. If the send throws, the error is shown, nothing is
        // logged, and the dialog stays open so the user can retry.
        btnSend.Click += (_, _) =>
        {
            var recipient = txtTo.Text.Trim();
            if (string.IsNullOrEmpty(recipient))
            {
                MessageBox.Show("Please enter a recipient email address.", "Recipient Required",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                SendDeclineEmail(recipient, txtSubj.Text, txtBody.Text);
                AuditService.Log("EolCertEmail", cert.TemplateName,
                    $"Sent expiry notification to {recipient}; CN={cert.CommonName}; DaysLeft={daysLeft}",
                    success: true);
                dlg.DialogResult = DialogResult.OK;
                dlg.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to send email:\n" + ex.Message, "Send Failed",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        // Closing without setting OK leaves DialogResult as something other than OK, so the method
        // returns false.
        btnCancel.Click += (_, _) => { dlg.Close(); };

        // Dark mode is applied only after every control has been added, so that the walk reaches
        // all of them.
        if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);
        dlg.ShowDialog(this);
        // Only the successful Send path sets OK. Cancel or the window's close box both lead to
        // false.
        return dlg.DialogResult == DialogResult.OK;
    }

    // -------------------------------------------------------------------------
    // Operations tab — Templates
    // -------------------------------------------------------------------------

    private Panel BuildTabOpsTemplates()
    {
        // Creates nine read-only, sortable text columns and one link column. FillWeight values set
        // each column's relative share of the grid width; for example, DisplayName gets 16 parts
        // against Schema's 5.
        DataGridView BuildTemplateGrid()
        {
            var g = MakeGrid();
            g.Dock = DockStyle.Fill;
            g.Columns.AddRange(
                new DataGridViewTextBoxColumn { Name="DisplayName",       HeaderText=Lang.T("Display Name"),    FillWeight=16, ReadOnly=true, SortMode=DataGridViewColumnSortMode.Automatic },
                new DataGridViewTextBoxColumn { Name="Cn",                HeaderText=Lang.T("Name (CN)"),       FillWeight=12, ReadOnly=true, SortMode=DataGridViewColumnSortMode.Automatic },
                new DataGridViewTextBoxColumn { Name="Schema",            HeaderText=Lang.T("Schema"),          FillWeight= 5, ReadOnly=true, SortMode=DataGridViewColumnSortMode.Automatic },
                new DataGridViewTextBoxColumn { Name="Minor",             HeaderText=Lang.T("Minor"),           FillWeight= 5, ReadOnly=true, SortMode=DataGridViewColumnSortMode.Automatic },
                new DataGridViewTextBoxColumn { Name="IntendedPurposes",  HeaderText=Lang.T("Intended Purposes"),FillWeight=16,ReadOnly=true, SortMode=DataGridViewColumnSortMode.Automatic },
                new DataGridViewTextBoxColumn { Name="BusinessPurpose",   HeaderText=Lang.T("Business Purpose"),FillWeight=16, ReadOnly=true, SortMode=DataGridViewColumnSortMode.Automatic },
                new DataGridViewTextBoxColumn { Name="ChangeNo",          HeaderText=Lang.T("Change #"),        FillWeight= 8, ReadOnly=true, SortMode=DataGridViewColumnSortMode.Automatic },
                new DataGridViewTextBoxColumn { Name="CpCps",             HeaderText=Lang.T("CP/CPS"),          FillWeight= 6, ReadOnly=true, SortMode=DataGridViewColumnSortMode.Automatic },
                new DataGridViewTextBoxColumn { Name="PublishedOn",       HeaderText=Lang.T("Published on"),    FillWeight=12, ReadOnly=true, SortMode=DataGridViewColumnSortMode.Automatic },
                new DataGridViewLinkColumn     { Name="Open",             HeaderText="",                        FillWeight= 6 }
            );
            // Set once the column is in the grid: Mono's link-column setters refresh the owning grid's rows.
            if (g.Columns["Open"] is DataGridViewLinkColumn open)
            {   open.Text = "🔗 Open"; open.UseColumnTextForLinkValue = true;
                open.TrackVisitedState = false; open.LinkBehavior = LinkBehavior.HoverUnderline;
                open.ActiveLinkColor = Color.FromArgb(20, 110, 60);
                open.LinkColor       = Color.FromArgb(25,  70, 155); }
            // Wrapping in the purposes column, combined with AllCells row sizing, lets a row grow
            // taller when a template lists several purposes.
            g.Columns["IntendedPurposes"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            g.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            return g;
        }

        // The scope object is given this form as eus. The controls built below are stored in its
        // fields so that its handlers can reach them.
        var templateGrid = new TemplateGridScope { eus = this };
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };

        var headerPanel = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = ClrBackground };

        var btnRefresh = new Button
        {
            Text      = "  ↻  Refresh",
            Location  = new Point(480, 12),
            Width     = 110,
            Height    = 28,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(60, 100, 160),
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 9f),
            Cursor    = Cursors.Hand
        };
        btnRefresh.FlatAppearance.BorderSize = 0;

        var btnCreate = new Button
        {
            Text      = "  +  Create Template",
            Location  = new Point(600, 12),
            Width     = 170,
            Height    = 28,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(20, 110, 60),
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
            Cursor    = Cursors.Hand
        };
        btnCreate.FlatAppearance.BorderSize = 0;

        // The checkbox is assigned to the scope's field inside the array itself, so the header
        // shows the same instance that the scope's filter handler reads.
        headerPanel.Controls.AddRange(new Control[]
        {
            new Label { Text="Certificate Templates", Location=new Point(20,14), AutoSize=true,
                        Font=new Font("Segoe UI",13f,FontStyle.Bold), ForeColor=Color.FromArgb(25,70,155) },

            templateGrid.chkPublishedOnly = new CheckBox
            {
                Text     = "Show only published",
                Location = new Point(280, 16),
                AutoSize = true,
                Font     = new Font("Segoe UI", 9f),
                Checked  = false
            },

            btnRefresh,

            btnCreate
        });

        // Reads the dark-mode setting when the panel is built. DrawMode is OwnerDrawFixed, so
        // every tab header is painted by Tabs_DrawItem.
        templateGrid.tabsDark = _userSettings.DarkMode;
        var tabs = new TabControl
        {
            Dock     = DockStyle.Fill,
            Font     = new Font("Segoe UI", 10f, FontStyle.Bold),
            Appearance = TabAppearance.Normal,
            SizeMode = TabSizeMode.Fixed,
            ItemSize = new Size(230, 32),
            Padding  = new Point(14, 5),
            DrawMode = TabDrawMode.OwnerDrawFixed,
        };
        tabs.DrawItem += templateGrid.Tabs_DrawItem;

        templateGrid.tpAll = new TabPage("Templates") { BackColor = Color.White, UseVisualStyleBackColor = true };
        tabs.TabPages.Add(templateGrid.tpAll);

        var grid = templateGrid.grid = BuildTemplateGrid();
        templateGrid.tpAll.Controls.Add(grid);

        // Called only after grid is assigned, because the local function reads that variable.
        InitTemplateGridTooltips();

        // Starts disabled, since nothing is selected when the panel is first built.
        var btnOpsOpen = templateGrid.btnOpsOpen = new Button
        {
            Text      = "  📂  Open",
            Width     = 130,
            Height    = 30,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(25, 70, 155),
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
            Cursor    = Cursors.Hand,
            Enabled   = false
        };
        btnOpsOpen.FlatAppearance.BorderSize = 0;

        var pnlActions = templateGrid.pnlActions = new Panel
        {
            Dock      = DockStyle.Bottom,
            Height    = 46,
            BackColor = ClrBackground
        };

        // Placed at a fixed left position in the action bar. The Recreate button on the right is
        // positioned separately.
        btnOpsOpen.Location = new Point(20, 8);

        // Anchored top-right. PositionRecreateButton sets its first position, and
        // PnlActions_Resize keeps it at the right edge as the bar's width changes.
        var btnRecreate = templateGrid.btnRecreate = new Button
        {
            Text      = "  ⟲  Recreate Defaults",
            Width     = 190,
            Height    = 30,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(170, 70, 40),
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
            Cursor    = Cursors.Hand,
            Anchor    = AnchorStyles.Top | AnchorStyles.Right
        };
        btnRecreate.FlatAppearance.BorderSize = 0;

        templateGrid.PositionRecreateButton();
        pnlActions.Resize += templateGrid.PnlActions_Resize;
        btnRecreate.Click += templateGrid.BtnRecreate_Click;

        pnlActions.Controls.Add(btnOpsOpen);
        pnlActions.Controls.Add(btnRecreate);
        grid.SelectionChanged += templateGrid.Grid_SelectionChanged;
        btnOpsOpen.Click += templateGrid.BtnOpsOpen_Click;

        // The Fill control is added before the Top and Bottom panels. WinForms docks the
        // last-added controls first, so the header and action bar claim their edges and the tabs
        // fill what remains; reversing the order would let the tabs cover them.
        panel.Controls.Add(tabs);
        panel.Controls.Add(pnlActions);
        panel.Controls.Add(headerPanel);

        // Loads rows once at build time, after the grid, the Open button and the selection handler
        // have been stored and wired.
        templateGrid.ReloadTemplates();
        templateGrid.WireOpenColumnClick(grid);
        templateGrid.AttachTemplateContextMenu(grid);
        btnRefresh.Click += templateGrid.BtnRefresh_Click;
        // Toggling the published-only box reloads the grid with the filter applied.
        templateGrid.chkPublishedOnly.CheckedChanged += templateGrid.ChkPublishedOnly_CheckedChanged;
        btnCreate.Click += templateGrid.BtnCreate_Click;

        // Header tooltips of the Templates grid: what each column shows.
        void InitTemplateGridTooltips()
        {
            grid.ShowCellToolTips = true;
            // Columns without their own entry reuse their header text. DisplayName, for example,
            // gets its translated "Display Name", and the Open column, whose header is empty, gets
            // its own tooltip.
            foreach (DataGridViewColumn c in grid.Columns)
                c.ToolTipText = c.Name switch
                {
                    "Cn"          => Lang.T("Template name (CN) in Active Directory"),
                    "Schema"      => Lang.T("Template schema version"),
                    "Minor"       => Lang.T("Template minor revision"),
                    "PublishedOn" => Lang.T("CAs that publish this template"),
                    "Open"        => Lang.T("Open the template"),
                    _             => c.HeaderText,
                };
        }
        // The finished panel, with the scope's handlers attached, is returned for the caller to
        // place in the Operations tab.
        return panel;
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    /// <summary>Returns <c>true</c> if the template belongs to a built-in ADCS role or DC type.</summary>
    private static bool IsAdcsRoleOrDcTemplate(CertificateTemplate t) =>
        _roleDcTemplateCns.Contains(t.ShortName ?? "") ||
        (t.ExtendedKeyUsages?.Any(e => _roleDcEkus.Contains(e)) == true);
}
