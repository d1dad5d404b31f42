/*
 * Reads and edits registry values under HKLM on the local or a remote server from a WinForms grid.
 * LoadRegistryValuesAsync reads a selected tree node's key on a pool thread and fills the grid,
 * and a generation counter drops results from loads that a newer selection has overtaken. Two edit
 * dialogs show the value, parse the typed text through ParseRegistryInput and pass the result to
 * DoCommitRegistryChangeAsync with a callback that rewrites the grid row. The MSCEP path writes
 * the value itself after a confirmation and a TOTP check, then restarts IIS through IisManager,
 * logs an audit entry and re-reads the value.
 */
using System.Collections.Concurrent;
using System.DirectoryServices.Protocols;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Lordalin.Models;
using Lordalin.Services;
using Microsoft.Win32;
namespace Lordalin;

public partial class MainForm : Form
{
    /// <summary>Restarts IIS (the W3SVC service) on a server through sc.exe; the local machine
    /// gets no \\server argument.</summary>
    private static class IisManager
    {
        /// <summary>
        /// Returns (true, "") when the sc start call exits with code 0, otherwise false plus the
        /// start output lines joined by newlines. A server name equal to the machine name, compared
        /// case-insensitively, drops the host argument, so "SRV01" on SRV01 runs "sc.exe start
        /// W3SVC" instead of "sc.exe \\SRV01 start W3SVC".
        /// </summary>
        internal static (bool Ok, string Error) Restart(string server)
        {
            var host = string.Equals(server, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ? null : @"\\" + server;
            // The host argument goes before the verb, which is the order sc.exe expects for a
            // remote machine.
            string[] Args(string verb) => host == null ? new[] { verb, "W3SVC" } : new[] { host, verb, "W3SVC" };
            // The stop result is not checked; a short pause lets the service reach Stopped.
            Lordalin.Helpers.ProcessHelper.RunProcess("sc.exe", Args("stop"), timeoutMs: 15000);
            // This blocks the calling thread for two seconds; the MSCEP path calls Restart inside
            // Task.Run, so the UI thread is not held.
            Thread.Sleep(2000);
            var (code, output) = Lordalin.Helpers.ProcessHelper.RunProcess("sc.exe", Args("start"), timeoutMs: 20000);
            return code == 0 ? (true, "") : (false, string.Join(Environment.NewLine, output));
        }
    }

    // -----------------------------------------------------------------------
    // Load registry values for a tree node
    // -----------------------------------------------------------------------
    private int _registryLoadGeneration;

