/*
 * Shows a modal WinForms dialog for finding one AD principal by partial name. Each search runs
 * LdapService.SearchForPrincipal on a worker thread and lists every returned (display, sam, type,
 * dn) tuple as a row, storing the tuple in the row's Tag. Selecting exactly one row enables
 * Select. When the dialog closes with OK, OnFormClosing copies that row's tuple into the Selected*
 * properties, which the caller reads after ShowDialog returns.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Services;

namespace Lordalin.Views;

/// <summary>
/// Modal picker that searches AD for users / computers / groups and returns
/// a single selected AD principal.
/// </summary>
internal sealed class AdPrincipalPickerDialog : Form
{
    /// <summary>
    /// These stay null unless the dialog closed with OK while one row was selected.
    /// </summary>
    public string? SelectedName { get; private set; }
    public string? SelectedDisplayName { get; private set; }
    public string? SelectedDn { get; private set; }
    public string? SelectedType { get; private set; }

    private readonly TextBox _txt = new() { PlaceholderText = "Name (partial ok)", Width = 420 };
    private readonly Button  _btnSearch = new() { Text = "Search", Width = 90, Height = 26 };
    private readonly ListView _lsv = new() { View = View.Details, FullRowSelect = true, GridLines = true, MultiSelect = false, Dock = DockStyle.Fill };
    private readonly Label   _hint = new() { AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), ForeColor = Color.FromArgb(110, 110, 130) };
    /// <summary>
    /// Because DialogResult is OK, clicking this button starts closing the form, and OnFormClosing
    /// then checks the selection.
    /// </summary>
    private readonly Button  _btnOk = new() { Text = "Select", Width = 90, Height = 30, Enabled = false, DialogResult = DialogResult.OK };
    private readonly Button  _btnCancel = new() { Text = "Cancel", Width = 90, Height = 30, DialogResult = DialogResult.Cancel };

    public AdPrincipalPickerDialog()
    {
        Text = "Select AD Principal (user / computer / group)";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(720, 480);
        MinimumSize = new Size(560, 380);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new Font("Segoe UI", 9.5f);
        // While the text box has focus, ProcessCmdKey takes Enter first, so Enter searches instead
        // of pressing Select.
        AcceptButton = _btnOk;
        CancelButton = _btnCancel;

        var top = new Panel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(8) };
        _txt.Location = new Point(8, 14);
        _btnSearch.Location = new Point(438, 13);
        _hint.Location = new Point(10, 42);
        _hint.Text = "Type a name and press Enter or click Search. Users, computers (servers), and groups are all returned.";
        top.Controls.AddRange(new Control[] { _txt, _btnSearch, _hint });

        _lsv.Columns.Add("Name",            200);
        _lsv.Columns.Add("Type",             90);
        _lsv.Columns.Add("sAMAccountName",  160);
        _lsv.Columns.Add("DN",              220);
        _lsv.SelectedIndexChanged += (_, _) => _btnOk.Enabled = _lsv.SelectedItems.Count == 1;
        // Double-click goes through the OK button, so it uses the same close path and the same
        // capture in OnFormClosing.
        _lsv.DoubleClick         += (_, _) => { if (_lsv.SelectedItems.Count == 1) _btnOk.PerformClick(); };

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = Color.FromArgb(245, 247, 252) };
        footer.Resize += (_, _) =>
        {
            // This centres the buttons in the footer: (48 - 30) / 2 gives y = 9. Cancel sits 12 px
            // from the right edge, with OK 12 px to its left.
            int btnY = (footer.Height - 30) / 2;
            _btnOk.Location     = new Point(footer.Width - _btnOk.Width - _btnCancel.Width - 24, btnY);
            _btnCancel.Location = new Point(footer.Width - _btnCancel.Width - 12,               btnY);
        };
        footer.Controls.AddRange(new Control[] { _btnOk, _btnCancel });

        // Adding the list first lets the Top and Bottom panels dock first, so the Fill list gets
        // only the space between them.
        Controls.Add(_lsv);
        Controls.Add(top);
        Controls.Add(footer);

        _btnSearch.Click += async (_, _) => await SearchAsync();
        Shown += (_, _) => _txt.Focus();

        if (MainForm.IsDarkMode) MainForm.ApplyDarkModeWalk(this);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Enter && _txt.Focused)
        {
            // The task is not awaited because SearchAsync catches and shows its own errors.
            // Returning true stops Enter from reaching AcceptButton.
            _ = SearchAsync();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private async Task SearchAsync()
    {
        string q = _txt.Text.Trim();
        if (q.Length == 0) { _hint.Text = "Enter a name first."; return; }
        // Old results are cleared before the search, so a failed search leaves the list empty.
        _lsv.Items.Clear();
        _btnSearch.Enabled = false;
        _hint.Text = "Searching…";
        try
        {
            // The LDAP call runs off the UI thread. The await then resumes on the UI thread, so
            // the controls below can be updated directly.
            var matches = await Task.Run(() => LdapService.SearchForPrincipal(q));
            // The dialog may have closed while the search ran. In that case the results are
            // dropped and no disposed control is touched.
            if (IsDisposed || Disposing) return;
            foreach (var (display, sam, type, dn) in matches)
            {
                // A blank display name falls back to sAMAccountName for the label only. The Tag
                // keeps the blank value, so SelectedDisplayName can be blank.
                string displayLabel = string.IsNullOrWhiteSpace(display) ? sam : display;
                var it = new ListViewItem(displayLabel) { Tag = (display, sam, type, dn) };
                it.SubItems.Add(type);
                it.SubItems.Add(sam);
                it.SubItems.Add(dn);
                _lsv.Items.Add(it);
            }
            // For example, 3 results give "3 matches."
            _hint.Text = matches.Count switch { 0 => "No matches.", 1 => "1 match.", _ => $"{matches.Count} matches." };
        }
        catch (Exception ex)
        {
            if (!IsDisposed) _hint.Text = "Search failed: " + ex.Message;
        }
        finally
        {
            if (!IsDisposed) _btnSearch.Enabled = true;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // If DialogResult is OK, capture the chosen principal before the
        // dialog closes so the caller can read SelectedName/etc after
        // ShowDialog returns. Without a selection the dialog stays open.
        if (DialogResult == DialogResult.OK)
        {
            if (_lsv.SelectedItems.Count == 1 && _lsv.SelectedItems[0].Tag is ValueTuple<string, string, string, string> t)
            {
                (SelectedDisplayName, SelectedName, SelectedType, SelectedDn) = t;
            }
            else
            {
                // Cancelling the close keeps the dialog open when OK was pressed without one valid
                // row.
                e.Cancel = true;
                return;
            }
        }
        base.OnFormClosing(e);
    }
}
