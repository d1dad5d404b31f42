using System.DirectoryServices;
using System.Drawing;
using System.Runtime.InteropServices;
using Lordalin.Services;

namespace Lordalin.Views;

/// <summary>
/// Modal dialog for picking an AD group safely. Offers two operator
/// entry points: typing a name pattern with `*`-style wildcards
/// (default), or drilling the tree to a leaf group. Both produce the
/// same outcome shape — a name string and a DN.
///
/// Public surface is intentionally narrow: caller instantiates, calls
/// ShowDialog, checks DialogResult, then reads SelectedGroupName
/// and SelectedGroupDn. No state outside the dialog instance survives
/// beyond what those properties hold.
/// </summary>
internal sealed class AdGroupPickerDialog : Form
{
    private readonly TabControl _tabs;
    private readonly Button     _btnOk;
    private readonly Button     _btnCancel;
    private readonly CheckBox   _chkAlsoOther;

    // Search tab controls
    private readonly TextBox    _txtSearch;
    private readonly Button     _btnSearch;
    private readonly ListView   _lsvResults;
    private readonly Label      _lblSearchHint;

    // Browse tab controls
    private readonly TreeView   _tree;
    private readonly Label      _lblBrowseStatus;

    /// <summary>Which side is initiating the picker, so the "also apply
    /// to other side" checkbox label can be context-aware.</summary>
    private readonly PermissionSide _initiatingSide;

    /// <summary>samAccountName of the chosen group (e.g. "AG-CA-ENROLL-USERS-MACHINE").
    /// Null when the dialog is dismissed without selecting.</summary>
    public string? SelectedGroupName { get; private set; }

    /// <summary>Distinguished name for the chosen group.</summary>
    public string? SelectedGroupDn { get; private set; }

    /// <summary>True if the operator checked the "also apply to other
    /// side" affordance.</summary>
    public bool AlsoApplyToOther { get; private set; }

    /// <summary>
    /// The parameterless form behaves as if the Enroll side started the picker.
    /// </summary>
    public AdGroupPickerDialog() : this(PermissionSide.Enroll) { }

    public AdGroupPickerDialog(PermissionSide initiatingSide)
    {
        _tabs               = new TabControl { Dock = DockStyle.Fill };
        _btnOk              = new Button { Text = "Add", Width = 90, Height = 30, Enabled = false, DialogResult = DialogResult.OK };
        _btnCancel          = new Button { Text = "Cancel", Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
        _chkAlsoOther       = new CheckBox { Width = 280, Height = 22, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 8.5F) };
        _txtSearch          = new TextBox { PlaceholderText = "Group name — wildcards: cn / *cn / cn* / *cn* / c*n", Width = 460 };
        _btnSearch          = new Button { Text = "Search", Width = 90, Height = 26 };
        _lsvResults         = new ListView { View = View.Details, FullRowSelect = true, GridLines = true, MultiSelect = false, Dock = DockStyle.Fill };
        _lblSearchHint      = new Label { AutoSize = true, Font = new Font("Segoe UI", 8.5F, FontStyle.Italic), ForeColor = Color.FromArgb(110, 110, 130) };
        _tree               = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
        _lblBrowseStatus    = new Label { Dock = DockStyle.Bottom, Height = 22, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 8.5F, FontStyle.Italic), ForeColor = Color.FromArgb(110, 110, 130) };

        _initiatingSide = initiatingSide;
        // The checkbox offers the opposite permission to the initiating side, so checking it means
        // the group gets both Enroll and Autoenroll.
        _chkAlsoOther.Text  = initiatingSide == PermissionSide.Enroll
            ? "Also grant Autoenroll to this group"
            : "Also grant Enroll to this group";