    /// <summary>
    /// The node tag must be a (server, keyPath) tuple. Each call bumps the generation counter
    /// before it awaits, and the grid is only filled if no later call has bumped it again, so fast
    /// clicks through the tree show only the last node's values. A failed read becomes a single
    /// "(error)" row carrying the exception message.
    /// </summary>
    private async Task LoadRegistryValuesAsync(TreeNode node)
    {
        // A string tag that begins with "offline:" ends the load before the label or grid is
        // touched, so both keep their previous content.
        if (node.Tag is string tagStr
            && tagStr.StartsWith("offline:", StringComparison.Ordinal))
            return;

        // Any tag that is not a two-string tuple also returns early, leaving label and grid
        // unchanged.
        if (node.Tag is not (string server, string keyPath))
            return;

        // Update the path label
        int lastSlash = keyPath.LastIndexOf('\\');
        // For keyPath "SYSTEM\Services\CertSvc" on server "ca1", the plain prefix is "
        // \\ca1\HKLM\SYSTEM\Services\" and "CertSvc" is drawn in bold. A top-level key with no
        // backslash puts the whole path in bold.
        if (lastSlash >= 0)
        {
            string parentPath = keyPath[..lastSlash];
            string nodeName  = keyPath[(lastSlash + 1)..];
            SetRegistryPathLabel($"  \\\\{server}\\HKLM\\{parentPath}\\", nodeName);
        }
        else
            SetRegistryPathLabel($"  \\\\{server}\\HKLM\\", keyPath);

        // The counter is incremented and the grid is cleared before the await, and this captured
        // value is compared after it returns.
        int generation = ++_registryLoadGeneration;
        _lvRegistryValues.Rows.Clear();

        try
        {
            // Registry I/O runs on the thread pool. OpenRemoteBaseKey is used even when the server
            // is the local machine, and the subkey is opened read-only. A missing or inaccessible
            // subkey throws, and the catch below turns that into the error row.
            var values = await Task.Run(() =>
            {
                var results = new List<(string name, string type, string value)>();
                using var baseKey    = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server);
                using var subKey     = baseKey.OpenSubKey(keyPath, false)
                                     ?? throw new Exception("Key not found or access denied.");

                foreach (string valueName in subKey.GetValueNames())
                {
                    // The unnamed default value comes back as an empty name. It is shown as
                    // "(Default)", and both edit dialogs map that text back to "" before writing.
                    string displayName = string.IsNullOrEmpty(valueName) ? "(Default)" : valueName;
                    RegistryValueKind kind = subKey.GetValueKind(valueName);
                    object? val            = subKey.GetValue(valueName);
                    string  typeStr        = kind.ToString();
                    // Binary bytes become hyphenated hex such as "01-A0-FF". MultiString entries
                    // are joined with "\n". Every other kind uses ToString, so a DWord shows as
                    // plain decimal, and a null value becomes "".
                    string  formatted      =
                        kind == RegistryValueKind.Binary           && val is byte[] b ? BitConverter.ToString(b)
                      : kind == RegistryValueKind.MultiString      && val is string[] arr ? string.Join("\n", arr)
                      : (val?.ToString() ?? "");
                    results.Add((displayName, typeStr, formatted));
                }
                return results;
            });

            // A newer load has already cleared the grid for another node, so these stale results
            // are discarded.
            if (generation != _registryLoadGeneration)
                return;

            foreach (var (name, type, val) in values)
            {
                int rowIdx = _lvRegistryValues.Rows.Add(name, type, val);
                // Multi-line MultiString rows are made taller: three entries give 3 * 19 + 6 = 63
                // pixels. A single entry keeps the default row height.
                if (type == "MultiString")
                {
                    int lines = val.Count(c => c == '\n') + 1;
                    if (lines > 1)
                        _lvRegistryValues.Rows[rowIdx].Height = lines * 19 + 6;
                }
            }
        }
        catch (Exception ex)
        {
            // An error from a stale load is dropped so it cannot land in another node's grid.
            if (generation == _registryLoadGeneration)
                _lvRegistryValues.Rows.Add("(error)", "", ex.Message);
        }
    }

    /// <summary>
    /// The rich text box is cleared, then the font and colour are set before each AppendText, so
    /// the prefix is grey italic and the node name bold blue. A null or empty boldNode leaves only
    /// the prefix.
    /// </summary>
    private void SetRegistryPathLabel(string prefix, string? boldNode = null)
    {
        _lblRegistryPath.Clear();
        _lblRegistryPath.SelectionFont  = new Font("Segoe UI", 8.5f, FontStyle.Italic);
        _lblRegistryPath.SelectionColor = Color.FromArgb(90, 90, 120);
        _lblRegistryPath.AppendText(prefix);

        if (!string.IsNullOrEmpty(boldNode))
        {
            _lblRegistryPath.SelectionFont  = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _lblRegistryPath.SelectionColor = Color.FromArgb(20, 50, 110);
            _lblRegistryPath.AppendText(boldNode);
        }
    }

