/*
 * Manages External Account Binding credentials for ACME enrolment from one tab: a grid lists the
 * stored credentials, and buttons generate, revoke or remove them. Every change follows the same
 * order: a license check, an operator confirmation or input dialog, TOTP verification, the store
 * call on a worker thread, an audit entry, and then a grid reload. The grid rows keep the key ID
 * in their Tag, and the selection handler uses it to decide which buttons are enabled. The HMAC
 * key reaches the screen only through the one-time secret dialog, because the grid has no column
 * for it.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using Lordalin.Helpers;
using Lordalin.Models;

namespace Lordalin;

// ── ACME EAB Clients tab ─────────────────────────────────────────────────────
// Issue / list / revoke / remove External Account Binding credentials for
// restricted-mode ACME enrolment.
public partial class MainForm
{
    /// <summary>
    /// Builds the tab and wires its handlers; the grid, the two action buttons and the status label
    /// are kept in fields so the async handlers can reach them later.
    /// </summary>
    private Panel BuildTabOpsAcmeClients()
    {
        var tab = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };

        var hdr = new Panel
        {
            Dock      = DockStyle.Top,
            Height    = 84,
            BackColor = ClrBackground,
            Padding   = new Padding(16, 10, 16, 0)
        };
        var lblTitle = new Label
        {
            Text      = "ACME Clients",
            Location  = new Point(16, 6),
            AutoSize  = true,
            Font      = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = Color.FromArgb(25, 70, 155)
        };
        var lblHelp  = new Label
        {
            Location  = new Point(18, 40),
            AutoSize  = true,
            MaximumSize = new Size(760, 0),
            Font      = new Font("Segoe UI", 8.5f),
            ForeColor = Color.FromArgb(70, 70, 90),
            Text      = "External Account Binding (EAB) credentials for restricted-mode ACME enrolment — each bound to a change ticket, source IP, and server owner. The HMAC key is shown ONCE at generation; give the key-id + key to the client (e.g. certbot --eab-kid / --eab-hmac-key)."
        };
        var btnRefreshAcme = new Button
        {
            Text      = "  ↻  Refresh",
            Location  = new Point(720, 6),
            Width     = 110,
            Height    = 28,
            Anchor    = AnchorStyles.Top | AnchorStyles.Right,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(60, 100, 160),
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 9f)
        };
        btnRefreshAcme.FlatAppearance.BorderSize = 0;
        hdr.Controls.AddRange(new Control[] { lblTitle, lblHelp, btnRefreshAcme });

        // Columns are addressed by Name elsewhere: the selection handler reads Cells["Status"], so
        // renaming that column breaks button enabling.
        _acmeGrid = MakeGrid();
        _acmeGrid.Dock = DockStyle.Fill;
        _acmeGrid.AllowUserToAddRows = false;
        _acmeGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "KeyId",   HeaderText = "Key ID",        FillWeight = 28, ReadOnly = true });
        _acmeGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Cmt",     HeaderText = "Change #",      FillWeight = 14, ReadOnly = true });
        _acmeGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ip",      HeaderText = "Source IP",     FillWeight = 16, ReadOnly = true });
        _acmeGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Owner",   HeaderText = "Server Owner",  FillWeight = 20, ReadOnly = true });
        _acmeGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Created", HeaderText = "Created (UTC)", FillWeight = 14, ReadOnly = true });
        _acmeGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status",  HeaderText = "Status",        FillWeight = 8,  ReadOnly = true });
        _acmeGrid.SelectionChanged += AcmeGrid_SelectionChanged;

        var btnBar = new Panel
        {
            Dock      = DockStyle.Bottom,
            Height    = 50,
            BackColor = ClrBackground,
            Padding   = new Padding(16, 8, 16, 8)
        };
        var btnCreate = new Button
        {
            Text      = "  +  Generate credential…",
            Location  = new Point(16, 10),
            Width     = 210,
            Height    = 30,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(20, 110, 60),
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        btnCreate.FlatAppearance.BorderSize = 0;
        _acmeBtnRevoke = new Button
        {
            Text      = "Revoke",
            Location  = new Point(236, 10),
            Width     = 110,
            Height    = 30,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(190, 110, 30),
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
            Enabled   = false
        };
        _acmeBtnRevoke.FlatAppearance.BorderSize = 0;
        _acmeBtnRemove = new Button
        {
            Text      = "Remove",
            Location  = new Point(356, 10),
            Width     = 110,
            Height    = 30,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(170, 40, 40),
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
            Enabled   = false
        };
        _acmeBtnRemove.FlatAppearance.BorderSize = 0;
        _acmeLblStatus = new Label
        {
            Location = new Point(476, 17),
            AutoSize = true,
            Font     = new Font("Segoe UI", 8.5f, FontStyle.Italic),
            ForeColor = Color.FromArgb(160, 90, 20)
        };
        btnBar.Controls.AddRange(new Control[] { btnCreate, _acmeBtnRevoke, _acmeBtnRemove, _acmeLblStatus });

        // The Fill grid is added before the Bottom and Top panels because WinForms docks the
        // last-added control first, so the grid takes only the space the panels leave over.
        tab.Controls.Add(_acmeGrid);
        tab.Controls.Add(btnBar);
        tab.Controls.Add(hdr);

        btnRefreshAcme.Click  += async (_, __) => await LoadAcmeClientsAsync();
        btnCreate.Click       += async (_, __) => await CreateAcmeClientAsync();
        _acmeBtnRevoke.Click  += async (_, __) => await MutateAcmeClientAsync("revoke", "Revoked");
        _acmeBtnRemove.Click  += async (_, __) => await MutateAcmeClientAsync("remove", "Removed");

        // Loads only while the grid is empty, so switching back to the tab keeps the current rows;
        // later reloads come from the Refresh button or from the actions themselves.
        tab.VisibleChanged += (_, __) =>
        {
            if (tab.Visible && _acmeGrid.Rows.Count == 0) _ = LoadAcmeClientsAsync();
        };

        return tab;
    }

    /// <summary>Prompt for the ticketing fields shown on the issue dialog (CMT#, source IP, owner).
    /// Returns false if cancelled.</summary>
    private bool PromptAcmeClient(out string cmt, out string ip, out string owner)
    {
        // The out parameters must be assigned on the cancel path too, so they start empty.
        cmt = ip = owner = "";
        using var dlg = new Form
        {
            Text            = "Generate ACME Client Credential",
            StartPosition   = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox     = false,
            MaximizeBox     = false,
            ClientSize      = new Size(520, 200),
            BackColor       = Color.White,
            Font            = new Font("Segoe UI", 9.5f)
        };
        Label L(string t, int y) => new() { Text = t, Location = new Point(16, y + 3), AutoSize = true,
            ForeColor = Color.FromArgb(30, 60, 120) };
        var tbCmt = new TextBox { Location = new Point(210, 16), Width = 290 };
        var tbIp  = new TextBox { Location = new Point(210, 50), Width = 290, PlaceholderText = "expected source IP" };
        var tbOwn = new TextBox { Location = new Point(210, 84), Width = 290 };
        dlg.Controls.AddRange(new Control[]
        {
            L("Change ticket (CMT#):", 16), tbCmt,
            L("Source IP:",             50), tbIp,
            L("Server owner:",          84), tbOwn
        });
        var ok = new Button { Text = "Generate", Width = 100, Height = 30, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(20, 110, 60), ForeColor = Color.White, DialogResult = DialogResult.OK,
            Location = new Point(292, 150) };
        var cancel = new Button { Text = "Cancel", Width = 100, Height = 30,
            DialogResult = DialogResult.Cancel, Location = new Point(400, 150) };
        ok.FlatAppearance.BorderSize = 0;
        dlg.Controls.AddRange(new Control[] { ok, cancel });
        dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        if (_userSettings.DarkMode) { ApplyDarkModeWalk(dlg); }
        // Empty fields are accepted; the values are only trimmed, so a blank ticket, IP or owner
        // goes through to the store as an empty string.
        if (dlg.ShowDialog(this) != DialogResult.OK) return false;
        cmt = tbCmt.Text.Trim(); ip = tbIp.Text.Trim(); owner = tbOwn.Text.Trim();
        return true;
    }

    /// <summary>REALLY OBVIOUS one-time display of the plaintext HMAC key with a copy button.</summary>
    private void ShowAcmeSecret(AcmeClientCredential cred)
    {
        // The key ID and HMAC key are indented on lines of their own so they can be selected
        // cleanly in the read-only box.
        var body = string.Join("\r\n", new[]
        {
            "Give these to the ACME client.",
            "The HMAC key is shown ONLY this once — copy it now.",
            "",
            "Key ID",
            "  " + cred.KeyId,
            "",
            "HMAC key",
            "  " + cred.HmacKey,
            "",
            "Change #  : " + cred.ChangeTicket,
            "Source IP : " + cred.SourceIp,
            "Owner     : " + cred.ServerOwner,
            "",
            "Example (certbot):",
            "  certbot register --server https://<acme-host>/directory \\",
            "    --eab-kid " + cred.KeyId + " \\",
            "    --eab-hmac-key " + cred.HmacKey
        });

        using var dlg = new Form
        {
            Text            = "ACME Client Credential — copy now",
            StartPosition   = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.Sizable,
            MinimizeBox     = false,
            MaximizeBox     = false,
            MinimumSize     = new Size(560, 340),
            ClientSize      = new Size(680, 400),
            BackColor       = Color.White,
            ShowIcon        = false
        };
        var tb = new TextBox
        {
            Multiline   = true,
            ReadOnly    = true,
            Dock        = DockStyle.Fill,
            ScrollBars  = ScrollBars.Vertical,
            WordWrap    = true,
            Font        = new Font("Consolas", 9.5f),
            BackColor   = Color.White,
            Text        = body
        };
        var pnlBtn = new Panel { Dock = DockStyle.Bottom, Height = 46,
            BackColor = Color.FromArgb(245, 247, 252) };
        var copy = new Button { Text = "Copy key", Width = 110, Height = 30, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(60, 100, 160), ForeColor = Color.White };
        var close = new Button { Text = "Close", Width = 96, Height = 30, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(120, 120, 120), ForeColor = Color.White, DialogResult = DialogResult.OK };
        copy.FlatAppearance.BorderSize = 0;
        close.FlatAppearance.BorderSize = 0;

        // The Close button has no anchor, so it is placed from the panel width and placed again on
        // every resize; with a 680-wide panel it sits at 680 − 96 − 16 = 568.
        void PositionButtons()
        {
            copy.Location  = new Point(16, 8);
            close.Location = new Point(pnlBtn.Width - close.Width - 16, 8);
        }
        PositionButtons();
        pnlBtn.Resize += (_, __) => PositionButtons();
        // A clipboard error is swallowed, so the dialog stays open and the key can still be
        // selected in the text box by hand.
        copy.Click += (_, __) => { try { System.Windows.Forms.Clipboard.SetText(cred.HmacKey); } catch { } };
        pnlBtn.Controls.AddRange(new Control[] { copy, close });
        dlg.Controls.Add(tb);
        dlg.Controls.Add(pnlBtn);
        // Enter closes the dialog rather than copying the key.
        dlg.AcceptButton = close;
        if (_userSettings.DarkMode) { ApplyDarkModeWalk(dlg); }
        dlg.ShowDialog(this);
    }
}

// ── ACME Clients tab: state and actions ──
public partial class MainForm
{
    private DataGridView _acmeGrid       = null!;
    private Button       _acmeBtnRevoke  = null!;
    private Button       _acmeBtnRemove  = null!;
    private Label        _acmeLblStatus  = null!;

    // Revoke needs an enabled credential; Remove works on any selected one.
    private void AcmeGrid_SelectionChanged(object? sender, EventArgs e)
    {
        var row = _acmeGrid.CurrentRow;
        // A row counts as selected only if its Tag holds the key ID string that
        // LoadAcmeClientsAsync stores, so a row without a Tag enables neither button.
        bool has = row != null && row.Index >= 0 && row.Tag is string;
        bool enabled = has && (row!.Cells["Status"].Value?.ToString() ?? "") == "Active";
        bool writable = _licenseStatus != AppSettings.LicenseStatus.Expired;
        _acmeBtnRevoke.Enabled = writable && enabled;
        _acmeBtnRemove.Enabled = writable && has;
    }

    /// <summary>Lists the stored EAB credentials (the HMAC key is never shown here).</summary>
    private async Task LoadAcmeClientsAsync()
    {
        _acmeLblStatus.Text = "Loading…";
        // The store is read on a worker thread; the grid is touched only after the await, back on
        // the UI context.
        var list = await Task.Run(Services.AcmeClientStore.Load);
        _acmeGrid.Rows.Clear();
        // Rows are sorted by the Created text with ordinal comparison, descending, so the order is
        // correct only when that text sorts the same way as the time it stands for.
        foreach (var c in list.OrderByDescending(c => c.Created, StringComparer.Ordinal))
        {
            int i = _acmeGrid.Rows.Add(c.KeyId, c.ChangeTicket, c.SourceIp, c.ServerOwner, c.Created, c.Enabled ? "Active" : "Revoked");
            _acmeGrid.Rows[i].Tag = c.KeyId;
            if (!c.Enabled) _acmeGrid.Rows[i].DefaultCellStyle.ForeColor = Color.Gray;
        }
        _acmeGrid.ClearSelection();
        _acmeLblStatus.Text = list.Count == 0 ? "No ACME client credentials." : $"{list.Count} credential(s).";
        // Called directly so the buttons match the cleared selection, without waiting on a
        // SelectionChanged event.
        AcmeGrid_SelectionChanged(_acmeGrid, EventArgs.Empty);
    }

    /// <summary>Asks for the ticket fields, verifies the operator, stores a new credential and shows its key once.</summary>
    private async Task CreateAcmeClientAsync()
    {
        if (!RequireLicensed()) return;
        if (!PromptAcmeClient(out string cmt, out string ip, out string owner)) return;
        // VerifyTotp returning null means failure or cancel; an empty string passes but adds no
        // AuthUser to the audit detail.
        string? authUser = VerifyTotp($"Generate ACME client credential (CMT {cmt}, IP {ip})", "AcmeClientCreate");
        if (authUser == null)
        {
            MessageBox.Show(Lang.T("Verification failed — action cancelled."), Lang.T("Access Denied"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Services.AuditService.Log("AcmeClientCreate", "CMT=" + cmt, "TOTP verification failed or cancelled", false);
            return;
        }
        string auth = string.IsNullOrEmpty(authUser) ? "" : "; AuthUser=" + authUser;
        AcmeClientCredential cred;
        try
        {
            // The store builds the credential, key included; its exception text is audited and
            // shown in the status label.
            cred = await Task.Run(() => Services.AcmeClientStore.Add(cmt, ip, owner));
        }
        catch (Exception ex)
        {
            Services.AuditService.Log("AcmeClientCreate", "CMT=" + cmt, ex.Message + auth, false);
            _acmeLblStatus.Text = "Could not save the credential: " + ex.Message;
            return;
        }
        Services.AuditService.Log("AcmeClientCreate", "KeyId=" + cred.KeyId, $"CMT={cmt}; SourceIp={ip}; Owner={owner}{auth}", true);
        // The secret dialog is modal and comes before the reload, so the key is on screen before
        // the grid refreshes.
        ShowAcmeSecret(cred);
        await LoadAcmeClientsAsync();
        // Set after the reload because LoadAcmeClientsAsync overwrites the status label with its
        // own count.
        _acmeLblStatus.Text = "Generated " + cred.KeyId;
    }

    /// <summary>Revokes (disables) or removes the selected credential; action is "revoke" or "remove".</summary>
    private async Task MutateAcmeClientAsync(string action, string doneWord)
    {
        if (!RequireLicensed()) return;
        // Takes the key ID from the current row's Tag; without a selected credential nothing
        // happens.
        if (_acmeGrid.CurrentRow?.Tag is not string keyId) return;
        // Any action other than "remove" is treated as revoke, both for the wording and for the
        // store call.
        string verb = action == "remove" ? "Remove" : "Revoke";
        // Button2 makes No the default, so pressing Enter by mistake cancels.
        if (MessageBox.Show($"{verb} ACME client credential\n\n  {keyId}\n\nClients using it can no longer register.",
                verb + " ACME Client", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // The TOTP operation name becomes "AcmeClientRevoke" or "AcmeClientRemove", the same
        // string used as the audit event name.
        string? authUser = VerifyTotp($"{verb} ACME client credential {keyId}", "AcmeClient" + verb);
        if (authUser == null)
        {
            MessageBox.Show(Lang.T("Verification failed — action cancelled."), Lang.T("Access Denied"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Services.AuditService.Log("AcmeClient" + verb, "KeyId=" + keyId, "TOTP verification failed or cancelled", false);
            return;
        }
        string auth = string.IsNullOrEmpty(authUser) ? "" : "AuthUser=" + authUser;
        bool ok;
        try
        {
            // The store reports false when nothing changed; that result is audited as the success
            // flag rather than thrown.
            ok = await Task.Run(() => action == "remove" ? Services.AcmeClientStore.Remove(keyId) : Services.AcmeClientStore.Revoke(keyId));
        }
        catch (Exception ex)
        {
            Services.AuditService.Log("AcmeClient" + verb, "KeyId=" + keyId, ex.Message, false);
            _acmeLblStatus.Text = verb + " failed: " + ex.Message;
            return;
        }
        Services.AuditService.Log("AcmeClient" + verb, "KeyId=" + keyId, auth, ok);
        await LoadAcmeClientsAsync();
        // A false result is reported after the reload, so the grid already shows the credential's
        // current state.
        _acmeLblStatus.Text = ok ? $"{doneWord} {keyId}" : $"{keyId} was not changed (not found or already revoked).";
    }
}
