/*
 * Nested helper classes of MainForm hold, as fields, the values that the handlers for its
 * registry, credential and statistics UI need. A registry edit flows through
 * RegistryEditDialogState, which writes the value under the MSCEP cryptography key on a server and
 * can restart the W3SVC service with sc.exe. RegistryRowUpdate and RegistryNodeUpdate then push
 * the new type and formatted value back into a grid row or a tree node. The credential dialogs
 * validate input and test a connection, then store the credential on the form or on LdapService
 * before closing with OK. The statistics scope builds the checkable metric and CA menus, moves the
 * TOTAL and legend rows, and owner-draws legend rows and two-level column headers of the
 * statistics grid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // Applies an inline registry edit to its grid row once the new value is known.
        private sealed partial class RegistryRowUpdate
        {
            /// <summary>
            /// Locates the grid row for the edited value and writes the new type and formatted
            /// value into it. Any exception is logged instead of being thrown, so a failed refresh
            /// never interrupts the caller.
            /// </summary>
            internal void ApplyRowUpdate()
            {
                try
                {
                    // A row whose DataGridView is null has been detached from the grid, for
                    // example after the grid was refilled, so it is not reused and the row is
                    // searched again by its raw name.
                    DataGridViewRow row = inlineRegistryEdit.row.DataGridView == null ? null : inlineRegistryEdit.row;
                    if (row == null)
                    {
                        foreach (DataGridViewRow candidate in grid.Rows)
                        {
                            // The comparison is ordinal, so names that differ only in case count
                            // as different rows, and the first matching row wins.
                            if (string.Equals(candidate.Cells["Name"].Value?.ToString(), inlineRegistryEdit.rawName, StringComparison.Ordinal))
                            {
                                row = candidate;
                                break;
                            }
                        }
                    }
                    // No row means the grid no longer shows this value, so nothing is updated.
                    if (row == null) return;

                    row.Cells["Type"].Value = newType;
                    row.Cells["Value"].Value = newFormatted;
                    if (newType == "MultiString")
                    {
                        // The line count is the number of newlines plus one. For "a\nb\nc" that is
                        // 2 + 1 = 3, so the row height becomes 3 * 19 + 6 = 63 pixels. A
                        // single-line value leaves the height unchanged.
                        int lineCount = newFormatted.Count(c => c == '\n') + 1;
                        if (lineCount > 1)
                            row.Height = lineCount * 19 + 6;
                    }
                    // Forces a repaint so the new type, value and height show at once.
                    grid.InvalidateRow(row.Index);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Inline registry row apply failed: " + ex.Message, null);
                }
            }
        }

        /// <summary>
        /// Shared state of the registry edit dialog. dlg is the form being built, cy is the next
        /// free vertical position, and the other fields carry the target server, value name, value
        /// kind, new value, write error and source tree node between the handlers.
        /// </summary>
        private sealed class RegistryEditDialogState
        {
            public Form dlg;
            public int cy;
            public string server;
            public string regName;
            public Microsoft.Win32.RegistryValueKind kind;
            public object newVal;
            public string writeErr;
            public TreeNode sourceNode;
            /// <summary>
            /// Adds a grey caption at x=16 and its value at x=150 on the current row, then moves cy
            /// down 22 pixels so repeated calls stack rows. Starting at cy=20, three calls place
            /// rows at 20, 42 and 64.
            /// </summary>
            internal void AddInfo(string lbl, string val, bool bold = false)
            {
                dlg.Controls.Add(new Label { Text=lbl, Location=new Point(16,cy), AutoSize=true, ForeColor=Color.FromArgb(90,90,120) });
                dlg.Controls.Add(new Label { Text=val, Location=new Point(150,cy), Size=new Size(370,18), Font=new Font("Segoe UI",9f,bold?FontStyle.Bold:FontStyle.Regular), ForeColor=Color.FromArgb(20,20,40) });
                cy += 22;
            }
            /// <summary>
            /// Assigning DialogResult on a modal form closes it, so these two handlers are all the
            /// Cancel and OK buttons need.
            /// </summary>
            internal void OnCancelClick(object a, System.EventArgs b) { dlg.DialogResult=DialogResult.Cancel; }
            internal void OnOkClick(object a, System.EventArgs b) { dlg.DialogResult=DialogResult.OK; }
            /// <summary>
            /// Writes newVal with the chosen kind under the fixed MSCEP key on the server. The
            /// return value reports success, and any error text lands in writeErr for the caller to
            /// show.
            /// </summary>
            internal bool WriteMscepValue()
            {
                return TryWriteRegValue(server,"SOFTWARE\\Microsoft\\Cryptography\\MSCEP",regName,kind,newVal,out writeErr);
            }
            /// <summary>
            /// Stops and then starts the W3SVC service through sc.exe. Success is judged only by
            /// the exit code of the start command.
            /// </summary>
            internal (bool ok, string error) RestartIis()
            {
            // When server equals this machine's name (case-insensitive), no target is passed and
            // sc.exe acts locally. Otherwise the \\server form is given as the first argument.
            var remoteServer = string.Equals(server, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ? "" : $"\\\\{server}";
                var stopInfo = new ProcessStartInfo { FileName="sc.exe", UseShellExecute=false, CreateNoWindow=true };
                if (remoteServer != "") stopInfo.ArgumentList.Add(remoteServer);
                stopInfo.ArgumentList.Add("stop");
                stopInfo.ArgumentList.Add("W3SVC");
                // Waits up to 15 seconds for the stop command and then 2 seconds more before
                // starting. The exit code of the stop command is not checked.
                using var stopProcess = Process.Start(stopInfo);
                stopProcess?.WaitForExit(15000);
                Thread.Sleep(2000);
                var startInfo = new ProcessStartInfo { FileName="sc.exe", UseShellExecute=false, RedirectStandardOutput=true, RedirectStandardError=true, CreateNoWindow=true };
                if (remoteServer != "") startInfo.ArgumentList.Add(remoteServer);
                startInfo.ArgumentList.Add("start");
                startInfo.ArgumentList.Add("W3SVC");
                using var startProcess = Process.Start(startInfo);
                startProcess?.WaitForExit(20000);
                // If Process.Start returned null, the exit code becomes -1, which is reported as a
                // failure.
                int exit = startProcess?.ExitCode ?? -1;
                // On failure, the combined standard output and standard error text, trimmed, is
                // returned as the message.
                string output = startProcess?.StandardOutput.ReadToEnd() + startProcess?.StandardError.ReadToEnd();
                return exit == 0 ? (true,"") : (false, output.Trim());
            }
        }

        /// <summary>
        /// Rewrites a registry tree node after an edit. The node keeps its display name, and its
        /// tag becomes a tuple of value name, type and formatted value.
        /// </summary>
        private sealed class RegistryNodeUpdate
        {
            public string newFormatted;
            public string newType;
            public MainForm.RegistryEditDialogState state;
            internal void Apply()
            {
                // Node labels have the form "name:  value" with two spaces. The text before the
                // first separator is kept as the display name, and regName is used when the label
                // has no separator. For example, "Timeout:  30" with newFormatted "60" becomes
                // "Timeout:  60".
                int existingColon = state.sourceNode.Text.IndexOf(":  ", StringComparison.Ordinal);
                string displayName = existingColon >= 0 ? state.sourceNode.Text.Substring(0, existingColon) : state.regName;
                state.sourceNode.Text = $"{displayName}:  {newFormatted}";
                state.sourceNode.Tag = (state.regName, newType, newFormatted);
            }
        }

        // ── Runtime registry reader (arbitrary key + value name) ──────
        private sealed class RegistryValueRead
        {
            public string server;
            public string keyPath;
            public string writeName;

            /// <summary>
            /// Opens HKLM on the server remotely and reads one value. A missing key and any
            /// exception both come back as ok=false with a message, never as a throw.
            /// </summary>
            internal (bool ok, string type, string value, string err) Read()
            {
                try
                {
                    using var reg  = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server);
                    using var sub  = reg.OpenSubKey(keyPath);
                    if (sub == null) return (false,"","",$"Key not found: {keyPath}");
                    var val  = sub.GetValue(writeName);
                    // GetValueKind throws when the value name does not exist, and the catch below
                    // turns that into an error result.
                    var kind = sub.GetValueKind(writeName);
                    // type is the RegistryValueKind name, such as "DWord" or "MultiString", the
                    // same strings that ApplyRowUpdate compares against.
                    return (true, kind.ToString(), FormatRegistryValue(val, kind), "");
                }
                catch (Exception ex) { return (false,"","",ex.Message); }
            }
        }

        private sealed class ComputerAccountFilter
        {
            public List<string> computerAccounts;
            public string ouPattern;
            public List<string> authorizedDomains;
            public Func<string, bool> ouPredicate;

            /// <summary>
            /// Maps each account to its DNS name with one LdapService lookup per account. Keys
            /// compare case-insensitively, so two accounts that differ only in case make
            /// ToDictionary throw.
            /// </summary>
            internal Dictionary<string, string> ResolveDnsNames()
            {
                return computerAccounts.ToDictionary(
                    account => account,
                    account => LdapService.GetComputerDnsName(account),
                    StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Tests an OU path against ouPattern using the form's WildcardMatch.
            /// </summary>
            internal bool MatchesOu(string path)
            {
                return WildcardMatch(ouPattern, path);
            }
        }

        private sealed class HostFilter
        {
            public string netbios;
            public string adHost;
            public string sam;
            public MainForm.ComputerAccountFilter accountFilter;
            public Func<string, bool> hostPredicate;

            /// <summary>
            /// A host is foreign when it is neither the NetBIOS name nor accepted by
            /// IsAuthorizedDomain for any authorized domain. With an empty domain list, only the
            /// NetBIOS name counts as not foreign.
            /// </summary>
            internal bool IsForeignHost(string host)
            {
                return !string.Equals(host, netbios, StringComparison.OrdinalIgnoreCase)
                    && !accountFilter.authorizedDomains.Any(domain => IsAuthorizedDomain(domain, host));
            }

            /// <summary>
            /// Three forms count as this host, all compared case-insensitively: the full AD host
            /// name, its first label, and the SAM name without its trailing '$'. With adHost
            /// "host1.example.local" and sam "HOST1$", the names "host1.example.local", "HOST1" and
            /// "host1" all match.
            /// </summary>
            internal bool IsOwnHost(string host)
            {
                return string.Equals(host, adHost, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(host, adHost.Split('.')[0], StringComparison.OrdinalIgnoreCase)
                    || string.Equals(host, sam.TrimEnd('$'), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Layout helpers and OK handling for a dialog that asks for a user name. lx is the label
        /// column, and tx and tw are the text box column and width.
        /// </summary>
        private sealed class UserPromptDialog
        {
            public int lx;
            public int tx;
            public int tw;
            public TextBox txtUser;
            public Form dlg;

            internal Label MakeLabel(string text, int y)
            {
                // Labels sit 3 pixels below the y given for the text box, so their text lines up
                // with the box on the same row.
                return new Label { Text = text, Location = new Point(lx, y + 3), AutoSize = true };
            }

            internal TextBox MakeTextBox(int y, bool pw = false)
            {
                return new TextBox { Location = new Point(tx, y), Size = new Size(tw, 22), UseSystemPasswordChar = pw };
            }

            internal void OnOkClick(object sender, EventArgs e)
            {
                // Empty or whitespace-only input shows a warning and leaves the dialog open.
                if (string.IsNullOrWhiteSpace(txtUser.Text))
                {
                    MessageBox.Show("Username is required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                dlg.DialogResult = DialogResult.OK;
                dlg.Close();
            }
        }

        /// <summary>
        /// Collects a user name and password for one server and tests them with WNetConnect before
        /// accepting them.
        /// </summary>
        private sealed class ServerCredentialDialog
        {
            public int lx;
            public int tx;
            public int tw;
            public TextBox txtUser;
            public TextBox txtPass;
            public Label lblError;
            public Button btnOk;
            public string server;
            public MainForm owner;
            public Form dlg;

            internal Label MakeLabel(string text, int y)
            {
                return new Label { Text = text, Location = new Point(lx, y + 3), AutoSize = true };
            }

            internal TextBox MakeTextBox(int y, bool pw = false)
            {
                return new TextBox { Location = new Point(tx, y), Size = new Size(tw, 22), UseSystemPasswordChar = pw };
            }

            internal void OnConnectClick(object sender, EventArgs e)
            {
                // The user name is trimmed but the password is kept exactly as typed.
                string user = txtUser.Text.Trim();
                string password = txtPass.Text;
                if (string.IsNullOrEmpty(user))
                {
                    lblError.Text = "Username is required.";
                    return;
                }
                lblError.Text = "Connecting…";
                // The button stays disabled while the connection is tried, and it is enabled again
                // only when the attempt fails.
                btnOk.Enabled = false;
                int result = WNetConnect(server, user, password);
                // A result of 0 from WNetConnect means success. Any other value is shown as an
                // error number so the user can try again.
                if (result == 0)
                {
                    // The credential is cached in _serverCredentials under the server name,
                    // replacing any earlier entry for that server.
                    owner._serverCredentials[server] = new NetworkCredential(user, password);
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                    return;
                }
                lblError.Text = $"Connection failed (error {result}).";
                btnOk.Enabled = true;
            }
        }

        /// <summary>
        /// Collects a domain DNS name and credentials, and accepts them only after a test bind to
        /// that domain succeeds.
        /// </summary>
        private sealed class DomainCredentialDialog
        {
            public int lx;
            public int tx;
            public int tw;
            public TextBox txtDomain;
            public TextBox txtUser;
            public TextBox txtPass;
            public Label lblError;
            public Form dlg;
            public Button btnConnect;

            internal Label MakeLabel(string text, int y)
            {
                return new Label { Text = text, Location = new Point(lx, y + 3), AutoSize = true };
            }

            internal TextBox MakeTextBox(int y, bool password = false)
            {
                return new TextBox { Location = new Point(tx, y), Size = new Size(tw, 22), UseSystemPasswordChar = password };
            }

            internal void OnConnectClick(object sender, EventArgs e)
            {
                string domain = txtDomain.Text.Trim();
                string user = txtUser.Text.Trim();
                string password = txtPass.Text;
                // The domain is checked before the user name, so only the first missing field is
                // reported.
                if (string.IsNullOrEmpty(domain))
                {
                    lblError.Text = "Domain DNS name is required.";
                    return;
                }
                if (string.IsNullOrEmpty(user))
                {
                    lblError.Text = "Username is required.";
                    return;
                }
                lblError.Text = "Testing connection…";
                dlg.Cursor = Cursors.WaitCursor;
                btnConnect.Enabled = false;
                try
                {
                    using (var rootDse = new DirectoryEntry("LDAP://" + domain + "/RootDSE", user, password, AuthenticationTypes.Secure))
                    {
                        // Reading defaultNamingContext forces the actual bind, because creating
                        // the DirectoryEntry alone does not contact the server. Bad credentials or
                        // an unreachable domain throw here.
                        _ = rootDse.Properties["defaultNamingContext"].Value;
                        // The overrides are set only after the bind succeeded, so a failed attempt
                        // leaves any earlier overrides in place.
                        LdapService.OverrideDomain = domain;
                        LdapService.OverrideCredential = new NetworkCredential(user, password);
                        dlg.DialogResult = DialogResult.OK;
                        dlg.Close();
                    }
                }
                catch (Exception ex)
                {
                    lblError.Text = "Connection failed: " + ex.Message;
                }
                finally
                {
                    // Runs on both success and failure, restoring the cursor and the Connect
                    // button.
                    dlg.Cursor = Cursors.Default;
                    btnConnect.Enabled = true;
                }
            }
        }

        // Statistics tab handlers.
        private sealed partial class StatisticsTabScope
        {
            public MainForm owner;
            public Button btnFetch3;
            public TabPage tab;

            /// <summary>
            /// Builds a checkable menu of the five metrics. Each item shows the Lang.T text, while
            /// its Tag and its checked state use the untranslated name held in
            /// _statsSelectedMetrics.
            /// </summary>
            internal void OnAddColumnsClick(object sender, EventArgs e)
            {
                var menu = new AddColumnsMenuScope();
                menu.statisticsTab = this;
                menu.cms = new ContextMenuStrip { ShowCheckMargin = true, ShowImageMargin = false };
                foreach (string metric in new[] { "Active Issuance", "Expired", "Revoked", "Denied", "Failed Requests" })
                {
                    var item = new ToolStripMenuItem(Lang.T(metric))
                    {
                        Tag = metric,
                        Checked = owner._statsSelectedMetrics.Contains(metric),
                        CheckOnClick = true
                    };
                    menu.cms.Items.Add(item);
                }
                menu.cms.Closing += (_, ce) =>
                {
                    // Cancelling an item-click close keeps the menu open so several entries can be
                    // toggled. The selection is read when the menu finally closes. Mono's menu, once
                    // cancelled, no longer closes and ticks the item only after Closed: there each click
                    // closes the menu and the selection is read after the tick.
                    if (ce.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
                        ce.Cancel = Environment.OSVersion.Platform == PlatformID.Win32NT;
                };
                // The Closed handler is chosen once per menu by platform. Outside Win32NT it is
                // queued with BeginInvoke on the form, so it runs after the current event has
                // finished.
                menu.cms.Closed += Environment.OSVersion.Platform == PlatformID.Win32NT ? menu.Cms_Closed : (s, ce) => owner.BeginInvoke(new Action(() => menu.Cms_Closed(s, ce)));
                // Opens the menu directly below the button, aligned with its left edge.
                menu.cms.Show(owner._btnAddColumns, new Point(0, owner._btnAddColumns.Height));
            }

            /// <summary>
            /// Builds the CA selection menu: an "All CAs" entry, a separator, then one checkable
            /// item per known CA.
            /// </summary>
            internal void OnAddCAsClick(object sender, EventArgs e)
            {
                var menu = new AddCAsMenuScope();
                menu.statisticsTab = this;
                menu.cms = new ContextMenuStrip { ShowCheckMargin = true, ShowImageMargin = false };
                // An empty _statsSelectedCAs means all CAs are selected, so every CA item starts
                // checked and so does "All CAs".
                bool allSelected = owner._statsSelectedCAs.Count == 0;
                // "All CAs" does not tick itself on click. AllItem_Click decides how it and the CA
                // items change.
                menu.allItem = new ToolStripMenuItem(Lang.T("All CAs")) { Checked = allSelected, CheckOnClick = false };
                menu.cms.Items.Add(menu.allItem);
                menu.cms.Items.Add(new ToolStripSeparator());
                // One item per entry in _caList, labelled with the raw CA name and not translated.
                foreach (CaInfo ca in owner._caList)
                {
                    string caName = ca.CAName;
                    var item = new ToolStripMenuItem(caName)
                    {
                        Checked = allSelected || owner._statsSelectedCAs.Contains(caName),
                        CheckOnClick = true
                    };
                    menu.cms.Items.Add(item);
                }
                menu.allItem.Click += menu.AllItem_Click;
                // Uses the same keep-open rule as the metrics menu, so several CAs can be toggled
                // in one opening.
                menu.cms.Closing += (_, ce) =>
                {
                    if (ce.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
                        ce.Cancel = Environment.OSVersion.Platform == PlatformID.Win32NT;
                };
                menu.cms.Closed += Environment.OSVersion.Platform == PlatformID.Win32NT ? menu.Cms_Closed : (s, ce) => owner.BeginInvoke(new Action(() => menu.Cms_Closed(s, ce)));
                menu.cms.Show(owner._btnAddCAs, new Point(0, owner._btnAddCAs.Height));
            }

            internal void OnRefreshGrid(object sender, EventArgs e)
            {
                owner._grid3?.Refresh();
            }

            internal void OnZeroFilterChanged(object sender, EventArgs e)
            {
                owner.ApplyStatsZeroFilter();
            }

            internal void OnScreenshotClick(object sender, EventArgs e)
            {
                // Does nothing when the grid is missing or has no rows.
                if (owner._grid3 == null || owner._grid3.Rows.Count == 0)
                    return;

                // Captures the grid at its current on-screen size, so rows scrolled out of view
                // are not in the image.
                int width = owner._grid3.Width;
                int height = owner._grid3.Height;
                using (var bitmap = new Bitmap(width, height))
                {
                    owner._grid3.DrawToBitmap(bitmap, new Rectangle(0, 0, width, height));
                    try
                    {
                        // Clipboard errors are ignored so that saving the file still goes ahead.
                        owner.TryCopyImageToClipboard(bitmap);
                    }
                    catch
                    {
                    }

                    // The file goes to the user's Pictures folder, and its name carries a local
                    // timestamp down to the second (pattern yyyyMMdd_HHmmss).
                    string filePath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                        $"Lordalin_Statistics_{DateTime.Now:yyyyMMdd_HHmmss}.png");
                    try
                    {
                        bitmap.Save(filePath, ImageFormat.Png);
                        AppDialog.Show(owner, "Screenshot saved to:\n" + filePath + "\n\nAlso copied to clipboard.", "Screenshot Saved",
                            MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, false);
                    }
                    catch (Exception ex)
                    {
                        AppDialog.Show(owner, "Could not save screenshot:\n" + ex.Message, "Screenshot Failed",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, false);
                    }
                }
            }

            internal void OnCenterGrid(object sender, EventArgs e)
            {
                owner.CenterStatsGrid();
            }

            // Moves the TOTAL row to the top and keeps legend rows at the bottom.
            internal void OnReorderSummaryRows(object sender, EventArgs e)
            {
                // Finds the first row whose first cell reads "TOTAL".
                var grid = owner._grid3;
                int totalIndex = -1;
                for (int i = 0; i < grid.Rows.Count; i++)
                {
                    if (grid.Rows[i].Cells[0].Value?.ToString() == "TOTAL")
                    {
                        totalIndex = i;
                        break;
                    }
                }
                // Index 0 needs no move and -1 means there is no TOTAL row. The moved row is
                // rebuilt from its cell values only, so its style has to be applied again with
                // ApplyTotalRowStyle.
                if (totalIndex > 0)
                {
                    object[] totalValues = grid.Rows[totalIndex].Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray();
                    grid.Rows.RemoveAt(totalIndex);
                    grid.Rows.Insert(0, totalValues);
                    ApplyTotalRowStyle(grid.Rows[0]);
                }

                // Legend rows are collected bottom-up and each is inserted at the front of the
                // list, which keeps their top-to-bottom order. Each is removed from the grid as it
                // is found.
                var legends = new List<(Color color, string text)>();
                for (int i = grid.Rows.Count - 1; i >= 0; i--)
                {
                    if (grid.Rows[i].Tag?.ToString() == "LEGEND")
                    {
                        legends.Insert(0, (grid.Rows[i].DefaultCellStyle.BackColor, grid.Rows[i].Cells[0].Value?.ToString() ?? ""));
                        grid.Rows.RemoveAt(i);
                    }
                }

                // Each legend is appended at the end with empty cells and its text in the first
                // cell. Its back colour is also used as the selection colour, so selecting it does
                // not change how it looks.
                object[] emptyValues = new object[grid.Columns.Count];
                foreach (var (color, text) in legends)
                {
                    int index = grid.Rows.Add(emptyValues);
                    DataGridViewRow row = grid.Rows[index];
                    row.Tag = "LEGEND";
                    row.DefaultCellStyle.BackColor = color;
                    row.DefaultCellStyle.SelectionBackColor = color;
                    row.DefaultCellStyle.SelectionForeColor = Color.FromArgb(50, 60, 80);
                    row.Cells[0].Value = text;
                }
            }

            // Paints legend rows across the full width and two-level grouped column headers.
            internal void OnGridCellPainting(object sender, DataGridViewCellPaintingEventArgs e)
            {
                var grid = owner._grid3;
                // On legend rows, every cell paints only its background and bottom border. The
                // text is drawn once, from the last column, across the full row width.
                if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && grid.Rows[e.RowIndex].Tag?.ToString() == "LEGEND")
                {
                    e.Handled = true;
                    using (var brush = new SolidBrush(grid.Rows[e.RowIndex].DefaultCellStyle.BackColor))
                        e.Graphics.FillRectangle(brush, e.CellBounds);
                    using (var pen = new Pen(grid.GridColor))
                        e.Graphics.DrawLine(pen, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);

                    if (e.ColumnIndex == grid.Columns.Count - 1)
                    {
                        int totalWidth = grid.Columns.Cast<DataGridViewColumn>().Sum(c => c.Width);
                        // With columns 100, 80 and 80 pixels wide, totalWidth is 260, and the last
                        // cell's right edge minus 260 gives the left edge of the first column, so
                        // the text is centred over all columns.
                        int left = e.CellBounds.Right - totalWidth;
                        var textBounds = new Rectangle(left, e.CellBounds.Y, totalWidth, e.CellBounds.Height);
                        string legendText = grid.Rows[e.RowIndex].Cells[0].Value?.ToString() ?? "";
                        // The clip is saved and restored so that the wide text rectangle does not
                        // affect painting after this cell.
                        GraphicsState saved = e.Graphics.Save();
                        e.Graphics.SetClip(textBounds, CombineMode.Replace);
                        TextRenderer.DrawText(e.Graphics, legendText, grid.Font, textBounds, Color.FromArgb(50, 60, 80),
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        e.Graphics.Restore(saved);
                    }
                    return;
                }

                // Apart from legend rows, only column header cells are drawn here, and only when
                // header groups exist. Every other cell keeps the default painting.
                if (e.RowIndex != -1 || e.ColumnIndex < 0)
                    return;
                if (owner._statsHeaderGroups.Count == 0)
                    return;

                e.Handled = true;
                Graphics g = e.Graphics;
                Rectangle bounds = e.CellBounds;
                Font font = grid.ColumnHeadersDefaultCellStyle.Font ?? grid.Font;
                Color foreColor = grid.ColumnHeadersDefaultCellStyle.ForeColor;
                Color backColor = grid.ColumnHeadersDefaultCellStyle.BackColor;
                int half = bounds.Height / 2;
                const TextFormatFlags headerFlags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;

                using (var brush = new SolidBrush(backColor))
                    g.FillRectangle(brush, bounds);

                (string, int, int) group = default;
                // Each group is a tuple of title, first column and last column, both columns
                // inclusive. The first group that contains this column is used.
                foreach (var candidate in owner._statsHeaderGroups)
                {
                    if (e.ColumnIndex >= candidate.Item2 && e.ColumnIndex <= candidate.Item3)
                    {
                        group = candidate;
                        break;
                    }
                }

                // Column 0, and any column in no group (left at the default tuple of null, 0, 0),
                // gets a single full-height header.
                bool ungrouped = e.ColumnIndex == 0 || (group.Item1 == null && group.Item2 == 0 && group.Item3 == 0);
                if (ungrouped)
                {
                    TextRenderer.DrawText(g, grid.Columns[e.ColumnIndex].HeaderText, font, bounds, foreColor, headerFlags);
                }
                else
                {
                    // A grouped column draws its own header in the lower half. A 40-pixel header
                    // gives half = 20, so the column text spans y+20 to y+40 and the upper band is
                    // left for the group title.
                    var lowerBounds = new Rectangle(bounds.X, bounds.Y + half, bounds.Width, bounds.Height - half);
                    TextRenderer.DrawText(g, grid.Columns[e.ColumnIndex].HeaderText, font, lowerBounds, foreColor, headerFlags);
                    using (var separator = new Pen(Color.FromArgb(100, 255, 255, 255)))
                        g.DrawLine(separator, bounds.X, bounds.Y + half, bounds.Right, bounds.Y + half);

                    // The group title is drawn once, from the group's last column, leftwards
                    // across the summed widths of its columns. The sum stops at the grid's column
                    // count.
                    if (e.ColumnIndex == group.Item3)
                    {
                        int groupWidth = 0;
                        for (int col = group.Item2; col <= group.Item3 && col < grid.Columns.Count; col++)
                            groupWidth += grid.Columns[col].Width;
                        int groupLeft = bounds.Right - groupWidth;
                        var groupBounds = new Rectangle(groupLeft, bounds.Y, groupWidth, half);
                        GraphicsState saved = g.Save();
                        g.SetClip(groupBounds, CombineMode.Replace);
                        TextRenderer.DrawText(g, group.Item1, font, groupBounds, foreColor, headerFlags);
                        g.Restore(saved);
                    }

                    // A full-height vertical line follows a group's last column. Between columns
                    // inside a group, the line covers only the lower half, so the title band reads
                    // as one merged cell.
                    bool lastInGroup = e.ColumnIndex == group.Item3;
                    using (var gridPen = new Pen(grid.GridColor))
                    {
                        int x = bounds.Right - 1;
                        int top = lastInGroup ? bounds.Y : bounds.Y + half;
                        g.DrawLine(gridPen, x, top, x, bounds.Bottom - 1);
                    }
                }

                // Every custom-drawn header cell gets a bottom border.
                using (var bottomPen = new Pen(grid.GridColor))
                    g.DrawLine(bottomPen, bounds.X, bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);
            }

            // Removes status shading from data cells when the option is checked.
            internal void OnGridCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
            {
                var grid = owner._grid3;
                // Leaves header cells alone, does nothing unless the remove-shading option is
                // checked, and keeps legend and TOTAL rows as they are.
                if (e.RowIndex < 0)
                    return;
                if (!owner._chkRemoveShading.Checked)
                    return;
                if (grid.Rows[e.RowIndex].Tag?.ToString() == "LEGEND")
                    return;
                if (grid.Rows[e.RowIndex].Cells[0].Value?.ToString() == "TOTAL")
                    return;

                // Only the three status shades, grey (210,210,210), light green (224,248,224) and
                // light red (255,230,230), are removed. Any other cell colour is kept.
                Color cellBack = grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Style.BackColor;
                if (cellBack != Color.FromArgb(210, 210, 210)
                    && cellBack != Color.FromArgb(224, 248, 224)
                    && cellBack != Color.FromArgb(255, 230, 230))
                    return;
                if (e.CellStyle == null)
                    return;

                // Odd rows take the alternating back colour when one is set, so the cell looks
                // like an unshaded cell of its own row.
                bool alternate = e.RowIndex % 2 == 1;
                e.CellStyle.BackColor = alternate && grid.AlternatingRowsDefaultCellStyle.BackColor != Color.Empty
                    ? grid.AlternatingRowsDefaultCellStyle.BackColor
                    : grid.DefaultCellStyle.BackColor;
                e.CellStyle.ForeColor = grid.DefaultCellStyle.ForeColor;
            }
        }
    }
    public partial class MainForm
    {
        /// <summary>Closes the Add Columns menu: the checked metrics become the statistics selection.</summary>
        private sealed partial class AddColumnsMenuScope
        {
            public StatisticsTabScope statisticsTab;
            public ContextMenuStrip cms;

            /// <summary>
            /// Passes the menu to StatsMetricsMenu_Closed on the owning form, which reads the item
            /// states.
            /// </summary>
            internal void Cms_Closed(object sender, ToolStripDropDownClosedEventArgs e) => statisticsTab.owner.StatsMetricsMenu_Closed(cms);
        }

        /// <summary>The Add CAs menu: "All CAs" toggles every CA; closing it stores the checked CAs.</summary>
        private sealed partial class AddCAsMenuScope
        {
            public StatisticsTabScope statisticsTab;
            public ContextMenuStrip cms;
            public ToolStripMenuItem allItem;

            /// <summary>
            /// Delegates to the static StatsCaMenuAll_Click with both the menu and the "All CAs"
            /// item, so it can update the CA items together.
            /// </summary>
            internal void AllItem_Click(object sender, EventArgs e) => StatsCaMenuAll_Click(cms, allItem);

            /// <summary>
            /// Passes the menu to StatsCaMenu_Closed on the owning form once the menu has closed.
            /// </summary>
            internal void Cms_Closed(object sender, ToolStripDropDownClosedEventArgs e) => statisticsTab.owner.StatsCaMenu_Closed(cms);
        }

        /// <summary>The TOTAL row of the statistics grid: bold on a light blue band.</summary>
        private static void ApplyTotalRowStyle(DataGridViewRow row)
        {
            // A new bold font is created on every call, so each TOTAL row gets its own Font
            // object.
            row.DefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            row.DefaultCellStyle.BackColor = Color.FromArgb(220, 232, 248);
            row.DefaultCellStyle.ForeColor = Color.FromArgb(20, 40, 90);
        }
    }
}
