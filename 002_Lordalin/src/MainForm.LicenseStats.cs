/*
 * Builds three modal credential dialogs and the Statistics tab of the main form. The workgroup
 * dialog returns the typed user and password to its caller. The per-server dialog writes what was
 * typed to ServerCredStore before closing. The domain dialog hands its Connect button to a
 * DomainCredentialDialog object that holds references to its controls. On the Statistics tab,
 * RefreshGrid3Async fetches data and then UpdateColCountHeader rebuilds the row and column totals,
 * which the header painting and cell shading handlers read; sorting triggers the same rebuild
 * because row totals are keyed by row position.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm
    {
        /*  Workgroup credentials     */

        // Returns (username, password) or (null, null) if cancelled.
        static (string? User, string? Pass) ShowWorkgroupCredentialsDialog(IWin32Window owner,
                                                                           string serverName,
                                                                           bool darkMode = false)
        {
            // The return expression below reads both text boxes before the using declaration
            // disposes the form at the end of the method.
            using var dlg = new Form
            {
                Text          = "Workgroup Credentials — " + serverName,
                Size          = new Size(400, 210),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false,
                Font = new Font("Segoe UI", 9f),
            };

            // Layout grid: labels start at lx, boxes at tx with width tw, rows are spacing apart
            // from y0. For example, Username sits at y 48, Password at 80 and the buttons at 16 +
            // 96 + 8 = 120; each label is 140 - 16 - 4 = 120 px wide.
            const int lx = 16, tx = 140, tw = 230, y0 = 16, spacing = 32;

            var lblInfo = new Label
            {
                Text     = "Enter credentials for connecting to " + serverName + ":",
                Location = new Point(lx, y0),
                Size     = new Size(370, 18),
            };

            // MakeLbl and MakeTxt are local functions declared after the return; C# allows calling
            // them earlier, and they capture the layout constants above.
            var lblUser = MakeLbl("Username:", y0 + spacing);
            var txtUser = MakeTxt(y0 + spacing, password: false);
            txtUser.PlaceholderText = ".\\Administrator  or  DOMAIN\\user";

            var lblPass = MakeLbl("Password:", y0 + spacing * 2);
            var txtPass = MakeTxt(y0 + spacing * 2, password: true);

            // DialogResult.None keeps a click from closing the dialog by itself, so the Click
            // handler below decides whether to close.
            var btnSave = new Button
            {
                Text      = "Save",
                Size      = new Size(80, 26),
                Location  = new Point(tx, y0 + spacing * 3 + 8),
                BackColor = Color.FromArgb(30, 90, 170),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.None,
            };
            var btnCancel = new Button
            {
                Text         = "Cancel",
                Size         = new Size(80, 26),
                Location     = new Point(tx + 88, y0 + spacing * 3 + 8),
                FlatStyle    = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel,
            };

            btnSave.Click += (_, _) =>
            {
                // A blank or whitespace-only username leaves the dialog open with no message; an
                // empty password is accepted.
                if (string.IsNullOrWhiteSpace(txtUser.Text))
                    return;
                // Setting DialogResult to OK is what makes ShowDialog return OK below.
                dlg.DialogResult = DialogResult.OK;
                dlg.Close();
            };

            dlg.Controls.AddRange(new Control[] { lblInfo, lblUser, txtUser, lblPass, txtPass, btnSave, btnCancel });
            // Enter goes through the same Save handler and its username check; Escape acts as
            // Cancel.
            dlg.AcceptButton = btnSave;
            dlg.CancelButton = btnCancel;
            // The dark-mode walk runs after every control has been added, so it reaches all of
            // them.
            if (darkMode) ApplyDarkModeWalk(dlg);

            // Only the username is trimmed; the password is returned exactly as typed. Cancel,
            // Escape or the close box all give (null, null).
            return dlg.ShowDialog(owner) == DialogResult.OK
                ? (txtUser.Text.Trim(), txtPass.Text)
                : (null, null);

            // Labels are right-aligned in the column between lx and tx - 4 and set 6 px lower than
            // their text box so the text lines up vertically.
            Label MakeLbl(string t, int y) => new Label
            {
                Text     = t,
                Location = new Point(lx, y + 6),
                Size     = new Size(tx - lx - 4, 18),
                TextAlign = ContentAlignment.MiddleRight,
            };

            TextBox MakeTxt(int y, bool password) => new TextBox
            {
                Location = new Point(tx, y),
                Size     = new Size(tw, 22),
                UseSystemPasswordChar = password,
            };
        }

        /*  Per-server credential popup  */

        bool PromptServerCredentials(string server, string role)
        {
            // Returns true only after Connect was clicked, by which point the credentials are
            // already stored; role appears only in the banner text.
            using var dlg = new Form
            {
                Text          = "Authentication required — " + server,
                Size          = new Size(420, 270),
                MinimumSize   = new Size(420, 270),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false,
                BackColor = ClrBackground,
                Font = new Font("Segoe UI", 9f)
            };

            // The banner is docked at the top and is 54 px tall, so the fields start below it at
            // y0 = 68.
            var banner = new Panel
            {
                Dock = DockStyle.Top,
                Height = 54,
                BackColor = Color.FromArgb(230, 236, 248),
                Padding = new Padding(16, 0, 16, 0)
            };
            banner.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = $"Access to {server} ({role}) was denied.\r\nEnter credentials with remote-access rights.",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(30, 60, 120)
            });

            // Positions with these values: Username at 68, Password at 102, the error label at 68
            // + 68 + 6 = 142 and the buttons at 68 + 68 + 34 = 170.
            const int lx = 24, tx = 145, tw = 232, y0 = 68, spacing = 34;
            var lblUser = MakeLbl("Username:", y0);
            var txtUser = MakeTxt(y0, false);
            var lblPass = MakeLbl("Password:", y0 + spacing);
            var txtPass = MakeTxt(y0 + spacing, true);

            txtUser.PlaceholderText = "DOMAIN\\user  or  user@domain";

            var lblError = new Label
            {
                Location = new Point(lx, y0 + spacing * 2 + 6),
                Size = new Size(370, 22),
                ForeColor = Color.FromArgb(180, 0, 0),
                Font = new Font("Segoe UI", 8.5f)
            };

            // DialogResult.None makes a Connect click run the handler below instead of closing the
            // form.
            var btnOk = new Button
            {
                Text = "Connect",
                Size = new Size(90, 28),
                Location = new Point(tx, y0 + spacing * 2 + 34),
                BackColor = Color.FromArgb(44, 100, 170),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.None
            };
            var btnCancel = new Button
            {
                Text = "Cancel",
                Size = new Size(80, 28),
                Location = new Point(tx + 98, y0 + spacing * 2 + 34),
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel
            };

            // Cancel and Escape close the dialog with a Cancel result, so the method returns false
            // and nothing is stored.
            dlg.CancelButton = btnCancel;
            btnOk.Click += (_, _) =>
            {
                var parts = txtUser.Text.Trim().Split('\\');
                var domain = parts.Length == 2 ? parts[0] : "";
                var user = parts.Length == 2 ? parts[1] : txtUser.Text.Trim();
                // No check is made on the fields; whatever was typed, including empty text, is
                // passed to ServerCredStore.Set before the dialog closes.
                ServerCredStore.Set(server, domain, user, txtPass.Text);
                dlg.DialogResult = DialogResult.OK;
                dlg.Close();
            };

            dlg.Controls.AddRange(new Control[]
            {
        banner, lblUser, txtUser, lblPass, txtPass,
        lblError, btnOk, btnCancel
            });

            // Unlike the static workgroup dialog, this dialog reads dark mode from the current
            // user settings rather than from a parameter.
            if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);
            return dlg.ShowDialog(this) == DialogResult.OK;

            Label MakeLbl(string t, int y) => new Label
            {
                Text     = t,
                Location = new Point(lx, y + 6),
                Size     = new Size(tx - lx - 4, 18),
                TextAlign = ContentAlignment.MiddleRight,
            };

            TextBox MakeTxt(int y, bool password) => new TextBox
            {
                Location = new Point(tx, y),
                Size     = new Size(tw, 22),
                UseSystemPasswordChar = password,
            };
        }

        /*  Domain-join / workgroup helpers  */

        static bool IsDomainJoined()
        {
            try
            {
                // Only whether the lookup succeeds matters, so the Domain object is disposed at
                // once. Any exception, whatever its cause, is reported as not joined.
                using var domain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain();
                return true;
            }
            catch { return false; }
        }

        // Called when the local machine is not domain-joined.
        // Asks for domain DNS name, username and password to connect with.
        bool ShowDomainCredentialDialog()
        {
            // Connect has DialogResult.None and Cancel yields Cancel, so an OK result, and a true
            // return, can only come from code that holds dlg and sets it.
            using var dlg = new Form
            {
                Text          = "Connect to Domain",
                Size          = new Size(440, 330),
                MinimumSize   = new Size(440, 330),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false,
                BackColor = ClrBackground,
                Font = new Font("Segoe UI", 9f)
            };

            var banner = new Panel
            {
                Dock = DockStyle.Top, Height = 60,
                BackColor = Color.FromArgb(230, 236, 248),
                Padding = new Padding(16, 0, 16, 0)
            };
            banner.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "This machine is not domain-joined.\r\nEnter the domain and credentials to connect with.",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(30, 60, 120)
            });

            // Positions with these values: domain at 80, user at 114, password at 148, error label
            // at 80 + 102 + 6 = 188 and buttons at 80 + 102 + 46 = 228.
            const int lx = 24, tx = 160, tw = 232, baseY = 80, sp = 34;

            var lblDomain = MakeLbl("Domain DNS name:", baseY);
            var txtDomain = MakeTxt(baseY, false);

            var lblUser = MakeLbl("Username:", baseY + sp);
            var txtUser = MakeTxt(baseY + sp, false);

            var lblPass = MakeLbl("Password:", baseY + sp * 2);
            var txtPass = MakeTxt(baseY + sp * 2, true);
            // Only the username box gets a placeholder; the domain box is left blank.
            txtUser.PlaceholderText = "DOMAIN\\user  or  user@domain";

            // A height of 36 leaves room for two lines of text, twice the height used by the
            // per-server dialog.
            var lblError = new Label
            {
                Location = new Point(lx, baseY + sp * 3 + 6),
                Size = new Size(390, 36),
                ForeColor = Color.FromArgb(180, 0, 0),
                Font = new Font("Segoe UI", 8.5f)
            };

            var btnConnect = new Button
            {
                Text = "Connect",
                Size = new Size(100, 28),
                Location = new Point(tx, baseY + sp * 3 + 46),
                BackColor = Color.FromArgb(44, 100, 170),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.None
            };
            var btnCancel = new Button
            {
                Text = "Cancel",
                Size = new Size(80, 28),
                Location = new Point(tx + 110, baseY + sp * 3 + 46),
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel
            };

            dlg.CancelButton = btnCancel;
            // Connect tests the bind and sets the LDAP override (LdapService) before it closes.
            var cd = new DomainCredentialDialog { txtDomain = txtDomain, txtUser = txtUser, txtPass = txtPass, lblError = lblError, dlg = dlg, btnConnect = btnConnect };
            // The handler object receives the dialog and its controls in the initializer above, so
            // all of them are set before any click can arrive.
            btnConnect.Click += cd.OnConnectClick;

            dlg.Controls.AddRange(new Control[]
            {
        banner,
        lblDomain, txtDomain,
        lblUser,   txtUser,
        lblPass,   txtPass,
        lblError,  btnConnect, btnCancel
            });

            if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);
            // The dialog is modal to this form and centered on it.
            return dlg.ShowDialog(this) == DialogResult.OK;

            Label MakeLbl(string t, int y) => new Label
            {
                Text     = t,
                Location = new Point(lx, y + 6),
                Size     = new Size(tx - lx - 4, 18),
                TextAlign = ContentAlignment.MiddleRight,
            };

            TextBox MakeTxt(int y, bool password) => new TextBox
            {
                Location = new Point(tx, y),
                Size     = new Size(tw, 22),
                UseSystemPasswordChar = password,
            };
        }

        /*  Tab 3 — Statistics  */

        TabPage BuildTabStatistics()
        {
            // Creates the tab and stores many of its controls in form fields (_cmbView, _cmbCAs,
            // _grid3, _pnlGridWrap, the spinner delegates) that other members read, so it must run
            // before those fields are used.
            var tab3 = new TabPage("  📊  Statistics  ");
            tab3.BackColor = ClrBackground;
            tab3.Padding = new Padding(0);
            // Menu, screenshot and grid handlers of the tab are members of its closure StatisticsTabScope.
            var st = new StatisticsTabScope { owner = this, tab = tab3 };

            // Toolbar
            var pnl3 = new Panel
            {
                Dock = DockStyle.Top,
                Height = 46,
                BackColor = Color.FromArgb(230, 236, 248)
            };

            // This combo is created hidden and never added to the toolbar; selecting index 0 picks
            // "Active Issuance".
            _cmbView = new ComboBox { Visible = false };
            _cmbView.Items.AddRange(new object[]
            {
        "Active Issuance","Expired","Revoked","Denied","Failed Requests"
            });
            _cmbView.SelectedIndex = 0;

            _cmbCAs = new ComboBox { Visible = false };

            // Toolbar controls run left to right with 8 px gaps; for example, the zero-issuance
            // check box spans 282 to 430 and the shading box starts at 438.
            _btnAddColumns = MakeButton("  ☰  Columns  ▾", 8, Color.FromArgb(55, 85, 135), 138);
            _btnAddColumns.Click += st.OnAddColumnsClick;
            _btnAddCAs = MakeButton("  ☰  CAs  ▾", 154, Color.FromArgb(55, 85, 135), 120);
            _btnAddCAs.Click += st.OnAddCAsClick;

            _chkAllTemplates = new CheckBox
            {
                Text = "Ignore 0 issuance",
                Location = new Point(282, 13),
                Size = new Size(148, 22),
                Font = new Font("Segoe UI", 9f),
                Checked = _userSettings.StatsIgnoreZeroIssuance
            };

            // The check box has the inverse meaning of the setting: checked means shading is off,
            // so StatsHighlight is stored as its negation.
            _chkRemoveShading = new CheckBox
            {
                Text = "Remove Color Shading",
                Location = new Point(438, 13),
                Size = new Size(160, 22),
                Font = new Font("Segoe UI", 9f),
                Checked = !_userSettings.StatsHighlight
            };
            _chkRemoveShading.CheckedChanged += (_, _) =>
            {
                _userSettings.StatsHighlight = !_chkRemoveShading.Checked;
                _userSettings.Save();
                // Invalidating the grid makes CellFormatting run again, so shading appears or
                // disappears at once.
                _grid3.Invalidate();
            };

            _chkAllTemplates.CheckedChanged += (_, _) =>
            {
                // The cache key is cleared only on a real change, so the next fetch does not reuse
                // counts gathered under the other filter.
                if (_userSettings.StatsIgnoreZeroIssuance != _chkAllTemplates.Checked)
                    _statsCacheKey = "";
                _userSettings.StatsIgnoreZeroIssuance = _chkAllTemplates.Checked;
                _userSettings.Save();
            };
            // Handlers run in the order they were subscribed, so the setting has already been
            // saved and the cache key cleared when OnZeroFilterChanged runs.
            _chkAllTemplates.CheckedChanged += st.OnZeroFilterChanged;

            var btnFetch3 = MakeButton("  ▶  Fetch Data", 608, ClrRefreshGreen, 130);
            st.btnFetch3 = btnFetch3;

            var btnExport3 = MakeButton("  ⬇  Export CSV", 746, ClrBtnGreen, 120);
            _exportGuards.Add(btnExport3);
            // The Export handler checks evaluation mode again, in case the button is enabled
            // elsewhere.
            if (IsEvaluationMode) btnExport3.Enabled = false;

            _btnFetchStats = btnFetch3;
            _trialRefreshButtons.Add(btnFetch3);
            // The fetch button is registered first, so this call sets its initial trial state
            // along with the other refresh buttons.
            UpdateTrialRefreshButtons();

            var btnScreenshot3 = MakeButton("  📷  ScreenShot", 874, Color.FromArgb(80, 100, 140), 145);
            btnScreenshot3.Click += st.OnScreenshotClick;

            pnl3.Controls.AddRange(new Control[]
            {
        _btnAddColumns, _btnAddCAs, _chkAllTemplates, _chkRemoveShading,
        btnFetch3, btnExport3, btnScreenshot3
            });

            // Grid
            _pnlGridWrap = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.FromArgb(238, 242, 250),
            };

            // The grid is not docked and has no scroll bars; AllCells sizing grows it to its
            // content, and the auto-scrolling wrapper panel scrolls instead.
            _grid3 = MakeGrid();
            _grid3.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _grid3.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(44, 100, 170);
            _grid3.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.White;
            _grid3.ReadOnly = true;
            _grid3.MultiSelect = true;
            _grid3.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _grid3.Dock = DockStyle.None;
            _grid3.Anchor = AnchorStyles.None;
            _grid3.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            _grid3.ScrollBars = ScrollBars.None;
            AttachStatsContextMenu(_grid3);

            _pnlStatsEmpty = MakeEmptyState(
                "No statistics data loaded.\n\nClick  ▶  Fetch Data  to query certificate counts from your CAs.",
                Color.FromArgb(140, 150, 180), null, new Size(160, 96));
            // The grid starts hidden, leaving the empty-state panel visible until data is loaded.
            _grid3.Visible = false;

            _pnlGridWrap.Controls.Add(_grid3);
            _pnlGridWrap.Controls.Add(_pnlStatsEmpty);
            _pnlGridWrap.Resize += (_, _) =>
            {
                // Centers the grid in the wrapper: with a client width of 1000, no padding and a
                // grid width of 600, x is 200. A grid wider than the panel is clamped to 0 so that
                // scrolling can reach its left edge.
                var avW = Math.Max(0, _pnlGridWrap.ClientSize.Width - _pnlGridWrap.Padding.Horizontal);
                var avH = Math.Max(0, _pnlGridWrap.ClientSize.Height - _pnlGridWrap.Padding.Vertical);
                _grid3.Location = new Point(
                    Math.Max(0, (avW - _grid3.Width) / 2),
                    Math.Max(0, (avH - _grid3.Height) / 2));
                // The empty-state panel always fills the whole client area.
                _pnlStatsEmpty.Size = _pnlGridWrap.ClientSize;
            };

            var (statsSpin, statsSpinTimer) = MakeLockSpinner(
                Lang.T("Refreshing Data…"));

            statsSpin.Size = new Size(180, 130);
            // Before the first layout the wrapper may have zero size, so this first call may do
            // nothing; the Resize hook below places the spinner later.
            StatsSpinCenter();

            void StatsSpinCenter()
            {
                // Skips zero-sized layouts so the spinner keeps its last position instead of being
                // placed against an empty area.
                if (_pnlGridWrap.ClientSize.Width > 0 && _pnlGridWrap.ClientSize.Height > 0)
                {
                    var avW = Math.Max(0, _pnlGridWrap.ClientSize.Width - _pnlGridWrap.Padding.Horizontal);
                    var avH = Math.Max(0, _pnlGridWrap.ClientSize.Height - _pnlGridWrap.Padding.Vertical);
                    statsSpin.Location = new Point(
                        Math.Max(0, (avW - statsSpin.Width) / 2),
                        Math.Max(0, (avH - statsSpin.Height) / 2));
                }
            }
            _pnlGridWrap.Resize += (_, _) => StatsSpinCenter();
            _pnlGridWrap.Controls.Add(statsSpin);
            // BringToFront puts the spinner above both the grid and the empty-state panel, which
            // were added earlier.
            statsSpin.BringToFront();
            // Show re-centers first because the wrapper may have been resized while the spinner
            // was hidden; hide stops the timer before hiding the spinner.
            _statsSpinShow = () => { StatsSpinCenter(); statsSpin.Visible = true; statsSpinTimer.Start(); };
            _statsSpinHide = () => { statsSpinTimer.Stop(); statsSpin.Visible = false; };

            // Numeric column sort (fix "2 before 10")
            _grid3.SortCompare += (_, e) =>
            {
                // Column 0 keeps the default text sort; every other column compares as integers. A
                // cell that fails to parse counts as 0, and "10" sorts after "2" rather than
                // before it.
                if (e.Column.Index > 0)
                {
                    int.TryParse(e.CellValue1?.ToString(), out var a);
                    int.TryParse(e.CellValue2?.ToString(), out var b);
                    e.SortResult = a.CompareTo(b);
                    e.Handled = true;
                }
            };

            // Handlers run in order: summary rows are repositioned first, then the totals are
            // rebuilt, because row totals are keyed by row position and sorting moves rows.
            _grid3.Sorted += st.OnReorderSummaryRows;
            _grid3.Sorted += (_, _) => { UpdateColCountHeader(); _grid3.Invalidate(); };
            _grid3.CellPainting += st.OnGridCellPainting;
            _grid3.CellFormatting += st.OnGridCellFormatting;
            _grid3.CellPainting += (_, e) =>
            {
                // Handles only column header cells (RowIndex -1) of real columns (ColumnIndex -1
                // is the row header column) whose header text matches.
                if (e.RowIndex >= 0 || e.ColumnIndex < 0) return;
                if (!string.Equals(_grid3.Columns[e.ColumnIndex].HeaderText,
                                   "Templates (not 0 issued)",
                                   StringComparison.OrdinalIgnoreCase))
                    return;
                // Background and content background are painted by the grid; the text and glyph
                // are drawn by hand below.
                e.PaintBackground(e.CellBounds, false);
                e.Paint(e.CellBounds, DataGridViewPaintParts.ContentBackground);
                // Finds the first column, whichever it is, that shows a sort glyph; when one
                // exists, its arrow is drawn at the bottom-left of this header.
                var sortIdx = _grid3.Columns
                                    .Cast<DataGridViewColumn>()
                                    .Select((c, i) => new { c, i })
                                    .Where(x => x.c.HeaderCell.SortGlyphDirection != SortOrder.None)
                                    .Select(x => (int?)x.i)
                                    .FirstOrDefault();
                // Takes the column total from the last UpdateColCountHeader, or 0 before any
                // totals exist. The header shows its value, a slash and this total, such as
                // "<value> / 42".
                var total = _statTotalsGlobal?.GetValueOrDefault("Templates (not 0 issued)", 0) ?? 0;
                Rectangle textBounds = e.CellBounds;
                if (sortIdx != null)
                {
                    e.Graphics!.DrawString(
                        GetSortGlyph(sortIdx.Value),
                        e.CellStyle.Font,
                        new SolidBrush(_grid3.ColumnHeadersDefaultCellStyle.ForeColor),
                        e.CellBounds.X + 2,
                        e.CellBounds.Bottom - e.CellStyle.Font.Height - 2);
                    // The text area is 24 px narrower whenever a glyph is drawn.
                    textBounds.Width -= 24;
                }
                System.Windows.Forms.TextRenderer.DrawText(
                    e.Graphics!,
                    $"{e.Value?.ToString() ?? "0"} / {total}",
                    e.CellStyle.Font,
                    textBounds,
                    e.CellStyle.ForeColor,
                    System.Windows.Forms.TextFormatFlags.HorizontalCenter |
                    System.Windows.Forms.TextFormatFlags.VerticalCenter);
                // Handled stops the grid's default header painting, which would otherwise draw
                // over the custom text.
                e.Handled = true;
            };

            _grid3.CellFormatting += (_, e) =>
            {
                // Shades only data cells of the template column while highlighting is on. The
                // value must be a boxed non-negative int, and the row must have a positive total.
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                if (!_userSettings.StatsHighlight) return;
                var headerText = _grid3.Columns[e.ColumnIndex].HeaderText;
                if (!string.Equals(headerText, "Templates (not 0 issued)", StringComparison.OrdinalIgnoreCase)) return;
                if (e.Value is not int tplValue || tplValue < 0) return;
                if (!_statRowTotalsLocal.TryGetValue(e.RowIndex, out var rowTotal) || rowTotal <= 0) return;
                // The row total includes this column's own value, since UpdateColCountHeader sums
                // every column after the first.
                var pct = (double)tplValue / rowTotal;
                if (pct >= 0.50) return;
                // Tone rises linearly from 0 at 50% to 1 at 0%. For example, 10 of a row total of
                // 40 gives pct 0.25, tone 0.5 and a blend of 0.275; on a white row the colour
                // becomes (255, 231, 209) after truncation.
                var tone = System.Math.Min(1.0, (0.50 - pct) / 0.50);
                // Blending starts from the row's own stripe colour, chosen by display position, so
                // the shading fades into the alternating rows; at most 55% of the shade colour is
                // mixed in.
                bool isEven = (e.RowIndex % 2 == 0);
                var wFrom = isEven ? ClrRowEven : ClrRowOdd;
                e.CellStyle!.BackColor = Color.FromArgb(
                    (int)(wFrom.R + (ClrStatsShade.R - wFrom.R) * tone * 0.55),
                    (int)(wFrom.G + (ClrStatsShade.G - wFrom.G) * tone * 0.55),
                    (int)(wFrom.B + (ClrStatsShade.B - wFrom.B) * tone * 0.55));
                // Selected shaded cells use a fixed blue selection colour regardless of their
                // shading.
                e.CellStyle!.SelectionBackColor = Color.FromArgb(44, 100, 170);
            };

            btnFetch3.Click += async (_, _) => await RefreshGrid3Async();
            btnExport3.Click += BtnExport3_Click;

            // VisibleChanged fires on both show and hide, and this handler starts the database
            // build on each change without awaiting it.
            tab3.VisibleChanged += (_, _) => BuildStatisticsFromDbAsync(tab3);
            tab3.VisibleChanged += async (_, _) =>
            {
                // The automatic fetch runs only until one fetch has passed the trial check; if the
                // trial refresh is refused, the next show tries again.
                if (tab3.Visible && !_statsLoadedOnce)
                    await RefreshGrid3Async();
            };

            // The fill panel is added before the top-docked toolbar so the toolbar takes its strip
            // first and the grid area gets the rest.
            tab3.Controls.Add(_pnlGridWrap);
            tab3.Controls.Add(pnl3);

            return tab3;
        }
            // ─── Statistics tab: state and helpers ──────────────────────────────
        private static readonly Color ClrRowEven    = Color.White;
        /// <summary>
        /// Must match MakeGrid's alternating row colours so that shading blends from the right base
        /// colour.
        /// </summary>
        private static readonly Color ClrRowOdd     = Color.FromArgb(235, 242, 252);   // MakeGrid's alternating rows
        /// <summary>
        /// The orange that cells with a low template share are blended toward.
        /// </summary>
        private static readonly Color ClrStatsShade = Color.FromArgb(255, 170, 90);

        // Key of the cached statistics counts; cleared when the zero-issuance filter changes.
        private string _statsCacheKey = "";
        /// <summary>
        /// Set by RefreshGrid3Async once a fetch passes the trial check; it gates the automatic
        /// fetch on showing the tab.
        /// </summary>
        private bool _statsLoadedOnce;
        // Column header → grid total, and row index → sum of the row's counts (rebuilt after sorts).
        private Dictionary<string, int>? _statTotalsGlobal;
        /// <summary>
        /// Starts non-null so CellFormatting can call TryGetValue before any totals have been
        /// computed.
        /// </summary>
        private Dictionary<int, int> _statRowTotalsLocal = new();

        private async Task RefreshGrid3Async()
        {
            // Each fetch, including the first automatic one, uses a trial refresh.
            if (_licenseStatus == AppSettings.LicenseStatus.Trial && !ConsumeTrialRefresh(_btnFetchStats)) return;
            // Set before awaiting, so showing the tab again during the fetch does not start a
            // second automatic fetch.
            _statsLoadedOnce = true;
            await FetchStatisticsAsync();
            // Totals are rebuilt from the new grid contents before repainting, because the header
            // and shading read them.
            UpdateColCountHeader();
            _grid3.Invalidate();
        }

        /// <summary>
        /// Recomputes the per-row totals (sum of the numeric cells after the name column) for the
        /// current row order, and the column totals, which the shading and header painting read.
        /// </summary>
        private void UpdateColCountHeader()
        {
            // New dictionaries are filled and then swapped in, so readers never see a half-built
            // set of totals.
            var rows = new Dictionary<int, int>();
            var cols = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow row in _grid3.Rows)
            {
                int sum = 0;
                // Starts at column 1 to skip the name column. Cells that do not parse as int are
                // left out of both sums; for example, a row "Web", 5, "", 3 gets a total of 8.
                for (int c = 1; c < _grid3.Columns.Count; c++)
                {
                    if (!int.TryParse(row.Cells[c].Value?.ToString(), out int v)) continue;
                    sum += v;
                    string h = _grid3.Columns[c].HeaderText;
                    // Header keys ignore case, so two columns whose headers differ only in case
                    // add into a single total.
                    cols[h] = cols.TryGetValue(h, out int t) ? t + v : v;
                }
                // Keyed by the row's current index, which goes stale after a sort until this
                // method runs again.
                rows[row.Index] = sum;
            }
            _statRowTotalsLocal = rows;
            _statTotalsGlobal = cols;
        }

        private string GetSortGlyph(int colIdx) =>
            _grid3.Columns[colIdx].HeaderCell.SortGlyphDirection == SortOrder.Descending ? "▼" : "▲";

        // Right-click Copy of the selected cells (tab-separated, one line per row).
        private void AttachStatsContextMenu(DataGridView grid)
        {
            var cms = new ContextMenuStrip();
            var copy = new ToolStripMenuItem(Lang.T("Copy"));
            copy.Click += (_, _) =>
            {
                // Cells are ordered by row and then by column, so each group becomes one
                // tab-separated line. With a non-rectangular selection, each line holds only that
                // row's selected cells, so columns may not line up.
                var cells = grid.SelectedCells.Cast<DataGridViewCell>().OrderBy(c => c.RowIndex).ThenBy(c => c.ColumnIndex);
                string text = string.Join(Environment.NewLine, cells.GroupBy(c => c.RowIndex)
                    .Select(g => string.Join("\t", g.Select(c => c.FormattedValue?.ToString() ?? ""))));
                TryCopyToClipboard(text);
            };
            cms.Items.Add(copy);
            // Copy is enabled only when at least one cell is selected at the moment the menu
            // opens.
            cms.Opening += (_, e) => copy.Enabled = grid.SelectedCells.Count > 0;
            grid.ContextMenuStrip = cms;
        }

        // Saves the statistics grid as CSV (all columns, rows in their shown order).
        private void BtnExport3_Click(object? sender, EventArgs e)
        {
            // Checks evaluation mode again, even though the button is disabled in that mode.
            if (IsEvaluationMode) { NotifyEgressBlocked(Lang.T("Export")); return; }
            if (_grid3.Rows.Count == 0)
            {
                MessageBox.Show(Lang.T("No statistics to export. Fetch data first."), "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The default file name carries a local timestamp, such as
            // Statistics_20240101_093000.csv.
            using var dlg = new SaveFileDialog { Filter = "CSV files|*.csv", FileName = $"Statistics_{DateTime.Now:yyyyMMdd_HHmmss}.csv" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // Every field is quoted, and embedded quotes are doubled, so He said "hi" becomes "He
            // said ""hi""". Null becomes an empty quoted field.
            static string Q(string v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";
            var sb = new System.Text.StringBuilder();
            // Only visible columns are written, in their on-screen DisplayIndex order, so the CSV
            // columns match what is shown.
            var cols = _grid3.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
            sb.AppendLine(string.Join(",", cols.Select(c => Q(c.HeaderText))));
            foreach (DataGridViewRow row in _grid3.Rows)
                sb.AppendLine(string.Join(",", cols.Select(c => Q(row.Cells[c.Index].Value?.ToString() ?? ""))));
            try
            {
                // Encoding.UTF8 writes a byte-order mark at the start of the file.
                System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                _statusLabel.Text = Lang.T("Exported {0} row(s) → {1}", new object[] { _grid3.Rows.Count, System.IO.Path.GetFileName(dlg.FileName) });
            }
            catch (Exception ex)
            {
                // Any write failure is reported in a message box; the status label is then left
                // unchanged.
                MessageBox.Show("Export failed:\n" + ex.Message, "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
