/*
 * Drives the registry-value pane of the inventory view. Selecting a tree key reads that key's
 * values from the server's HKLM on a worker thread, fills the grid and writes the path above it.
 * Clicking a name in the first column opens a side flyout built from per-role reference text, an
 * optional certutil command and links. The context menu copies a value's name or data, or opens
 * the edit dialog. inlineRegRole chooses between the NDES and CA reference tables and decides
 * which roles may edit, and fuiGen lets a newer load discard an older load's results.
 */
using System.Diagnostics;
using SD = System.Drawing;

namespace Lordalin;

public partial class MainForm : Form
{
    private sealed partial class InventoryViewState
    {
        /// <summary>
        /// Rebuilds the whole flyout body on every call. Any role other than "NDES" uses the CA
        /// reference and link tables.
        /// </summary>
        internal void ShowRegValueFlyout(string valueName)
        {
            var role = inlineRegRole == "NDES";
            var refs = role ? NdesRegistryReference() : CaRegistryReference();
            var links = role ? NdesRegistryLinks() : CaRegistryLinks();
            // "(Default)" becomes "Default" here, so the grid's label for the unnamed value
            // matches its reference key. Names without parentheses pass through unchanged.
            var key = valueName.TrimStart('(').TrimEnd(')');
            // On a miss, r stays the default tuple with both items null and lks stays null, so the
            // flyout shows only the placeholder text below.
            refs.TryGetValue(key, out var r);
            links.TryGetValue(key, out var lks);

            lblRegFlyTitle.Text = valueName;
            // Content width is the panel width minus body padding and 20 more. For example, 340
            // wide with 10+10 padding gives 300. Anything under 80, such as a panel not yet laid
            // out, falls back to 280.
            int pw = pnlRegFlyout.Width - pnlRegFlyBody.Padding.Horizontal - 20;
            if (pw < 80)
            {
                pw = 280;
            }

            pnlRegFlyBody.SuspendLayout();
            // The controls are copied to a list first, so disposing them cannot change the
            // collection being enumerated.
            foreach (Control ctrl in pnlRegFlyBody.Controls.Cast<Control>().ToList())
            {
                ctrl.Dispose();
            }

            pnlRegFlyBody.Controls.Clear();

            pnlRegFlyBody.Controls.Add(new Label
            {
                Text = string.IsNullOrEmpty(r.Item1) ? "No reference information is available for this registry value." : r.Item1,
                AutoSize = true,
                MaximumSize = new SD.Size(pw, 0),
                Width = pw,
                Font = new SD.Font("Segoe UI", 9f),
                ForeColor = SD.Color.FromArgb(30, 30, 50),
                BackColor = SD.Color.Transparent,
                Margin = new Padding(0, 0, 0, 10)
            });

            // The certutil heading and box appear only when the reference entry carries a command.
            if (!string.IsNullOrEmpty(r.Item2))
            {
                pnlRegFlyBody.Controls.Add(new Label
                {
                    Text = "certutil command:",
                    Width = pw,
                    AutoSize = false,
                    Height = 18,
                    Font = new SD.Font("Segoe UI", 8.5f, SD.FontStyle.Bold),
                    ForeColor = SD.Color.FromArgb(44, 80, 140),
                    BackColor = SD.Color.Transparent,
                    Margin = new Padding(0, 0, 0, 3)
                });
                // The box is read-only and multiline, so the command can be selected and copied
                // but not edited.
                pnlRegFlyBody.Controls.Add(new TextBox
                {
                            Text       = r.Item2,
                            Width      = pw,
                            Height     = 54,
                            Multiline  = true,
                            ReadOnly   = true,
                            Font       = new SD.Font("Consolas", 8.5f),
                            BackColor   = SD.Color.FromArgb(222, 230, 248),
                            ForeColor   = SD.Color.FromArgb(20, 20, 80),
                            BorderStyle = BorderStyle.FixedSingle,
                            ScrollBars  = ScrollBars.Vertical,
                            Margin      = new Padding(0, 0, 0, 10)
                });
            }

            if (lks != null && lks.Length > 0)
            {
                pnlRegFlyBody.Controls.Add(new Label
                {
                    Text = "References:",
                    Width = pw,
                    AutoSize = false,
                    Height = 18,
                    Font = new SD.Font("Segoe UI", 8.5f, SD.FontStyle.Bold),
                    ForeColor = SD.Color.FromArgb(44, 80, 140),
                    BackColor = SD.Color.Transparent,
                    Margin = new Padding(0, 2, 0, 4)
                });
                // One ToolTip instance serves every link row in this flyout.
                var tt = new ToolTip { InitialDelay = 300 };
                foreach (var (url, label, official) in lks)
                {
                    var capturedUrl = url;
                    var flow = new FlowLayoutPanel
                    {
                        Width = pw,
                        AutoSize = true,
                        FlowDirection = FlowDirection.LeftToRight,
                        WrapContents = false,
                        BackColor = SD.Color.Transparent,
                        Margin = new Padding(0, 1, 0, 3)
                    };
                    var lbl = new Label
                    {
                        Text = official ? "✔" : "➜",
                        ForeColor = official ? SD.Color.FromArgb(0, 140, 60) : SD.Color.FromArgb(200, 100, 0),
                        Font = new SD.Font("Segoe UI", 9f, SD.FontStyle.Bold),
                        AutoSize = true,
                        Margin = new Padding(0, 1, 4, 0)
                    };
                    // The link's maximum width leaves 24 pixels for the marker label, so long
                    // titles wrap instead of widening the row.
                    var lnk = new LinkLabel
                    {
                        Text = label,
                        AutoSize = true,
                        MaximumSize = new SD.Size(pw - 24, 0),
                        Font = new SD.Font("Segoe UI", 8.5f),
                        Margin = new Padding(0, 1, 0, 0)
                    };
                    // Shell execution hands the URL to the system's default handler.
                    lnk.LinkClicked += (_, _) => Process.Start(new ProcessStartInfo { UseShellExecute = true, FileName = capturedUrl });
                    // Only links not flagged official get the translated caution tooltip, on both
                    // the marker and the link.
                    if (!official)
                    {
                        var caution = Helpers.Lang.T("Caution: this may not be official Microsoft documentation.");
                        tt.SetToolTip(lbl, caution);
                        tt.SetToolTip(lnk, caution);
                    }
                    flow.Controls.Add(lbl);
                    flow.Controls.Add(lnk);
                    pnlRegFlyBody.Controls.Add(flow);
                }
            }

            pnlRegFlyBody.ResumeLayout();
            // The new controls are built with fixed light colours, so in dark mode they are
            // recoloured after being added.
            if (assessmentPage.ffp._userSettings.DarkMode)
            {
                ApplyDarkModeWalk(pnlRegFlyBody);
            }
            pnlRegFlyout.Visible = true;
            pnlRegFlySep.Visible = true;
        }
        /// <summary>
        /// A RowIndex of -1 is the header row. Only clicks on data cells in column 0 open the
        /// flyout.
        /// </summary>
        internal void DgvRegValues_CellClick(object a, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex != 0)
            {
                return;
            }