    // -----------------------------------------------------------------------
    // Inline registry edit dialog
    // -----------------------------------------------------------------------
    private void ShowRegistryEditDialog(DataGridViewRow row)
    {
        // The server and key come from the selected tree node's tag, not from the row. With no
        // selected node, or a tag of another shape, no dialog opens.
        if (_tvRegistryKeys.SelectedNode?.Tag is not (string regSrv, string regKey))
            return;

        string rawName  = row.Cells["RegName"].Value?.ToString() ?? "";
        string regType  = row.Cells["RegType"].Value?.ToString() ?? "String";
        string fullVal  = row.Cells["RegValue"].Value?.ToString() ?? "";

        // Value name without parenthesis and braces
        string regShortName = rawName.TrimStart('(').TrimEnd(')');

        // Certutil reference for comparison
        CaRegistryReference().TryGetValue(regShortName, out var info);
        // The lookup key is the value name with all leading '(' and trailing ')' removed, so
        // "(Default)" becomes "Default". On a miss the out tuple stays default, Item2 is null and
        // no reference box is shown. For DWord and QWord, the next statement takes the text inside
        // the first parentheses: "0 (0x0)" yields "0x0", which ParseRegistryInput reads as hex. A
        // plain "5" has no parentheses and stays as it is.
        string certutilRef = info.Item2 ?? "";

        // Value to be shown in the edit box.
        // For DWord/QWord strip certsrv annotations (e.g. "0 (0x0)" → "0").
        // For all other types edit the full formatted value.
        string editInitial = (regType == "DWord" || regType == "QWord")
            ? new Regex(@"\(([^)]+)\)") is var rx && rx.Match(fullVal) is var m
              && m.Success && m.Groups[1].Value is { Length: > 0 } stripped
              ? stripped : fullVal
            : fullVal;

        var dlg = new Form
        {
            Text            = $"Edit — {regShortName}",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition   = FormStartPosition.CenterParent,
            MaximizeBox     = false,
            MinimizeBox     = false,
            ShowInTaskbar   = false,
            BackColor       = Color.FromArgb(240, 244, 252),
            Font            = new Font("Segoe UI", 9f),
        };

        // cy is the running top edge for each control that is added. Every block advances it, and
        // the final ClientSize is computed from it.
        int cy = 14;

        // Context info
        void AddInfoRow(string label, string value, bool bold = false)
        {
            // The label sits at x=16 and the value at x=118 on the same line, and each row
            // advances cy by 21 pixels.
            dlg.Controls.Add(new Label
            {
                Text = label, Location = new Point(16, cy), AutoSize = true,
                Font = bold ? new Font("Segoe UI", 9f, FontStyle.Bold) : dlg.Font,
                ForeColor = Color.FromArgb(90, 90, 120),
            });
            dlg.Controls.Add(new Label
            {
                Text = value, Location = new Point(118, cy), AutoSize = true,
                Font = new Font("Consolas", 8.5f),
                ForeColor = Color.FromArgb(20, 50, 110),
            });
            cy += 21;
        }

        AddInfoRow("Server:", $@"\\{regSrv}", bold: true);
        AddInfoRow("Key:",    regKey);
        AddInfoRow("Value:",  rawName, bold: true);
        AddInfoRow("Type:",   regType);
        // Adds a 6-pixel gap between the info rows and the reference or edit section.
        cy += 6;

        // Certutil reference
        if (!string.IsNullOrEmpty(certutilRef))
        {
            dlg.Controls.Add(new Label
            {
                Text      = "Certutil reference:",
                Location  = new Point(16, cy), AutoSize = true,
                ForeColor = Color.FromArgb(90, 90, 120),
            });
            cy += 18;
            // A reference containing a newline gets a 52-pixel multiline box, and any other
            // reference gets a 22-pixel single line.
            bool refMultiLine = certutilRef.Contains('\n');
            var refBox = new TextBox
            {
                Text       = certutilRef,
                Location   = new Point(16, cy),
                Size       = new Size(508, refMultiLine ? 52 : 22),
                Multiline  = refMultiLine, ReadOnly = true,
                BackColor  = Color.FromArgb(228, 233, 248), BorderStyle = BorderStyle.FixedSingle,
                Font       = new Font("Consolas", 8f),
                ForeColor  = Color.FromArgb(20, 50, 110),
            };
            dlg.Controls.Add(refBox);
            // Moves cy below the reference box plus a 10-pixel gap.
            cy += refBox.Height + 10;
        }

        // Current value edit box
        dlg.Controls.Add(new Label
        {
            Text = "New value:", Location = new Point(16, cy), AutoSize = true,
        });
        cy += 20;

        bool multiLine = regType == "MultiString";
        // MultiString boxes show at least three lines: five entries give 5 * 19 + 8 = 103 pixels,
        // and one entry still gives 3 * 19 + 8 = 65.
        int  boxLines  = multiLine
            ? Math.Max(3, editInitial.Count(c => c == '\n') + 1) : 1;
        var editBox = new TextBox
        {
            Text       = editInitial,
            Location   = new Point(16, cy),
            Size       = new Size(508, multiLine ? boxLines * 19 + 8 : 22),
            Multiline  = multiLine,
            ScrollBars = multiLine ? ScrollBars.Vertical : ScrollBars.None,
        };
        // The placeholder only appears while the box is empty, for example after the user clears
        // it.
        if (regType == "DWord")  editBox.PlaceholderText = "Decimal or 0x hex";
        dlg.Controls.Add(editBox);
        cy += editBox.Height + 8;

        // Buttons
        var btnPanel = new Panel
        {
            Dock = DockStyle.Bottom, Height = 48, BackColor = Color.FromArgb(220, 228, 244),
        };
        var btnCancel = MakeButton("  Cancel",   8,   ClrBtnGray, 90);
        var btnCommit = MakeButton("  Commit →", 106, Color.FromArgb(0, 112, 184), 110);
        // Setting DialogResult on a modal form closes it. AcceptButton and CancelButton below map
        // Enter and Esc to the same buttons.
        btnCancel.Click += (_, _) => dlg.DialogResult = DialogResult.Cancel;
        btnCommit.Click += (_, _) => dlg.DialogResult = DialogResult.OK;
        btnPanel.Controls.AddRange(new Control[] { btnCancel, btnCommit });
        dlg.Controls.Add(btnPanel);

        // The extra 52 pixels of height leave room for the 48-pixel button panel docked at the
        // bottom.
        dlg.ClientSize    = new Size(540, cy + 52);
        dlg.AcceptButton  = btnCommit;
        dlg.CancelButton  = btnCancel;

        // Dark mode is applied after every control is added, so the walk reaches all of them.
        if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);

