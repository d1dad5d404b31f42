/*
 * Supports several server-detail views of the main form: risk cards that expand and can have an
 * acceptance added or removed, a remote HKLM registry reader, a config-file browser that reaches
 * remote disks through admin shares, and GPO hardening cards filled from an LDAP lookup. Each
 * accept or remove first asks for a reason or TOTP confirmation. It then writes through
 * AppSettings and records an AuditService entry. Finally it reloads Owner._acceptedRisks from
 * storage and re-renders the view, so the in-memory dictionary always matches what was saved.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
using System.Text.Json.Serialization;
using static System.Math;
using Microsoft.Win32;

namespace Lordalin;

public partial class MainForm
{
    // ══════════════════════════════════════════════════════════════════════
    //  OVERVIEW — expandable risk card with accept / undo actions
    // ══════════════════════════════════════════════════════════════════════
    private sealed class OverviewRiskCard
    {
        /// <summary>
        /// Per-card state held by the event handlers; the handlers read acceptance from
        /// Owner._acceptedRisks by RiskKey rather than keeping their own flag.
        /// </summary>
        public MainForm Owner = null!;
        public Panel CardsHost = null!;
        public string RiskKey = "";
        public PkiRiskFinding Finding = null!;
        public bool Expanded;
        /// <summary>
        /// Pixel height the card grows by on expand and shrinks by on collapse.
        /// </summary>
        public int DetailHeight;
        public Panel DetailPanel = null!;
        public Panel Card = null!;
        public Label Arrow = null!;

        /// <summary>
        /// Unlike UndoRisk_Click, this does not check first whether RiskKey is currently accepted.
        /// </summary>
        public void RemoveRisk_Click(object? sender, EventArgs e) => RemoveAcceptedRisk();

        public void AcceptRisk_Click(object? sender, EventArgs e)
        {
            // Only opens the accept flow when the risk is not already accepted, so a second click
            // cannot create a duplicate acceptance.
            if (!Owner._acceptedRisks.ContainsKey(RiskKey))
                Owner.AcceptOverviewRisk(Finding);
        }

        public void UndoRisk_Click(object? sender, EventArgs e)
        {
            if (!Owner._acceptedRisks.ContainsKey(RiskKey)) return;
            RemoveAcceptedRisk();
        }

        public void ToggleDetail_Click(object? sender, EventArgs e)
        {
            Expanded = !Expanded;
            // Example: with DetailHeight 120, expanding adds 120 to the card height and moves
            // every later control down by 120, and collapsing undoes both.
            int delta = Expanded ? DetailHeight : -DetailHeight;
            DetailPanel.Visible = Expanded;
            Card.Height += delta;
            Arrow.Text = Expanded ? "▼" : "▶";
            bool below = false;
            // Relies on CardsHost.Controls being in top-to-bottom order: every control after this
            // card in the collection is shifted, and the ones before it stay put.
            foreach (Control c in CardsHost.Controls)
            {
                if (below) c.Top += delta;
                if (c == Card) below = true;
            }
        }

        public void UpdateMenuState(ToolStripMenuItem mnuAccept, ToolStripMenuItem mnuUndo)
        {
            // Exactly one of the two menu items is enabled, matching whether this risk is
            // currently accepted.
            bool accepted = Owner._acceptedRisks.ContainsKey(RiskKey);
            mnuAccept.Enabled = !accepted;
            mnuUndo.Enabled   = accepted;
        }

        private void RemoveAcceptedRisk()
        {
            // A null result is treated as failed verification. A non-null but empty name still
            // passes and is simply left out of the audit details.
            string? authUser = Owner.VerifyTotp($"Remove accepted risk for {Finding.CheckName} on {Finding.Server}", "RemoveAcceptedRisk");
            if (authUser == null)
            {
                MessageBox.Show(Lang.T("Verification failed — action cancelled."), Lang.T("Access Denied"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string prior = "";
            // The prior approver, reason and acceptance time are read before deletion so the audit
            // entry can keep them once the stored record is gone.
            if (Owner._acceptedRisks.TryGetValue(RiskKey, out var existing))
                prior = $"PriorApprover={existing.Item1}; PriorReason={existing.Item3}; AcceptedOn={existing.Item4}";
            try
            {
                AppSettings.DeleteAcceptedRisk(RiskKey);
                string details = $"Server={Finding.Server}; Check={Finding.CheckName}";
                if (!string.IsNullOrEmpty(prior))    details += "; " + prior;
                if (!string.IsNullOrEmpty(authUser)) details += "; AuthUser=" + authUser;
                // Logged as a success only after DeleteAcceptedRisk returns without throwing.
                AuditService.Log("RemoveAcceptedRisk", "Assessment=" + RiskKey, details, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not remove from registry:\n" + ex.Message, "Registry Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A failed delete is audited as unsuccessful and returns before the reload, so the
                // dictionary and the view stay unchanged.
                AuditService.Log("RemoveAcceptedRisk", "Assessment=" + RiskKey, ex.Message, false);
                return;
            }
            // Reloaded from storage instead of removing the key locally, then the overview filter
            // and any open server detail are refreshed.
            Owner._acceptedRisks = AppSettings.LoadAcceptedRisks();
            Owner.ApplyOverviewFilter();
            Owner._refreshActiveServerDetail?.Invoke();
        }
    }

    private void CopyCellText(string cellRaw)
    {
        try
        {
            // An empty cell copies nothing; clipboard failures are swallowed so a copy action
            // never raises an error dialog.
            if (!string.IsNullOrEmpty(cellRaw)) TryCopyToClipboard(cellRaw, false);
        }
        catch { }
    }

    private void CopyReferenceUrls(string[] refUrls)
    {
        // URLs are copied one per line.
        try { TryCopyToClipboard(string.Join("\n", refUrls), false); }
        catch { }
    }

    // ══════════════════════════════════════════════════════════════════════
    //  REGISTRY — remote values and key tree
    // ══════════════════════════════════════════════════════════════════════
    private static List<(string Name, string Kind, string Value)> ReadRemoteRegistryValues(string srv, string keyPath)
    {
        var values = new List<(string Name, string Kind, string Value)>();
        // Connection or access errors here are not caught and reach the caller. Only a missing
        // subkey yields an empty list.
        using var hklm = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, srv);
        using var key  = hklm.OpenSubKey(keyPath);
        if (key == null) return values;
        // Values are returned sorted by name; the unnamed default value is shown as "(Default)",
        // and each value is formatted according to its registry kind.
        foreach (var name in key.GetValueNames().OrderBy(n => n))
        {
            object? raw = key.GetValue(name);
            var kind = key.GetValueKind(name);
            values.Add((string.IsNullOrEmpty(name) ? "(Default)" : name, kind.ToString(), FormatRegistryValue(raw, kind)));
        }
        return values;
    }

    private static (List<TreeNode> Nodes, string Error, bool AuthFailed) LoadRemoteRegistryTree(string server, string[] basePaths)
    {
        try
        {
            // A failure to connect to the remote hive returns an empty node list with the message
            // and whether it was an authentication error, so the caller can prompt for
            // credentials.
            using var hklm = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server);
            var nodes = new List<TreeNode>();
            foreach (var path in basePaths)
            {
                try
                {
                    // Each base path is tried on its own: a missing or unreadable path is skipped
                    // and the remaining paths still load.
                    using var key = hklm.OpenSubKey(path);
                    if (key != null)
                        nodes.Add(BuildRegistryTree(key, path.Split('\\').Last(), server, path, 0));
                }
                catch { }
            }
            return (nodes, "", false);
        }
        catch (Exception ex)
        {
            return (new List<TreeNode>(), ex.Message, IsAuthError(ex));
        }
    }

    /// <summary>
    /// Matches keys that begin with the path followed by '#', ignoring case; e.g. path "A\B"
    /// matches "a\b#Value" but not "A\BC#x".
    /// </summary>
    private static bool IsUnderPath(string key, string path) =>
        key.StartsWith(path + "#", StringComparison.OrdinalIgnoreCase);

    // ══════════════════════════════════════════════════════════════════════
    //  CONFIG FILES — local or admin-share access
    // ══════════════════════════════════════════════════════════════════════
    private sealed class ConfigFileBrowser
    {
        public MainForm Owner = null!;
        public string Server = "";
        public string Role = "";
        public bool IsLocal;
        /// <summary>
        /// Path holds the access path, a UNC admin-share path when the server is remote, so it can
        /// be opened directly.
        /// </summary>
        public List<(string Desc, string Path)> Files = new();
        public Label TitleLabel = null!;
        public RichTextBox ContentBox = null!;
        public Panel? ActiveFileRow;
        public Label? ActiveFileLabel;
        public Panel? ActiveCapturedRow;
        public Label? ActiveCapturedLabel;

        /// <summary>
        /// Rewrites a drive path onto the admin share when remote: "C:\Windows\x.config" on server
        /// S becomes "\\S\C$\Windows\x.config". Expects a drive letter at index 0 and a colon at
        /// index 1.
        /// </summary>
        public string ToAccessPath(string local)
        {
            if (!IsLocal)
                return $"\\\\{Server}\\{local[0]}$" + local.Substring(2);
            return local;
        }

        public string ExpandPath(string p)
        {
            if (string.IsNullOrEmpty(p)) return p;
            // Locally the real environment is used. Remotely only the listed variables are
            // replaced, with fixed C: locations, and any other variable stays unexpanded.
            if (IsLocal) return Environment.ExpandEnvironmentVariables(p);
            return ReplaceCi(ReplaceCi(ReplaceCi(ReplaceCi(ReplaceCi(ReplaceCi(p,
                    "%SystemRoot%",   @"C:\Windows"),
                    "%windir%",       @"C:\Windows"),
                    "%SystemDrive%",  "C:"),
                    "%IIS_BIN%",      @"C:\Windows\System32\inetsrv"),
                    "%IIS_WWW_ROOT%", @"C:\inetpub\wwwroot"),
                    "%HOMEDRIVE%",    "C:");
        }

        public void AddFile(string desc, string local)
        {
            string expanded = ExpandPath(local);
            // A path still starting with an unexpanded variable, such as "%ProgramFiles%\x", has
            // no colon at index 1 and is skipped, as is any file that does not exist at its access
            // path.
            if (string.IsNullOrEmpty(expanded) || expanded[1] != ':') return;
            string path = ToAccessPath(expanded);
            if (File.Exists(path)) Files.Add((desc, path));
        }

        public void AddFolderFiles(string local, string pattern)
        {
            string folder = ToAccessPath(ExpandPath(local));
            // The existence check is done only locally; for a remote share an authentication error
            // has to surface from GetFiles so the credential prompt below can run.
            if (IsLocal && !Directory.Exists(folder)) return;
            try
            {
                foreach (var file in Directory.GetFiles(folder, pattern).OrderBy(x => x))
                    Files.Add((Path.GetFileName(file), file));
            }
            catch (Exception ex) when (IsAuthError(ex))
            {
                // After credentials are supplied the listing is retried once; a second failure,
                // and any non-authentication error, leaves Files unchanged.
                if (Owner.PromptServerCredentials(Server, Role))
                {
                    try
                    {
                        foreach (var file in Directory.GetFiles(folder, pattern).OrderBy(x => x))
                            Files.Add((Path.GetFileName(file), file));
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Case-insensitive, matching Windows path rules, so the same file reached with different
        /// casing is not listed twice.
        /// </summary>
        public bool ContainsFile(string path) =>
            Files.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));

        public void CopyUri(string uri)
        {
            try { Owner.TryCopyToClipboard(uri, false); }
            catch { }
        }

        public void SelectCapturedRow(Panel row, Label lblDesc, string capName, string capContent)
        {
            // Captured rows and file rows keep separate highlight state, so selecting one kind
            // does not clear the highlight on the other.
            if (ActiveCapturedRow != null)
            {
                ActiveCapturedRow.BackColor = Color.Transparent;
                ActiveCapturedLabel!.Font   = new Font("Segoe UI", 9f);
            }
            row.BackColor = Owner._userSettings.DarkMode ? DkNavAct : Color.FromArgb(210, 225, 250);
            lblDesc.Font  = new Font("Segoe UI", 9f, FontStyle.Bold);
            ActiveCapturedRow   = row;
            ActiveCapturedLabel = lblDesc;
            TitleLabel.Text = "  " + capName;
            ContentBox.Text = capContent;
        }

        public void SelectFileRow(string path, Panel row, Label lblDesc)
        {
            if (ActiveFileRow != null)
            {
                ActiveFileRow.BackColor = Color.Transparent;
                ActiveFileLabel!.Font   = new Font("Segoe UI", 9f);
            }
            row.BackColor = Owner._userSettings.DarkMode ? DkNavAct : Color.FromArgb(210, 225, 250);
            lblDesc.Font  = new Font("Segoe UI", 9f, FontStyle.Bold);
            ActiveFileRow   = row;
            ActiveFileLabel = lblDesc;
            TitleLabel.Text = "  " + Path.GetFileName(path);
            ContentBox.Text = "";
            try
            {
                // Read failures are shown in the content box instead of being raised, so a locked
                // or vanished remote file only affects this view.
                ContentBox.Text = File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                ContentBox.Text = "Error reading file:\n" + ex.Message;
            }
        }
    }

    // ---------------------------------------------------------------
    //  GPO Hardening Status — server detail cards
    // ---------------------------------------------------------------
    private sealed class GpoDetailBuilder
    {
        public MainForm Owner = null!;
        public string Server = "";
        public List<string> ServerRoleValues = new();
        public Font FontSub = null!;
        public Font FontHeader = null!;
        public int CardWidth;
        public int Y;
        /// <summary>
        /// Shared with the caller: servers whose LDAP fetch is still running, and servers whose
        /// fetch returned nothing. FetchAppliedGpos updates both on the UI thread.
        /// </summary>
        public HashSet<string> FetchPending = null!;
        public HashSet<string> FetchNoResult = null!;
        public Action<string> RenderServer = null!;

        /// <summary>
        /// True when any of the server's role values matches the role according to
        /// AppSettings.HasRole.
        /// </summary>
        public bool HasRole(string role) =>
            ServerRoleValues.Any(rv => AppSettings.HasRole(rv, role));

        public Panel CreateCard(string title, string body, Color strip, Color bg, int extraH = 0)
        {
            var flags  = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;
            // Text is measured 26 px narrower than the card, with a 9999 px height limit, so the
            // height is whatever the word-wrapped text needs.
            int bodyH  = body.Length > 0
                ? TextRenderer.MeasureText(body, FontSub, new Size(CardWidth - 26, 9999), flags).Height
                : 0;
            int titleH = TextRenderer.MeasureText(title, FontHeader, new Size(CardWidth - 26, 9999), flags).Height;
            // Example: titleH 20, bodyH 45 and extraH 0 give 10 + 20 + 6 + 45 + 10 = 91 px. With
            // an empty body the 6 px gap is dropped as well. Y is not advanced here; the caller
            // moves it after adding the card.
            int height = 10 + titleH + (bodyH > 0 ? 6 + bodyH : 0) + 10 + extraH;

            var card = new Panel
            {
                Location  = new Point(14, Y),
                Size      = new Size(CardWidth, height),
                BackColor = bg,
                Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // Coloured 5 px strip on the left edge; the labels start at x 13 to clear it.
            card.Controls.Add(new Panel { Location = new Point(0, 0), Size = new Size(5, height), BackColor = strip });
            card.Controls.Add(new Label
            {
                Text = title, Location = new Point(13, 10), Size = new Size(CardWidth - 22, titleH),
                Font = FontHeader, ForeColor = strip, AutoSize = false
            });
            if (bodyH > 0)
                card.Controls.Add(new Label
                {
                    Text = body, Location = new Point(13, 10 + titleH + 6), Size = new Size(CardWidth - 22, bodyH),
                    Font = FontSub, ForeColor = Color.FromArgb(40, 40, 60), AutoSize = false
                });
            return card;
        }

        public void AcceptGpoRisk(string riskKey, string gpoName)
        {
            // The approver is the Windows account running the program and is recorded next to the
            // TOTP-confirmed name.
            string approver = WindowsIdentity.GetCurrent().Name;
            using var dlg = new Form
            {
                Text            = "Accept GPO Risk — " + gpoName,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition   = FormStartPosition.CenterParent,
                MaximizeBox     = false,
                MinimizeBox     = false,
                ShowInTaskbar   = false,
                ClientSize      = new Size(480, 230)
            };
            dlg.Controls.Add(new Label { Text = "GPO: " + gpoName, Location = new Point(16, 16), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) });
            dlg.Controls.Add(new Label { Text = "Approver: " + approver, Location = new Point(16, 40), AutoSize = true, Font = new Font("Segoe UI", 8.5f) });
            dlg.Controls.Add(new Label { Text = "Reason / mitigation:", Location = new Point(16, 68), AutoSize = true, Font = new Font("Segoe UI", 8.5f) });
            var txtReason = new TextBox
            {
                Location   = new Point(16, 88),
                Size       = new Size(448, 68),
                Multiline  = true,
                ScrollBars = ScrollBars.Vertical,
                Font       = new Font("Segoe UI", 9f)
            };
            dlg.Controls.Add(txtReason);
            var lblErr = new Label
            {
                Text = "", Location = new Point(16, 162), AutoSize = true,
                ForeColor = Color.FromArgb(180, 40, 40), Font = new Font("Segoe UI", 8.5f)
            };
            dlg.Controls.Add(lblErr);
            var btnAccept = new Button
            {
                Text = "Accept Risk", DialogResult = DialogResult.OK,
                Location = new Point(284, 192), Size = new Size(90, 28),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(100, 40, 160), ForeColor = Color.White
            };
            btnAccept.FlatAppearance.BorderSize = 0;
            var btnCancel = new Button
            {
                Text = "Cancel", DialogResult = DialogResult.Cancel,
                Location = new Point(382, 192), Size = new Size(80, 28),
                FlatStyle = FlatStyle.Flat
            };
            dlg.Controls.AddRange(new Control[] { btnAccept, btnCancel });
            dlg.AcceptButton  = btnAccept;
            dlg.CancelButton  = btnCancel;
            dlg.ActiveControl = txtReason;
            btnAccept.Click += (_, _) =>
            {
                // Resetting DialogResult to None keeps the dialog open until a non-blank reason is
                // entered.
                if (string.IsNullOrWhiteSpace(txtReason.Text))
                {
                    lblErr.Text = "Please enter a reason before accepting.";
                    dlg.DialogResult = DialogResult.None;
                }
            };
            if (Owner._userSettings.DarkMode) ApplyDarkModeWalk(dlg);
            if (dlg.ShowDialog(Owner) != DialogResult.OK) return;

            string reason = txtReason.Text.Trim();
            // Verification happens only after the reason dialog is confirmed; a null result aborts
            // before anything is saved.
            string? otpApprover = Owner.VerifyTotp("Accept GPO risk: " + riskKey + "; Approver=" + approver, "AcceptGpoRisk");
            if (otpApprover == null)
            {
                MessageBox.Show(Lang.T("Verification failed — risk not accepted."), Lang.T("Access Denied"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                AppSettings.SaveAcceptedRisk(riskKey, approver, otpApprover, reason);
            }
            catch (Exception ex)
            {
                // On a save failure no audit entry is written and the view is left as it was.
                MessageBox.Show("Could not save to registry:\n" + ex.Message, "Registry Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            AuditService.Log("AcceptGpoRisk", riskKey,
                $"GPO={gpoName}; Server={Server}; Approver={approver}; OtpApprover={otpApprover}; Reason={reason}", true);
            // Reloaded from storage, then the server is re-rendered so its cards show the new
            // acceptance.
            Owner._acceptedRisks = AppSettings.LoadAcceptedRisks();
            RenderServer(Server);
        }

        public void FetchAppliedGpos(string capturedServer)
        {
            List<AppliedGpoEntry> ldapGpos;
            try
            {
                // Any LDAP failure is treated the same as finding no applied GPOs.
                ldapGpos = GpoService.GetAppliedGposViaLdap(capturedServer);
            }
            catch
            {
                ldapGpos = new List<AppliedGpoEntry>();
            }
            // The shared sets and _liveServerCollections are updated inside BeginInvoke, so the
            // changes run on the form's UI thread.
            Owner.BeginInvoke(() =>
            {
                FetchPending.Remove(capturedServer);
                if (ldapGpos.Count > 0)
                {
                    if (Owner._liveServerCollections.TryGetValue(capturedServer, out var existing))
                    {
                        // Existing collected data is filled only when it has no GPO entries yet,
                        // so earlier entries are neither overwritten nor duplicated.
                        if (existing.AppliedGpos.Count == 0)
                            existing.AppliedGpos.AddRange(ldapGpos);
                    }
                    else
                    {
                        Owner._liveServerCollections[capturedServer] = new ServerCollectionData
                        {
                            AppliedGpos = new List<AppliedGpoEntry>(ldapGpos)
                        };
                    }
                    // The scan timestamp is taken in UTC to the second, with a trailing Z.
                    string scanTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss") + "Z";
                    var collData = Owner._liveServerCollections[capturedServer];
                    // The scan batch is saved on a thread-pool task so the UI thread does not wait
                    // for it.
                    Task.Run(() => AuditService.SaveServerScanBatch(scanTime,
                        new[] { (capturedServer, collData.Role, collData) }));
                }
                else
                {
                    FetchNoResult.Add(capturedServer);
                }
                // Re-rendered in both cases, so the view leaves its pending state with either the
                // GPO list or a no-result state.
                RenderServer(capturedServer);
            });
        }
    }
}

public partial class MainForm
{
    // string.Replace with a StringComparison is .NET Core only; this is its case-insensitive form.
    private static string ReplaceCi(string s, string find, string with) =>
        System.Text.RegularExpressions.Regex.Replace(s, System.Text.RegularExpressions.Regex.Escape(find),
            with.Replace("$", "$$"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
}