            // The panel opens only for the CA-type roles and NDES. This matches the roles for
            // which RegValueContextMenu_Opening shows the edit item.
            if (inlineRegRole != "CA" && inlineRegRole != "NDES" && inlineRegRole != "Issuing CA" && inlineRegRole != "Root CA" && inlineRegRole != "Policy CA" && inlineRegRole != "Enterprise Root CA")
            {
                return;
            }

            // An empty or null Name cell opens nothing.
            string valueName = dgvRegValues.Rows[e.RowIndex].Cells["Name"].Value?.ToString() ?? "";
            if (!string.IsNullOrEmpty(valueName))
            {
                ShowRegValueFlyout(valueName);
            }
        }
        /// <summary>
        /// A null Name cell copies an empty string rather than failing.
        /// </summary>
        internal void OnRegCopyNameClick(object a, EventArgs b)
        {
            DataGridViewRow row = dgvRegValues.CurrentRow;
            if (row != null)
            {
                assessmentPage.ffp.TryCopyToClipboard(row.Cells["Name"].Value?.ToString() ?? "");
            }
        }
        internal void OnRegCopyValueClick(object a, EventArgs b)
        {
            DataGridViewRow row = dgvRegValues.CurrentRow;
            if (row != null)
            {
                assessmentPage.ffp.TryCopyToClipboard(row.Cells["Value"].Value?.ToString() ?? "");
            }
        }
        /// <summary>
        /// The dialog receives the row, the key tree and the current role, and has no effect when
        /// no row is current.
        /// </summary>
        internal void OnRegEditClick(object a, EventArgs b)
        {
            DataGridViewRow row = dgvRegValues.CurrentRow;
            if (row != null)
            {
                assessmentPage.ffp.ShowInlineRegistryEditDialog(row, tvRegKeys, inlineRegRole);
            }
        }
        /// <summary>
        /// The copy items need a current row. The edit item and its separator are shown only for
        /// the same roles that CellClick accepts, and edit is enabled only when a row is also
        /// selected.
        /// </summary>
        internal void RegValueContextMenu_Opening(object a, System.ComponentModel.CancelEventArgs b)
        {
            bool valSel = dgvRegValues.CurrentRow != null;
            miRegCopyName.Enabled = valSel;
            miRegCopyValue.Enabled = valSel;
            var editRole = inlineRegRole == "CA" || inlineRegRole == "Issuing CA" || inlineRegRole == "Root CA" || inlineRegRole == "Policy CA" || inlineRegRole == "Enterprise Root CA" || inlineRegRole == "NDES";
            miRegEdit.Visible = editRole;
            miRegEditSep.Visible = editRole;
            miRegEdit.Enabled = valSel && editRole;
        }
        /// <summary>
        /// The selection font and colour are set before each AppendText, so the prefix is italic
        /// grey and the key name is bold blue.
        /// </summary>
        internal void ShowRegistryPath(string prefix, string boldKey = null)
        {
            rtbRegPath.Clear();
            rtbRegPath.SelectionFont = new SD.Font("Segoe UI", 8.5f, SD.FontStyle.Italic);
            rtbRegPath.SelectionColor = SD.Color.FromArgb(90, 90, 120);
            rtbRegPath.AppendText(prefix);
            if (!string.IsNullOrEmpty(boldKey))
            {
                rtbRegPath.SelectionFont = new SD.Font("Segoe UI", 8.5f, SD.FontStyle.Bold);
                rtbRegPath.SelectionColor = SD.Color.FromArgb(20, 50, 110);
                rtbRegPath.AppendText(boldKey);
            }
        }
        /// <summary>
        /// fuiGen is incremented at the start of every load. Any load whose captured number no
        /// longer matches after its await drops its rows.
        /// </summary>
        private int fuiGen;