        // Cancel, Esc or closing the window returns without parsing or writing anything.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // The text is trimmed first, so for MultiString any leading or trailing blank lines are
        // dropped before the split.
        string input = editBox.Text.Trim();
        object? newVal = ParseRegistryInput(input, regType, out string parseErr);
        // Null means the parse failed or the type is Binary. The warning is shown and nothing is
        // committed.
        if (newVal == null)
        {
            MessageBox.Show($"Invalid value for type {regType}:\n{parseErr}",
                            "Invalid Input", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The type text is parsed as a RegistryValueKind name, and any text that is not a member
        // name falls back to String.
        var kindEnum = Enum.TryParse<RegistryValueKind>(
            regType == "Binary" ? "Binary" : regType, out var kind) ? kind : RegistryValueKind.String;
        // "(Default)" maps back to the empty name that addresses the key's default value.
        string actualValueName = rawName == "(Default)" ? "" : rawName;

        // The callback receives the new type and value text. It updates the first grid row whose
        // name cell equals rawName and stops there.
        DoCommitRegistryChangeAsync(regSrv, regKey, actualValueName,
            rawName, kindEnum, newVal,
            (reg, val) =>
            {
                foreach (DataGridViewRow r in _lvRegistryValues.Rows)
                    if ((r.Cells["RegName"].Value?.ToString() ?? "") == rawName)
                    {
                        r.Cells["RegType"].Value  = reg;
                        r.Cells["RegValue"].Value = val;
                        break;
                    }
            });
    }

    // ================================================================
    // Inline registry edit — takes grid + treeView as parameters
    // ================================================================
    private void ShowInlineRegistryEditDialog(DataGridViewRow row, TreeView tv, string role = "CA")
    {
        // Same flow as ShowRegistryEditDialog, but the tree is passed in, the grid columns are
        // named "Name", "Type" and "Value", and the reference table depends on role. With no
        // selected node, or a tag of another shape, no dialog opens.
        if (tv.SelectedNode?.Tag is not (string srv, string key))
            return;

        string rawName  = row.Cells["Name"].Value?.ToString() ?? "";
        string regType  = row.Cells["Type"].Value?.ToString() ?? "String";
        string fullVal  = row.Cells["Value"].Value?.ToString() ?? "";
        string shortName = rawName.TrimStart('(').TrimEnd(')');

        // The NDES reference table is used when the role has NDES, and the CA table otherwise,
        // including the default role "CA".
        var refDict = AppSettings.HasRole(role, "NDES")
            ? NdesRegistryReference() : CaRegistryReference();
        refDict.TryGetValue(shortName, out var infoInline);
        // On a lookup miss Item2 is null, so certutilRef is "" and the reference box is skipped.
        string certutilRef = infoInline.Item2 ?? "";

        string editInitial = (regType == "DWord" || regType == "QWord")
            ? new Regex(@"\(([^)]+)\)") is var rx && rx.Match(fullVal) is var m
              && m.Success && m.Groups[1].Value is { Length: > 0 } stripped
              ? stripped : fullVal
            : fullVal;

        // The dialog layout below matches ShowRegistryEditDialog pixel for pixel.
        var dlg = new Form
        {
            Text            = $"Edit — {shortName}",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition   = FormStartPosition.CenterParent,
            MaximizeBox     = false,
            MinimizeBox     = false,
            ShowInTaskbar   = false,
            BackColor       = Color.FromArgb(240, 244, 252),
            Font            = new Font("Segoe UI", 9f),
        };

        int cy = 14;

        void AddInfoRow(string label, string value, bool bold = false)
        {
            dlg.Controls.Add(new Label
            {
                Text = label, Location = new Point(16, cy), AutoSize = true,
                Font = bold ? new Font("Segoe UI", 9f, FontStyle.Bold) : dlg.Font,
                ForeColor = Color.FromArgb(90, 90, 120),
            });
            dlg.Controls.Add(new Label
            {
                Text = value, Location = new Point(118, cy), AutoSize = true,
                Font = new Font("Consolas", 8.5f),
                ForeColor = Color.FromArgb(20, 50, 110),
            });
            cy += 21;
        }

        AddInfoRow("Server:", $@"\\{srv}", bold: true);
        AddInfoRow("Key:",    key);
        AddInfoRow("Value:",  rawName, bold: true);
        AddInfoRow("Type:",   regType);
        cy += 6;

        if (!string.IsNullOrEmpty(certutilRef))
        {
            dlg.Controls.Add(new Label
            {
                Text      = "Certutil reference:",
                Location  = new Point(16, cy), AutoSize = true,
                ForeColor = Color.FromArgb(90, 90, 120),
            });
            cy += 18;
            bool refMultiLine = certutilRef.Contains('\n');
            var refBox = new TextBox
            {
                Text       = certutilRef,
                Location   = new Point(16, cy),
                Size       = new Size(508, refMultiLine ? 52 : 22),
                Multiline  = refMultiLine, ReadOnly = true,
                BackColor  = Color.FromArgb(228, 233, 248), BorderStyle = BorderStyle.FixedSingle,
                Font       = new Font("Consolas", 8f),
                ForeColor  = Color.FromArgb(20, 50, 110),
            };
            dlg.Controls.Add(refBox);
            cy += refBox.Height + 10;
        }

        dlg.Controls.Add(new Label
        {
            Text = "New value:", Location = new Point(16, cy), AutoSize = true,
        });
        cy += 20;

        bool multiLine = regType == "MultiString";
        int  boxLines  = multiLine
            ? Math.Max(3, editInitial.Count(c => c == '\n') + 1) : 1;
        var editBox = new TextBox
        {
            Text       = editInitial,
            Location   = new Point(16, cy),
            Size       = new Size(508, multiLine ? boxLines * 19 + 8 : 22),
            Multiline  = multiLine,
            ScrollBars = multiLine ? ScrollBars.Vertical : ScrollBars.None,
        };
        if (regType == "DWord") editBox.PlaceholderText = "Decimal or 0x hex";
        dlg.Controls.Add(editBox);
        cy += editBox.Height + 8;

        var btnPanel = new Panel
        {
            Dock = DockStyle.Bottom, Height = 48, BackColor = Color.FromArgb(220, 228, 244),
        };
        var btnCancel = MakeButton("  Cancel",   8,   ClrBtnGray, 90);
        var btnCommit = MakeButton("  Commit →", 106, Color.FromArgb(0, 112, 184), 110);
        btnCancel.Click += (_, _) => dlg.DialogResult = DialogResult.Cancel;
        btnCommit.Click += (_, _) => dlg.DialogResult = DialogResult.OK;
        btnPanel.Controls.AddRange(new Control[] { btnCancel, btnCommit });
        dlg.Controls.Add(btnPanel);

        dlg.ClientSize   = new Size(540, cy + 52);
        dlg.AcceptButton = btnCommit;
        dlg.CancelButton = btnCancel;

        if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);

        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        string input = editBox.Text.Trim();
        object? newVal = ParseRegistryInput(input, regType, out string parseErr);
        if (newVal == null)
        {
            MessageBox.Show($"Invalid value for type {regType}:\n{parseErr}",
                            "Invalid Input", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Type names that are not RegistryValueKind members are written as String.
        var kindEnum = Enum.TryParse<RegistryValueKind>(regType, out var kind) ? kind : RegistryValueKind.String;
        string actualValueName = rawName == "(Default)" ? "" : rawName;
        // Capture grid reference for deferred cell update after commit.
        var capturedGrid = row.DataGridView;

        // The callback updates the grid the edited row belonged to, captured through
        // row.DataGridView, instead of the main registry grid.
        DoCommitRegistryChangeAsync(srv, key, actualValueName,
            rawName, kindEnum, newVal,
            (reg, val) =>
            {
                foreach (DataGridViewRow r in capturedGrid.Rows)
                    if ((r.Cells["Name"].Value?.ToString() ?? "") == rawName)
                    {
                        r.Cells["Type"].Value  = reg;
                        r.Cells["Value"].Value = val;
                        break;
                    }
            });
    }

    // ================================================================
    // MSCEP registry edit — SOFTWARE\Microsoft\Cryptography\MSCEP
    // Runs on the NDES server.
    // ================================================================
    private async Task DoCommitMscepChangeAsync(
        string server, string regName, string regType, string currentVal,
        TreeView treeIis, TreeNode? sourceNode = null)
    {
        // Flow: show the dialog, parse the input, confirm, verify TOTP, write on a pool thread,
        // restart IIS, audit, report, and finally re-read the value when sourceNode is given. A
        // cancel at any step before the write returns without auditing.
        const string regKey = @"SOFTWARE\Microsoft\Cryptography\MSCEP";

        var dlg = new Form
        {
            Text            = $"Edit MSCEP — {regName}",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition   = FormStartPosition.CenterParent,
            MaximizeBox     = false, MinimizeBox = false, ShowInTaskbar = false,
            BackColor       = Color.FromArgb(240, 244, 252),
            Font            = new Font("Segoe UI", 9f),
        };

        int cy = 14;
        // Values start at x=143 here so the longer labels fit, and each row advances cy by 21
        // pixels.
        void InfoRow(string lbl, string val, bool bold = false)
        {
            dlg.Controls.Add(new Label { Text = lbl, Location = new Point(16, cy), AutoSize = true,
                Font = bold ? new Font("Segoe UI", 9f, FontStyle.Bold) : dlg.Font,
                ForeColor = Color.FromArgb(90, 90, 120) });
            dlg.Controls.Add(new Label { Text = val, Location = new Point(143, cy), AutoSize = true,
                Font = new Font("Consolas", 8.5f), ForeColor = Color.FromArgb(20, 50, 110) });
            cy += 21;
        }
        InfoRow("Server:",       @"\\" + server, bold: true);
        InfoRow("Registry key:", regKey);
        InfoRow("Value name:",   regName, bold: true);
        InfoRow("Type:",         regType);
        cy += 4;

        // Microsoft reference
        if (NdesRegistryReference().TryGetValue(regName, out var refInfo) && !string.IsNullOrEmpty(refInfo.Item1))
        {
            // The description in Item1 gets a fixed-width label 504 pixels wide. Its height is the
            // wrapped text height measured at that width with word breaks, plus 4.
            var refLbl = new Label
            {
                Text = refInfo.Item1, Location = new Point(16, cy),
                Size = new Size(504, 0), AutoSize = false, MaximumSize = new Size(504, 0),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = Color.FromArgb(80, 80, 130),
            };
            refLbl.Height = System.Windows.Forms.TextRenderer.MeasureText(
                refInfo.Item1, refLbl.Font, new Size(504, int.MaxValue),
                TextFormatFlags.WordBreak).Height + 4;
            dlg.Controls.Add(refLbl);
            cy += refLbl.Height + 8;
        }

        // For DWord/QWord types strip the " (0x...)" suffix the readback adds — storing
        // "10 (0x0a)" back to the registry as REG_DWORD would fail to parse.
        string initialEditVal = regType == "DWord"
            ? Regex.Match(currentVal, @"^\d+").Value
            : currentVal;
        // For a DWord, only the leading digits are kept, so "10 (0x0a)" becomes "10". Text with no
        // leading digit gives "" and falls back to the full current value. Other types always use
        // the full value.
        if (string.IsNullOrEmpty(initialEditVal)) initialEditVal = currentVal;

        dlg.Controls.Add(new Label { Text = "New value:", Location = new Point(16, cy), AutoSize = true });
        cy += 20;

        var editBox = new TextBox
        {
            Text = initialEditVal, Location = new Point(16, cy), Size = new Size(504, 22),
        };
        if (regType == "DWord") editBox.PlaceholderText = "Decimal (e.g. 1) or 0x hex";
        dlg.Controls.Add(editBox);
        cy += 30;

        var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = Color.FromArgb(220, 228, 244) };
        var btnCancel = MakeButton("  Cancel",   8,   ClrBtnGray, 90);
        var btnCommit = MakeButton("  Commit →", 106, Color.FromArgb(0, 112, 184), 110);
        btnCancel.Click += (_, _) => dlg.DialogResult = DialogResult.Cancel;
        btnCommit.Click += (_, _) => dlg.DialogResult = DialogResult.OK;
        btnPanel.Controls.AddRange(new Control[] { btnCancel, btnCommit });
        dlg.Controls.Add(btnPanel);
        dlg.ClientSize = new Size(540, cy + 52);
        dlg.AcceptButton = btnCommit; dlg.CancelButton = btnCancel;

        if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        string input = editBox.Text.Trim();
        object? newVal = ParseRegistryInput(input, regType, out string parseErr);
        if (newVal == null)
        {
            MessageBox.Show($"Invalid value for type {regType}:\n{parseErr}", "Invalid Input",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The confirmation shows the trimmed input text, not the parsed value.
        var confirm = MessageBox.Show(
            $"Commit this MSCEP registry change to  \\\\{server} ?\n\n" +
            $"  Key:      {regKey}\n" +
            $"  Value:    {regName}\n" +
            $"  New:      {input}\n\n" +
            "IIS (W3SVC) will be restarted on that server for the change to take effect.",
            "Confirm MSCEP Registry Change",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes) return;

        // A null result from VerifyTotp aborts before any write or audit entry.
        if (VerifyTotp($"MSCEP registry edit — \\\\{server}\\{regName}", "RegistryEdit") == null) return;

        var kind = Enum.TryParse<RegistryValueKind>(regType, out RegistryValueKind _k) ? _k : RegistryValueKind.String;
        string writeErr = "";

        // writeErr is assigned through the out parameter inside the lambda and read only after the
        // await completes.
        bool ok = await Task.Run(() => TryWriteRegValue(server, regKey, regName, kind, newVal!, out writeErr));
        if (!ok)
        {
            MessageBox.Show($"Registry write failed on {server}:\n{writeErr}",
                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // A failed write is audited as unsuccessful and IIS is not restarted.
            AuditService.Log("MscepRegistryEdit", $"Server={server}",
                $"Key={regKey}; Value={regName}; NewValue={input}; WriteFailed={writeErr}", false);
            return;
        }

        _statusLabel.Text = $"Restarting IIS on {server}…";
        bool iisOk; string iisErr = "";
        // The finally block resets the status text to "Ready." even if Restart throws, and the
        // exception then leaves this method.
        try   { (iisOk, iisErr) = await Task.Run(() => IisManager.Restart(server)); }
        finally { Cursor = Cursors.Default; _statusLabel.Text = "Ready."; }

        // The audit success flag follows the IIS restart, so a good write with a failed restart is
        // logged as unsuccessful.
        AuditService.Log("MscepRegistryEdit", $"Server={server}",
            $"Key={regKey}; Value={regName}; NewValue={input}; IISRestarted={iisOk}", iisOk);

        MessageBox.Show(
            iisOk
                ? $"MSCEP registry updated and IIS restarted on {server}."
                : $"Registry updated on {server} but IIS restart failed:\n{iisErr}\n\nRestart IIS manually: iisreset /restart",
            iisOk ? "Success" : "IIS Restart Failed",
            MessageBoxButtons.OK, iisOk ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

        // Refresh results panel if opened from Results Values tree
        if (sourceNode is not null)
        {
            // The value is re-read only when sourceNode is given. A failed re-read is only logged,
            // and the grid keeps its old text.
            var (resOk, newType, newFormatted, readErr) =
                await ReadSingleRegValueAsync(server, regKey, regName);
            if (resOk)
            {
                try
                {
                    // The row update is queued to the UI thread. It matches the main grid's
                    // "RegName" column against regName and changes nothing if no row matches.
                    BeginInvoke(new Action(() =>
                    {
                        var row = _lvRegistryValues.Rows
                            .Cast<DataGridViewRow>()
                            .FirstOrDefault(r => (r.Cells["RegName"].Value?.ToString() ?? "") == regName);
                        if (row != null)
                        {
                            row.Cells["RegType"].Value  = newType;
                            row.Cells["RegValue"].Value = newFormatted;
                        }
                    }));
                }
                catch (Exception ex) { AppLogger.Error("MSCEP node refresh failed: " + ex.Message); }
            }
            else
                AppLogger.Warn($"Post-commit re-read failed for MSCEP {server} {regName}: {readErr}");
        }
    }

    // -----------------------------------------------------------------------
    // Parse registry input string to typed .NET object
    // -----------------------------------------------------------------------
    private static object? ParseRegistryInput(string input, string typeStr, out string error)
    {
        // Returns a boxed int, long, string array or string, or null with error set to the
        // exception message.
        error = "";
        try
        {
            switch (typeStr)
            {
                case "DWord":
                    // A "0x" prefix parses hex: "0x10" gives 16, and Convert.ToInt32 also accepts
                    // "0xFFFFFFFF" as -1. Decimal input must fit int, so "4294967295" throws and
                    // ends up as the error text.
                    return input.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                        ? Convert.ToInt32(input[2..], 16) : (object)int.Parse(input);
                case "QWord":
                    return input.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                        ? Convert.ToInt64(input[2..], 16) : (object)long.Parse(input);
                case "MultiString":
                    // CRLF is normalised to LF before the split, so "a\r\nb" gives ["a", "b"] and
                    // empty lines in between become empty entries.
                    return input.Replace("\r\n", "\n").Split('\n');
                case "Binary":
                    // Binary returns null with an empty error, so callers show the warning with no
                    // detail.
                    return null; // not editable in inline form
                default:
                    // String, ExpandString and any other type name are returned as the trimmed
                    // text.
                    return input;
            }
        }
        catch (Exception ex) { error = ex.Message; return null; }
    }
}