        // Text intentionally generic — caller knows which side they're
        // adding permission for. We don't disclose the role here.
        Text                = "Select AD Group";
        StartPosition       = FormStartPosition.CenterParent;
        Size                = new Size(720, 520);
        MinimumSize         = new Size(560, 420);
        FormBorderStyle     = FormBorderStyle.Sizable;
        MaximizeBox         = false;
        MinimizeBox         = false;
        Font                = new Font("Segoe UI", 9.5F);
        AcceptButton        = _btnOk;
        CancelButton        = _btnCancel;

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = Color.FromArgb(245, 247, 252) };
        footer.Controls.Add(_btnOk);
        footer.Controls.Add(_btnCancel);
        footer.Controls.Add(_chkAlsoOther);
        footer.Resize += (_, _) =>
        {
            // The value 30 is the button height, so the buttons are vertically centred. With a
            // 48px footer, y is 9 and the 22px-tall checkbox sits at 13, which is also centred.
            int y = (footer.Height - 30) / 2;
            // The value 24 covers two 12px gaps: one between Add and Cancel, and one between
            // Cancel and the right edge.
            _btnOk.Location     = new Point(footer.Width - _btnOk.Width - _btnCancel.Width - 24, y);
            _btnCancel.Location = new Point(footer.Width - _btnCancel.Width - 12, y);
            _chkAlsoOther.Location = new Point(12, y + 4);
        };

        var tabSearch = new TabPage("Search");
        var tabBrowse = new TabPage("Browse");
        _tabs.TabPages.Add(tabSearch);
        _tabs.TabPages.Add(tabBrowse);

        BuildSearchTab(tabSearch);
        BuildBrowseTab(tabBrowse);

        // Controls added later dock first, so the footer claims the bottom strip and the
        // Fill-docked tabs take the rest. The same order applies to the list and panel, and to the
        // tree and status label.
        Controls.Add(_tabs);
        Controls.Add(footer);

        // Focus the search field once the form is shown so the operator
        // can type immediately without clicking — small UX win that
        // adds up over many uses.
        Shown += (_, _) => _txtSearch.Focus();

        // The dark-mode walk runs after every control is added so that all of them are restyled.
        if (MainForm.IsDarkMode)
            MainForm.ApplyDarkModeWalk(this);
    }

    /// <summary>Intercept Enter while the search tab is focused so the
    /// operator can press Enter to run the search, then Enter again
    /// to accept the highlighted result. AcceptButton is set to the
    /// Add button so Enter-with-no-search still commits; the
    /// ProcessCmdKey override only fires when _txtSearch has focus,
    /// running the query in that branch instead.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Enter in the search box runs the query and is consumed here, so AcceptButton never sees
        // it and the dialog cannot close with Add before a result is chosen. The task is not
        // awaited because RunSearchAsync catches its own exceptions and reports them in the hint
        // label.
        if (keyData == Keys.Return && _txtSearch.Focused)
        {
            _ = RunSearchAsync(_txtSearch.Text);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void BuildSearchTab(TabPage tp)
    {
        var searchPanel = new Panel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(8) };
        _txtSearch.Location = new Point(8, 14);
        _btnSearch.Location = new Point(478, 13);
        _lblSearchHint.Location = new Point(10, 42);
        _lblSearchHint.Text = "Enter, then click Search. Wildcards in your text are passed through to LDAP.";
        searchPanel.Controls.Add(_txtSearch);
        searchPanel.Controls.Add(_btnSearch);
        searchPanel.Controls.Add(_lblSearchHint);

        _lsvResults.Columns.Add("Name",        180);
        _lsvResults.Columns.Add("Description", 240);
        _lsvResults.Columns.Add("DN",          240);
        _lsvResults.SelectedIndexChanged += (_, _) => UpdateOkState();
        _lsvResults.DoubleClick += (_, _) =>
        {
            // Rows built by RunSearchAsync carry a (name, dn) tuple in Tag. Only such a row may
            // commit, and OnFormClosing reads the same tuple back.
            if (_lsvResults.SelectedItems.Count == 1 && _lsvResults.SelectedItems[0].Tag is (string _, string _))
                _btnOk.PerformClick();
        };

        _btnSearch.Click += async (_, _) => await RunSearchAsync(_txtSearch.Text);

        tp.Controls.Add(_lsvResults);
        tp.Controls.Add(searchPanel);
    }

    private async Task RunSearchAsync(string raw)
    {
        // Input is trimmed, so whitespace-only text counts as empty and no LDAP query is sent.
        var pattern = (raw ?? "").Trim();
        if (string.IsNullOrEmpty(pattern))
        {
            _lblSearchHint.Text = "Enter a name pattern first.";
            return;
        }

        // Clearing the list before the await, and calling UpdateOkState in finally, keeps Add
        // disabled while results are stale or being replaced.
        _lsvResults.Items.Clear();
        _btnSearch.Enabled = false;
        _lblSearchHint.Text = "Searching…";

        try
        {
            // LDAP query runs on a background thread so the dialog doesn't
            // freeze when the AD is slow. The DirectorySearcher API
            // itself is synchronous; the Task wrapper is just to
            // dispatch.
            var results = await Task.Run(() => SearchAdGroups(pattern));
            foreach (var (name, desc, dn) in results)
            {
                var item = new ListViewItem(name) { Tag = (name, dn) };
                item.SubItems.Add(desc ?? "");
                item.SubItems.Add(dn);
                _lsvResults.Items.Add(item);
            }
            _lblSearchHint.Text = results.Count switch
            {
                0 => "No matches — adjust the pattern (try wrapping in '*').",
                1 => "1 match.",
                _ => $"{results.Count} matches.",
            };
        }
        catch (Exception ex)
        {
            _lblSearchHint.Text = "Search failed: " + ex.GetType().Name + ": " + ex.Message;
            AppLogger.Verbose($"AdGroupPickerDialog search failed for '{pattern}': {ex}");
        }
        finally
        {
            // The Search button is re-enabled on every path, including failure, so the operator
            // can retry.
            _btnSearch.Enabled = true;
            UpdateOkState();
        }
    }

    /// <summary>Sync LDAP query against the domain naming context.
    /// `*` wildcards in the pattern are passed through to the LDAP
    /// filter so admins can use AD-native shorthand. We deliberately
    /// don't escape the `*` characters the admin typed but do escape
    /// LDAP filter metacharacters in their input.</summary>
    private static List<(string Name, string? Desc, string Dn)> SearchAdGroups(string pattern)
    {
        // Escape the basic LDAP filter metachars (RFC 4515): * is NOT
        // escaped because we want it to act as a wildcard. (, ), \, \0
        // get escaped.
        string EscapeFilterText(string s) => s
            .Replace("\\", "\\5c")
            .Replace("(",  "\\28")
            .Replace(")",  "\\29")
            .Replace("\0", "\\00");

        // Backslash is escaped first so the backslashes added for the other characters are not
        // escaped again. For example, "a(b*" becomes "a\28b*" and the trailing * stays a wildcard.
        var escaped = EscapeFilterText(pattern);
        var filter = "(&(objectClass=group)(samAccountName=" + escaped + "))";

        var list = new List<(string, string?, string)>();
        try
        {
            using var root     = new DirectoryEntry("LDAP://RootDSE");
            var dn             = root.Properties["defaultNamingContext"].Value as string;
            if (string.IsNullOrEmpty(dn))
                throw new InvalidOperationException(
                    "This host is not domain-joined (no defaultNamingContext).");
            using var start    = new DirectoryEntry("LDAP://" + dn);
            using var searcher = new DirectorySearcher(start)
            {
                Filter     = filter,
                SearchScope = SearchScope.Subtree,
                PageSize   = 500,
                SizeLimit  = 500,
            };
            searcher.PropertiesToLoad.Add("samAccountName");
            searcher.PropertiesToLoad.Add("description");
            searcher.PropertiesToLoad.Add("distinguishedName");
            using var res      = searcher.FindAll();
            foreach (System.DirectoryServices.SearchResult r in res)
            {
                // Entries without a samAccountName are dropped, so every listed row has a
                // non-empty name. The DN can still be empty if the attribute was not returned.
                var name = (r.Properties["samAccountName"].Count  > 0 ? r.Properties["samAccountName"][0]?.ToString()  : null) ?? "";
                var desc = r.Properties["description"].Count      > 0 ? r.Properties["description"][0]?.ToString()      : null;
                var dnv  = (r.Properties["distinguishedName"].Count > 0 ? r.Properties["distinguishedName"][0]?.ToString() : null) ?? "";
                if (!string.IsNullOrEmpty(name))
                    list.Add((name, desc, dnv));
            }
        }
        catch (COMException ex)
        {
            // COMException is rewrapped so RunSearchAsync shows one readable message. Its
            // catch-all would also handle the raw exception.
            throw new InvalidOperationException(
                "AD search failed: " + ex.Message, ex);
        }
        // Sort alphabetically by name for predictable result order.
        return list.OrderBy(t => t.Item1, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // ================================================================
    //  Browse tab — lazy-loading TreeView
    // ================================================================

    /// <summary>Node payload — distinguishing group from OU/container lets
    /// the OK button enable only on true group leaves.</summary>
    private sealed record BrowseNodeData(string Dn, bool IsGroup, bool ChildrenLoaded, string? SamAccountName);

    private void BuildBrowseTab(TabPage tp)
    {
        _tree.BeforeExpand += Tree_BeforeExpand;
        _tree.AfterSelect   += (_, _) => UpdateOkState();
        _tree.NodeMouseDoubleClick += (_, e) =>
        {
            if (e.Node?.Tag is BrowseNodeData d && d.IsGroup)
                _btnOk.PerformClick();
        };

        tp.Controls.Add(_tree);
        tp.Controls.Add(_lblBrowseStatus);

        // Populate root on first show so the operator sees the domain
        // tree without having to search first.
        Shown += (_, _) => TryPopulateRoot();
    }

    private void TryPopulateRoot()
    {
        // This guard stops a second Shown event from adding a second root node.
        if (_tree.Nodes.Count > 0)
            return;

        try
        {
            using var root = new DirectoryEntry("LDAP://RootDSE");
            var dn = root.Properties["defaultNamingContext"].Value as string;
            if (string.IsNullOrEmpty(dn))
            {
                _lblBrowseStatus.Text = "This host is not domain-joined — Browse is unavailable. Use Search instead.";
                return;
            }

            var rootNode = new TreeNode(dn) { Tag = new BrowseNodeData(dn, false, false, null) };
            // The placeholder gives the root an expand glyph. Its string Tag is not
            // BrowseNodeData, so Tree_BeforeExpand ignores it and selecting it never enables Add.
            rootNode.Nodes.Add(new TreeNode("Loading…") { Tag = "loading" });
            _tree.Nodes.Add(rootNode);
            // Expanding raises BeforeExpand, which loads the first level synchronously on the UI
            // thread while the form is being shown.
            rootNode.Expand();
            _lblBrowseStatus.Text = "Click an OU to expand. Group leaves are selectable.";
        }
        catch (Exception ex)
        {
            _lblBrowseStatus.Text = "Browse unavailable: " + ex.GetType().Name + ": " + ex.Message;
            AppLogger.Verbose($"AdGroupPickerDialog browse init failed: {ex}");
        }
    }

    private void Tree_BeforeExpand(object? sender, TreeViewCancelEventArgs e)
    {
        // Placeholder, "(empty)" and error nodes carry no BrowseNodeData, so expanding or
        // selecting them does nothing.
        if (e.Node?.Tag is not BrowseNodeData data)
            return;
        if (data.ChildrenLoaded)
            return;

        // Lazy-load: enumerate immediate children (OUs, containers, groups).
        // objectClass in (organizationalUnit, container, group) is the
        // shape we render. Anything else (computers, contacts, etc.) is
        // filtered out — operators pick groups, not person entries.
        e.Node.Nodes.Clear();
        try
        {
            using var parent   = new DirectoryEntry("LDAP://" + data.Dn);
            using var searcher = new DirectorySearcher(parent)
            {
                Filter     = "(|(objectClass=organizationalUnit)(objectClass=container)(objectClass=group))",
                SearchScope = SearchScope.OneLevel,
                PageSize   = 500,
            };
            searcher.PropertiesToLoad.Add("ou");
            searcher.PropertiesToLoad.Add("cn");
            searcher.PropertiesToLoad.Add("samAccountName");
            searcher.PropertiesToLoad.Add("distinguishedName");
            searcher.PropertiesToLoad.Add("objectClass");

            using var res = searcher.FindAll();
            var sorted = new List<TreeNode>();
            foreach (System.DirectoryServices.SearchResult r in res)
            {
                // objectClass is multi-valued on most objects (top + actual
                // class). 'group' lookups need case-insensitive check.
                var classVal = r.Properties["objectClass"];
                bool isGroup = false;
                for (int i = 0; i < classVal.Count; i++)
                {
                    // The match stops at the first "group" value, since objectClass lists the
                    // whole class chain and may include "top".
                    if (string.Equals(classVal[i]?.ToString(), "group", StringComparison.OrdinalIgnoreCase))
                    {
                        isGroup = true;
                        break;
                    }
                }

                var dn   = r.Properties["distinguishedName"].Count > 0 ? r.Properties["distinguishedName"][0]?.ToString() ?? "" : "";
                // The display name comes from ou for OUs, otherwise cn, and falls back to the DN
                // when neither is present.
                var name = r.Properties["ou"].Count > 0 ? r.Properties["ou"][0]?.ToString() : (r.Properties["cn"].Count > 0 ? r.Properties["cn"][0]?.ToString() : dn);
                var sam  = r.Properties["samAccountName"].Count > 0 ? r.Properties["samAccountName"][0]?.ToString() : null;

                var node = new TreeNode((isGroup ? "👥 " : "📁 ") + (name ?? ""))
                {
                    Tag = new BrowseNodeData(dn, isGroup, ChildrenLoaded: isGroup, SamAccountName: sam)
                };
                // Placeholder so OU/container nodes show an expand glyph
                // before children are loaded.
                if (!isGroup)
                    node.Nodes.Add(new TreeNode("Loading…") { Tag = "loading" });
                sorted.Add(node);
            }

            // Sort OUs first, then alphabetical within each category.
            sorted.Sort((a, b) =>
            {
                var aGroup = (a.Tag as BrowseNodeData)?.IsGroup ?? false;
                var bGroup = (b.Tag as BrowseNodeData)?.IsGroup ?? false;
                // A non-group sorts before a group, and nodes of the same kind are compared by
                // display text, which includes the icon prefix.
                if (aGroup != bGroup) return aGroup ? 1 : -1; // OUs first
                return string.Compare(a.Text, b.Text, StringComparison.OrdinalIgnoreCase);
            });

            foreach (var n in sorted)
                e.Node.Nodes.Add(n);

            // Empty parent OU → show an "(empty)" marker instead.
            if (sorted.Count == 0)
                e.Node.Nodes.Add(new TreeNode("(empty)") { ForeColor = Color.Gray });

            // Tag is a record, so the loaded flag is set by replacing it with a copy, not by
            // mutating it.
            e.Node.Tag = data with { ChildrenLoaded = true };
        }
        catch (Exception ex)
        {
            e.Node.Nodes.Add(new TreeNode("(error: " + ex.Message + ")") { ForeColor = Color.IndianRed });
            AppLogger.Verbose($"AdGroupPickerDialog expand failed for '{data.Dn}': {ex}");
        }
    }

    private void UpdateOkState()
    {
        // Search tab: enable Add only when a single row is selected.
        if (_tabs.SelectedTab?.Text == "Search")
        {
            _btnOk.Enabled = _lsvResults.SelectedItems.Count == 1
                          && _lsvResults.SelectedItems[0].Tag is (string _, string _);
            return;
        }
        // Browse tab: enable Add only when a group leaf is selected.
        if (_tabs.SelectedTab?.Text == "Browse")
        {
            _btnOk.Enabled = _tree.SelectedNode?.Tag is BrowseNodeData d && d.IsGroup;
            return;
        }
        _btnOk.Enabled = false;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (DialogResult == DialogResult.OK)
        {
            string? name = null, dn = null;
            switch (_tabs.SelectedTab?.Text)
            {
                case "Search":
                    if (_lsvResults.SelectedItems.Count == 1
                        && _lsvResults.SelectedItems[0].Tag is (string n, string d))
                    { name = n; dn = d; }
                    break;
                case "Browse":
                    if (_tree.SelectedNode?.Tag is BrowseNodeData bd && bd.IsGroup)
                    { name = bd.SamAccountName ?? bd.Dn; dn = bd.Dn; }
                    break;
            }

            // Setting e.Cancel keeps the dialog open, and the Selected* properties stay unset
            // because they are only assigned below.
            if (name is null || dn is null)
            {
                // No selection — block dialog close silently. The host
                // form is responsible for showing the operator whatever
                // hint they need.
                e.Cancel = true;
                return;
            }

            SelectedGroupName = name;
            SelectedGroupDn   = dn;
            // The checkbox is read only on an OK close, so Cancel always leaves AlsoApplyToOther
            // false.
            AlsoApplyToOther  = _chkAlsoOther.Checked;
        }
        base.OnFormClosing(e);
    }

    /// <summary>Whether the operator's initiating side is "Enroll" or
    /// "Autoenroll". The picker dialog tailors its copy to the side so
    /// it's clear what they're granting.</summary>
    public enum PermissionSide
    {
        Enroll,        // admin currently granting Enroll rights
        Autoenroll,    // admin currently granting Autoenroll rights
    }
}