        internal async Task LoadRegValuesAsync(TreeNode node)
        {
                    int gen = ++fuiGen;
                    // Offline nodes only clear the grid; the path line keeps whatever it showed
                    // before.
                    if (node.Tag is string tag && (tag.StartsWith("offline:", StringComparison.Ordinal) || tag.StartsWith("offline-root:", StringComparison.Ordinal)))
                    {
                        dgvRegValues.Rows.Clear();
                        return;
                    }

                    // Tags that are not a (server, key path) tuple leave the grid and path
                    // untouched.
                    if (node.Tag is not (string srv, string keyPath))
                    {
                        return;
                    }

                    // The path is split at the last backslash. For example, server "srv1" and
                    // "SYSTEM\CurrentControlSet\Services\CertSvc" give the prefix "
                    // \\srv1\HKLM\SYSTEM\CurrentControlSet\Services\" and the bold key "CertSvc".
                    // A path without a backslash is bolded whole.
                    int last = keyPath.LastIndexOf('\\');
                    if (last >= 0)
                    {
                        ShowRegistryPath($"  \\\\{srv}\\HKLM\\{keyPath[..last]}\\", keyPath[(last + 1)..]);
                    }
                    else
                    {
                        ShowRegistryPath("  \\\\" + srv + "\\HKLM\\", keyPath);
                    }

                    dgvRegValues.Rows.Clear();
                    try
                    {
                        // The remote registry reads run on the thread pool, so a slow server does
                        // not freeze the UI thread.
                        var rows = await Task.Run(() =>
                        {
                            var list = new List<(string name, string type, string value)>();
                            using (var rk = FromHKLM(keyPath, srv))
                            {
                                // A key that no longer exists yields an empty list and therefore
                                // an empty grid.
                                if (rk == null)
                                {
                                    return list;
                                }

                                foreach (var vn in rk.GetValueNames())
                                {
                                    // Each value is read under its own try, so one unreadable
                                    // value becomes a "?" row while the rest are still listed.
                                    try
                                    {
                                        var kind = rk.GetValueKind(vn);
                                        var val = rk.GetValue(vn);
                                        var (rType, display) = FormatRegValue(kind, val);
                                        // The unnamed default value is shown as "(Default)". ShowRegValueFlyout
                                        // strips the parentheses again before the reference
                                        // lookup.
                                        list.Add((string.IsNullOrEmpty(vn) ? "(Default)" : vn, rType, display));
                                    }
                                    catch
                                    {
                                        list.Add((string.IsNullOrEmpty(vn) ? "(Default)" : vn, "?", ""));
                                    }
                                }
                            }

                            return list;
                        });

                        // The user may have selected another key during the await; only the newest
                        // load may fill the grid.
                        if (gen != fuiGen)
                        {
                            return;
                        }

                        foreach (var (name, rType, display) in rows)
                        {
                            int ri = dgvRegValues.Rows.Add(name, rType, display);
                            // Multi-string rows grow by 18 pixels per line plus 4. A value with
                            // three lines (two '\n') gets a height of 58, while a single-line
                            // value keeps the default height.
                            if (rType == "MultiString")
                            {
                                int lines = display.Count(c => c == '\n') + 1;
                                if (lines > 1)
                                {
                                    dgvRegValues.Rows[ri].Height = lines * 18 + 4;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Connection or open failures from FromHKLM arrive here. A stale load
                        // stays silent, and the current one shows the message in a single
                        // "(error)" row.
                        if (gen != fuiGen)
                        {
                            return;
                        }

                        dgvRegValues.Rows.Add("(error)", "", ex.Message);
                    }
        }
        /// <summary>
        /// An async void event handler. Exceptions not caught inside LoadRegValuesAsync go to the UI thread.
        /// </summary>
        internal async void TvRegKeys_AfterSelect(object a, TreeViewEventArgs e)
        {
            if (e.Node != null)
            {
                await LoadRegValuesAsync(e.Node);
            }
        }
        /// <summary>
        /// The splitter is set once, on the first layout where the container is at least 360 wide,
        /// and later layouts leave the user's splitter position alone.
        /// </summary>
        internal void CfgSplit_Layout(object a, LayoutEventArgs b)
        {
            if (cfgSplitReady || cfgSplit.Width < 360)
            {
                return;
            }

            cfgSplitReady = true;
            // The distance is width − 204, clamped to 160–260. A width of 360 gives 160 (156
            // raised), 400 gives 196, and 600 gives 260.
            cfgSplit.SplitterDistance = Math.Max(160, Math.Min(260, cfgSplit.Width - 204));
            cfgSplit.Panel1MinSize = 140;
            cfgSplit.Panel2MinSize = 200;
        }
    }
}



public partial class MainForm
{
    /// <summary>A subkey of the server's HKLM opened read-only over remote registry; null when the key is absent.</summary>
    private static Microsoft.Win32.RegistryKey FromHKLM(string keyPath, string server)
    {
        // Only the base key is disposed on return. The opened subkey is returned to the caller,
        // which disposes it, as LoadRegValuesAsync does with its using block.
        using var root = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, server);
        return root.OpenSubKey(keyPath);
    }

    /// <summary>The value's kind name (String, DWord, MultiString, …) and its display text.</summary>
    private static (string rType, string display) FormatRegValue(Microsoft.Win32.RegistryValueKind kind, object val) =>
        (kind.ToString(), FormatRegistryValue(val, kind));
}
