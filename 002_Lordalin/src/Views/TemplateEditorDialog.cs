/*
 * Shows a resizable dialog that edits a clone of a certificate template and writes the accepted
 * changes back to Active Directory. Each row helper creates its controls and registers a reloader
 * closure that copies values from _working into them. It also hooks a change handler that writes
 * the control's value back into _working and calls RefreshButtons. LoadFromWorking runs every
 * reloader with _loading set, so those handlers stay quiet while controls are filled. Apply diffs
 * _working against _original through TemplateAudit, asks for confirmation and an OTP approver,
 * writes attributes and ACL over LDAP, audits the result, then copies _working into _original;
 * Reset replaces _working with a fresh clone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin.Views;

// Editor for a certificate template's attributes, grouped into tabs:
//   General · Subject · Security · Cryptography · Business Purpose
//
// The tab control fills the dialog and the button footer docks to the bottom.
internal sealed class TemplateEditorDialog : Form
{
    /// <summary>
    /// The caller's template object, and the baseline that every diff, dirty check and reset
    /// compares against; it changes only when a successful Apply copies _working into it.
    /// </summary>
    private readonly TemplateRaw _original;
    /// <summary>
    /// Not readonly because DoReset swaps in a new clone. All getters and setters reach it through
    /// the field at call time, so they follow the swap without being rebuilt.
    /// </summary>
    private TemplateRaw _working;
    /// <summary>
    /// Called with an action description; it returns the approver's name, or null to abort the
    /// apply.
    /// </summary>
    private readonly Func<string, string?> _otpVerifier;
    /// <summary>
    /// When set, Apply stays disabled and the footer says so; editing and Reset still work.
    /// </summary>
    private readonly bool _readOnly;
    private readonly bool _darkMode;
    /// <summary>
    /// True only while LoadFromWorking runs. Every change handler returns early on it, so filling a
    /// control never writes back into _working or refreshes the buttons.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Assigned in BuildAclEditor, which BuildUi reaches through the Security tab before any
    /// reloader runs.
    /// </summary>
    private DataGridView _aclGrid = null!;

    /// <summary>
    /// Layout grid for rows: labels take the first 220 px, and fields start 20 px to the right of
    /// them at FldX.
    /// </summary>
    private const int LblW = 220;
    private const int FldX = 240;
    private const int FldW = 360;
    private const int FlagCols = 3;
    private const int FlagColW = 300;
    private const int FlagRowH = 24;

    /// <summary>
    /// One closure per bound control, in build order. LoadFromWorking replays them after
    /// construction, after Reset and after a successful Apply.
    /// </summary>
    private readonly List<Action> _reloaders = new();
    private readonly Button _btnApply = new() { Text = "Apply", Width = 110, Height = 32, Enabled = false };
    private readonly Button _btnReset = new() { Text = "Reset to Original", Width = 150, Height = 32, Enabled = false };
    private readonly Button _btnClose = new() { Text = "Close", Width = 100, Height = 32, DialogResult = DialogResult.Cancel };

    /// <summary>
    /// Set true after at least one successful write, so the owner can tell whether to refresh its
    /// view once the dialog closes.
    /// </summary>
    public bool TemplateUpdated { get; private set; }

    public TemplateEditorDialog(TemplateRaw template, Func<string, string?> otpVerifier, bool readOnly, bool darkMode)
    {
        // _working is a clone so edits never reach the caller's object until Apply succeeds.
        _original = template ?? throw new ArgumentNullException(nameof(template));
        _working = template.Clone();
        _otpVerifier = otpVerifier ?? throw new ArgumentNullException(nameof(otpVerifier));
        _readOnly = readOnly;
        _darkMode = darkMode;

        Text = $"Template — {_original.DisplayName} ({_original.Cn})";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1020, 700);
        MinimumSize = new Size(900, 600);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Color.White;

        // Order matters here. BuildUi registers the reloaders, LoadFromWorking then fills the
        // controls, and RefreshButtons sets the footer state from the now-equal copies. Dark mode
        // comes last so its walk reaches every control already created.
        BuildUi();
        LoadFromWorking();
        RefreshButtons();

        if (_darkMode) MainForm.ApplyDarkModeWalk(this);
    }

    // ---------------------------------------------------------------- layout

    private void BuildUi()
    {
        var tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Appearance = TabAppearance.Normal,
            SizeMode = TabSizeMode.Normal,
            Padding = new Point(16, 5)
        };
        // Tabs are added in this order, so Cryptography appears before Business Purpose even
        // though its builder is defined later.
        tabs.TabPages.Add(BuildTabGeneral());
        tabs.TabPages.Add(BuildTabSubjectIssuance());
        tabs.TabPages.Add(BuildTabSecurityExtensions());
        tabs.TabPages.Add(BuildTabCryptography());
        tabs.TabPages.Add(BuildTabBusinessPurpose());

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Color.FromArgb(245, 247, 252) };
        StyleBtn(_btnApply, Color.FromArgb(40, 110, 60));
        StyleBtn(_btnReset, Color.FromArgb(100, 120, 160));
        StyleBtn(_btnClose, Color.FromArgb(120, 120, 120));
        _btnApply.Location = new Point(0, 10);
        _btnReset.Location = new Point(0, 10);
        _btnClose.Location = new Point(0, 10);
        footer.Controls.AddRange(new Control[] { _btnApply, _btnReset, _btnClose });
        // Right-aligns the three buttons on every resize. Example: for a 1004 px footer, Close
        // sits at 890, Reset at 732 and Apply at 614, with 8 px gaps and 14 px at the right edge.
        footer.Resize += (_, _) =>
        {
            _btnClose.Left = footer.Width - _btnClose.Width - 14;
            _btnReset.Left = _btnClose.Left - _btnReset.Width - 8;
            _btnApply.Left = _btnReset.Left - _btnApply.Width - 8;
        };

        // A status hint docked to the left of the footer; it shows a different text in read-only
        // mode.
        var status = new Label
        {
            Dock = DockStyle.Left, Width = FldW,
            AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(14, 0, 0, 0),
            ForeColor = Color.FromArgb(110, 110, 130),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
            Text = _readOnly
                ? "Read-only: a full licence is required to apply changes."
                : "Apply is enabled when a change is made; it requires OTP and records every change."
        };
        footer.Controls.Add(status);

        _btnApply.Click += (_, _) => DoApply();
        _btnReset.Click += (_, _) => DoReset();

        Controls.Add(tabs);
        Controls.Add(footer);
        // With no AcceptButton, pressing Enter inside a text row cannot trigger Apply. Escape maps
        // to Close, which returns Cancel.
        AcceptButton = null;
        CancelButton = _btnClose;
    }

    /// <summary>
    /// Shared flat styling for footer, list-editor, ACL and prompt buttons; RefreshButtons later
    /// overrides BackColor on Apply and Reset.
    /// </summary>
    private static void StyleBtn(Button b, Color back)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.BackColor = back; b.ForeColor = Color.White; b.Cursor = Cursors.Hand;
        b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
    }

    /// <summary>
    /// AutoScroll lets a tab taller than the dialog scroll; content rows are positioned absolutely
    /// by the running y offset.
    /// </summary>
    private static Panel NewScrollPage() => new()
    {
        Dock = DockStyle.Fill, BackColor = Color.White,
        AutoScroll = true, Padding = new Padding(16)
    };

    private static TabPage NewTab(string title) => new(title) { BackColor = Color.White, UseVisualStyleBackColor = true };

    /// <summary>
    /// Every tab builder follows the same pattern. It threads a y offset through the row helpers,
    /// each of which places its controls at y and advances it by its own height.
    /// </summary>
    private TabPage BuildTabGeneral()
    {
        var tab = NewTab("General");
        var p = NewScrollPage();
        int y = 8;
        AddSectionHeader(p, "General", ref y);
        AddTextRow(p, "Display name:", () => _working.DisplayName, v => _working.DisplayName = v, ref y);
        // CN and OID are captured as values at build time. They are shown read-only and are not
        // re-read on reload.
        AddReadonlyRow(p, "Template name (CN):", _working.Cn, ref y);
        AddReadonlyRow(p, "Template OID:", _working.Oid, ref y);
        // Periods are stored as encoded byte arrays on the template; AddPeriodRow converts them to
        // and from a number plus a unit.
        AddPeriodRow(p, "Validity period:", () => _working.ExpirationPeriod, b => _working.ExpirationPeriod = b, ref y);
        AddPeriodRow(p, "Renewal period:", () => _working.OverlapPeriod, b => _working.OverlapPeriod = b, ref y);
        AddSectionHeader(p, "Compatibility", ref y);
        AddReadonlyRow(p, "Schema version:", $"v{_working.SchemaVersion}", ref y);
        AddSectionHeader(p, "Superseded Templates", ref y);
        AddListEditor(p, () => _working.SupersededTemplates, "template CN", ref y, 96);

        // A 1×1 label placed below the last row. AutoScroll counts it, so the scroll range ends 8
        // px past the content.
        p.Controls.Add(new Label { Left = 0, Top = y + 8, Width = 1, Height = 1 }); // bottom pad
        tab.Controls.Add(p);
        return tab;
    }

    private TabPage BuildTabSubjectIssuance()
    {
        var tab = NewTab("Subject");
        var p = NewScrollPage();
        int y = 8;

        // --- Subject name: certificate name flags ---
        AddSectionHeader(p, "Subject Name", ref y);
        // Each checkbox toggles one bit of CertificateNameFlags through the getter and setter,
        // keeping all other bits as they are.
        AddFlagGrid(p, CertNameFlagBits,
            () => _working.CertificateNameFlags,
            v => _working.CertificateNameFlags = v, ref y);

        // --- Issuance requirements: authorized signatures + policies ---
        AddSectionHeader(p, "Issuance Requirements", ref y);

        p.Controls.Add(new Label { Text = "Authorized signatures (RA):", Left = 0, Top = y + 3, Width = LblW, Height = 20, ForeColor = Color.FromArgb(70, 70, 90) });
        // The RA signature count is wired by hand rather than through AddNumericRow, because its
        // value also drives whether the two RA policy lists are enabled.
        var nudRa = new NumericUpDown { Left = FldX, Top = y, Width = 120, Minimum = 0, Maximum = 99 };
        p.Controls.Add(nudRa); y += 36;

        AddSectionHeader(p, "Application Policies required of signers (RA)", ref y);
        // Keeps the enable callback returned by AddListEditor so the signature count can lock this
        // list.
        var raAppEnable = AddListEditor(p, () => _working.RaApplicationPolicies, "policy OID", ref y, 80, FriendlyOid);
        AddSectionHeader(p, "Issuance Policies required of signers (RA)", ref y);
        var raIssEnable = AddListEditor(p, () => _working.RaPolicies, "policy OID", ref y, 80, FriendlyOid);

        // The RA policy lists are editable only while at least one authorized signature is
        // required; at 0 both lists and their buttons are disabled.
        void SyncPolicyEnable()
        {
            var on = (int)nudRa.Value > 0;
            raAppEnable(on); raIssEnable(on);
        }
        // The value is clamped to 0..99 because NumericUpDown throws on out-of-range values.
        // SyncPolicyEnable is called directly here since _loading suppresses ValueChanged during
        // reloads.
        _reloaders.Add(() => { nudRa.Value = Math.Min(99, Math.Max(0, _working.RaSignature)); SyncPolicyEnable(); });
        nudRa.ValueChanged += (_, _) =>
        {
            if (_loading) return;
            _working.RaSignature = (int)nudRa.Value;
            SyncPolicyEnable();
            RefreshButtons();
        };

        p.Controls.Add(new Label { Left = 0, Top = y + 8, Width = 1, Height = 1 });
        tab.Controls.Add(p);
        return tab;
    }

    private TabPage BuildTabSecurityExtensions()
    {
        var tab = NewTab("Security");
        var p = NewScrollPage();
        int y = 8;

        // --- Security (enrollment permissions): who may enroll / autoenroll ---
        AddSectionHeader(p, "Security (enrollment permissions)", ref y);
        BuildAclEditor(p, ref y);

        // --- Private key ---
        AddSectionHeader(p, "Private Key", ref y);
        AddFlagGrid(p, PrivateKeyFlagBits, () => _working.PrivateKeyFlags, v => _working.PrivateKeyFlags = v, ref y);

        // A local wrapper that passes FriendlyOid as the display function to the list editors
        // below.
        static string OidName(string d) => FriendlyOid(d);

        // --- Extensions: key usage flags + EKU OIDs ---
        AddSectionHeader(p, "Extensions — Key Usage", ref y);
        AddKeyUsageGrid(p, ref y);
        AddSectionHeader(p, "Extensions — Extended Key Usage (Application Policies / EKU)", ref y);
        // The display function changes only what the list shows; the stored list keeps the raw OID
        // strings.
        AddListEditor(p, () => _working.ExtendedKeyUsage, "EKU OID", ref y, 80, OidName);
        AddListEditor(p, () => _working.ApplicationPolicy, "application policy OID", ref y, 70, OidName);

        AddSectionHeader(p, "Extensions — Certificate & Critical", ref y);
        AddListEditor(p, () => _working.CertificatePolicy, "certificate policy OID", ref y, 70, OidName);
        AddListEditor(p, () => _working.CriticalExtensions, "critical extension OID", ref y, 70, OidName);

        p.Controls.Add(new Label { Left = 0, Top = y + 8, Width = 1, Height = 1 });
        tab.Controls.Add(p);
        return tab;
    }

    private TabPage BuildTabBusinessPurpose()
    {
        var tab = NewTab("Business Purpose");
        var p = NewScrollPage();
        int y = 8;

        // Purpose, change number and CP/CPS status are three parts of one description string, so
        // each setter parses the current string, replaces only its own part and recomposes it.
        AddSectionHeader(p, "Governance (stored in the AD 'description' attribute)", ref y);
        AddMultilineTextRow(p, "Business purpose:", () => TemplateModel.ParseDescription(_working.Description).Purpose,
            v =>
            {
                var (_, cr, up) = TemplateModel.ParseDescription(_working.Description);
                _working.Description = TemplateModel.ComposeDescription(v, cr, up);
            }, ref y, 84);
        AddTextRow(p, "Change # (CM ticket):", () => TemplateModel.ParseDescription(_working.Description).Change,
            v =>
            {
                var (bp, _, up) = TemplateModel.ParseDescription(_working.Description);
                _working.Description = TemplateModel.ComposeDescription(bp, v, up);
            }, ref y);
        // An empty or whitespace CP/CPS value displays as "na".
        AddComboRow(p, "CP/CPS updated:", new[] { "na", "yes", "no" },
            () => TemplateModel.ParseDescription(_working.Description).Cps is var u && !string.IsNullOrWhiteSpace(u) ? u : "na",
            v =>
            {
                var (bp, cr, _) = TemplateModel.ParseDescription(_working.Description);
                _working.Description = TemplateModel.ComposeDescription(bp, cr, v);
            }, ref y);

        p.Controls.Add(new Label
        {
            Text = "Documents this template's business justification, change-management ticket, and whether the CP/CPS was updated — " +
                   "useful when adopting templates from an existing PKI. Saved to the AD 'description' attribute and shown in the " +
                   "Operations → Templates grid.",
            Left = 0, Top = y + 4, Width = 760, Height = 48,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
            ForeColor = Color.FromArgb(110, 110, 130)
        });
        // Advances past the fixed-height help label, which was placed without going through a row
        // helper.
        y += 56;

        p.Controls.Add(new Label { Left = 0, Top = y + 8, Width = 1, Height = 1 });
        tab.Controls.Add(p);
        return tab;
    }

    private TabPage BuildTabCryptography()
    {
        var tab = NewTab("Cryptography");
        var p = NewScrollPage();
        int y = 8;

        AddSectionHeader(p, "Cryptography", ref y);
        // Key size moves in 256-bit steps within 256..16384; a stored value outside that range is
        // displayed clamped.
        AddNumericRow(p, "Minimum key size (bits):", 256, 16384, () => _working.MinimumKeySize, v => _working.MinimumKeySize = v, ref y, 256);
        // The empty item allows clearing the hash. Because the combo is editable, any typed text
        // is also stored.
        AddComboRow(p, "Request hash:", new[] { "", "SHA256", "SHA384", "SHA512", "SHA1" }, () => _working.HashAlgorithm, v => _working.HashAlgorithm = v, ref y);

        AddSectionHeader(p, "Cryptographic Providers (CSP/KSP)", ref y);
        // Entries are free text; the hint shows the number-comma-name form expected here.
        AddListEditor(p, () => _working.DefaultCSPs, "provider (e.g. \"1,Microsoft Software Key Storage Provider\")", ref y, 110);

        p.Controls.Add(new Label { Left = 0, Top = y + 8, Width = 1, Height = 1 });
        tab.Controls.Add(p);
        return tab;
    }

    // ---------------------------------------------------------------- row helpers

    private static void AddSectionHeader(Control host, string text, ref int y)
    {
        // Headers and rows share one coordinate space; each header takes 28 px of the running y.
        host.Controls.Add(new Label
        {
            Text = text, Left = 0, Top = y, Width = 560, Height = 22,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = Color.FromArgb(25, 70, 155)
        });
        y += 28;
    }

    /// <summary>
    /// A label + read-only value row. A value that doesn't fit on one line is shown in a wrapping
    /// multiline TextBox two lines tall. The value stays selectable/copyable.
    /// </summary>
    private void AddReadonlyRow(Control host, string label, string value, ref int y)
    {
        // Unlike the other rows, this one is not registered as a reloader. The value is fixed for
        // the lifetime of the dialog.
        host.Controls.Add(new Label { Text = label, Left = 0, Top = y + 3, Width = LblW, Height = 20, ForeColor = Color.FromArgb(70, 70, 90) });

        // A borderless read-only TextBox is used instead of a Label so the value can still be
        // selected and copied.
        var tb = new TextBox { Text = value, Left = FldX, Top = y, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = host.BackColor, ForeColor = Color.FromArgb(40, 40, 50), Cursor = Cursors.IBeam };

        // Available width comes from the host's client area at build time, with FldW as the
        // minimum and 28 px reserved on the right.
        int availW = Math.Max(FldW, host.ClientSize.Width - FldX - 28);
        // The text's rendered width plus 8 px padding decides between one line and a two-line
        // wrapping box; a null value is measured as empty.
        int oneLine = TextRenderer.MeasureText(value ?? "", tb.Font).Width + 8;
        // Example: a value 300 px wide fits and gets a 360 px field, advancing y by 28; a value
        // wider than availW wraps into a 40 px box and advances y by 48.
        if (oneLine <= availW)
        {
            tb.Width = Math.Max(FldW, oneLine); tb.Height = 20; tb.Top = y + 3;
            host.Controls.Add(tb);
            y += 28;
        }
        else
        {
            tb.Multiline = true; tb.WordWrap = true;
            tb.Width = availW; tb.Height = 40; tb.Top = y + 3;
            host.Controls.Add(tb);
            y += 48; // two lines
        }
    }

    /// <summary>
    /// Every keystroke updates _working and re-runs the dirty check.
    /// </summary>
    private void AddTextRow(Control host, string label, Func<string> get, Action<string> set, ref int y)
    {
        host.Controls.Add(new Label { Text = label, Left = 0, Top = y + 3, Width = LblW, Height = 20, ForeColor = Color.FromArgb(70, 70, 90) });
        var tb = new TextBox { Left = FldX, Top = y, Width = FldW };
        // Getter and setter read through _working each time, so after Reset they act on the new
        // clone.
        _reloaders.Add(() => tb.Text = get());
        tb.TextChanged += (_, _) => { if (_loading) return; set(tb.Text); RefreshButtons(); };
        host.Controls.Add(tb);
        y += 30;
    }

    /// <summary>
    /// Same binding as AddTextRow, but the row advances y by its height plus 8 px instead of a
    /// fixed 30.
    /// </summary>
    private void AddMultilineTextRow(Control host, string label, Func<string> get, Action<string> set, ref int y, int height = 72)
    {
        host.Controls.Add(new Label { Text = label, Left = 0, Top = y + 3, Width = LblW, Height = 20, ForeColor = Color.FromArgb(70, 70, 90) });
        var tb = new TextBox { Left = FldX, Top = y, Width = FldW, Height = height, Multiline = true, WordWrap = true, ScrollBars = ScrollBars.Vertical };
        _reloaders.Add(() => tb.Text = get());
        tb.TextChanged += (_, _) => { if (_loading) return; set(tb.Text); RefreshButtons(); };
        host.Controls.Add(tb);
        y += height + 8;
    }

    /// <summary>
    /// The combo uses DropDown style, so the items are suggestions and any typed text is accepted.
    /// </summary>
    private void AddComboRow(Control host, string label, string?[] items, Func<string?> get, Action<string?> set, ref int y)
    {
        host.Controls.Add(new Label { Text = label, Left = 0, Top = y + 3, Width = LblW, Height = 20, ForeColor = Color.FromArgb(70, 70, 90) });
        // The combo is LblW wide rather than FldW, which makes it narrower than text rows.
        var cb = new ComboBox { Left = FldX, Top = y, Width = LblW, DropDownStyle = ComboBoxStyle.DropDown };
        cb.Items.AddRange(items!);
        // A null value is shown as an empty string.
        _reloaders.Add(() => cb.Text = get() ?? "");
        // The text is trimmed before storing, so leading or trailing spaces typed by the user
        // never reach _working.
        cb.TextChanged += (_, _) =>
        {
            if (_loading) return;
            set(cb.Text.Trim());
            RefreshButtons();
        };
        host.Controls.Add(cb);
        y += 30;
    }

    /// <summary>
    /// Stored values outside min..max are shown clamped. _working keeps the stored value until the
    /// user changes the control.
    /// </summary>
    private void AddNumericRow(Control host, string label, int min, int max, Func<int> get, Action<int> set, ref int y, int increment = 1)
    {
        host.Controls.Add(new Label { Text = label, Left = 0, Top = y + 3, Width = LblW, Height = 20, ForeColor = Color.FromArgb(70, 70, 90) });
        var nud = new NumericUpDown { Left = FldX, Top = y, Width = 120, Minimum = min, Maximum = max, Increment = increment };
        // Clamping is needed because assigning a Value outside Minimum..Maximum throws.
        _reloaders.Add(() => nud.Value = Math.Min(Math.Max(get(), min), max));
        // The decimal value is cast to int; with integer increments and bounds it is always whole.
        nud.ValueChanged += (_, _) => { if (_loading) return; set((int)nud.Value); RefreshButtons(); };
        host.Controls.Add(nud);
        y += 30;
    }

    /// <summary>Period row: a unit combobox (Years/Months/...) plus a value — constructed from the LDAP pKI period bytes.</summary>
    private void AddPeriodRow(Control host, string label, Func<byte[]> get, Action<byte[]> set, ref int y)
    {
        host.Controls.Add(new Label { Text = label, Left = 0, Top = y + 3, Width = LblW, Height = 20, ForeColor = Color.FromArgb(70, 70, 90) });
        // The count is capped at 9999 in the chosen unit.
        var nud = new NumericUpDown { Left = FldX, Top = y, Width = 90, Minimum = 0, Maximum = 9999 };
        // DropDownList limits the unit to the PeriodUnits names, so SelectedIndex always maps to a
        // PeriodUnits entry once set.
        var cbUnit = new ComboBox { Left = 340, Top = y, Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
        cbUnit.Items.AddRange(PeriodUnits.Select(u => u.Name).ToArray());

        // Converts count × unit seconds into a TimeSpan and encodes it for the template. Example:
        // 6 Weeks gives 6 × 604800 = 3628800 seconds.
        void Sync()
        {
            if (_loading) return;
            // Math.Max guards the -1 index of an empty selection by falling back to the first
            // unit.
            long seconds = (long) nud.Value * PeriodUnits[Math.Max(0, cbUnit.SelectedIndex)].Seconds;
            set(LdapService.EncodeAdPeriod(TimeSpan.FromSeconds(seconds)));
            RefreshButtons();
        }
        // Turns the stored period back into a count and unit, preferring the largest unit that
        // divides the seconds exactly.
        _reloaders.Add(() =>
        {
            // The byte array is decoded here and truncated to whole seconds below.
            var span = LdapService.DecodeAdPeriod(get());
            long secs = (long) span.TotalSeconds;
            // pick the largest whole unit the value divides evenly into; else Hours as the floor unit
            int idx = PeriodUnits.Length - 1; // Hours (smallest)
            // PeriodUnits runs from largest to smallest, so the first exact divisor is the
            // largest. Example: 31536000 s gives 1 Year, 3628800 s gives 6 Weeks, and 0 falls
            // through to Hours with a value of 0.
            for (int i = 0; i < PeriodUnits.Length; i++)
            {
                if (secs != 0 && secs % PeriodUnits[i].Seconds == 0) { idx = i; break; }
            }
            cbUnit.SelectedIndex = idx;
            // When no unit divides evenly, Hours is used and the division truncates. Example: 5400
            // s shows as 1 Hour.
            nud.Value = secs == 0 ? 0 : Math.Min(9999, secs / PeriodUnits[idx].Seconds);
        });
        // Setting SelectedIndex and Value in the reloader also fires these events, which Sync
        // ignores because _loading is set.
        nud.ValueChanged += (_, _) => Sync();
        cbUnit.SelectedIndexChanged += (_, _) => Sync();

        host.Controls.Add(nud);
        host.Controls.Add(cbUnit);
        y += 30;
    }

    /// <summary>A 3-column checkbox grid. <paramref name="disabledMask"/> bits are shown but locked.</summary>
    private void AddFlagGrid(Control host, (int Bit, string Name)[] bits, Func<int> get, Action<int> set, ref int y, int disabledMask = 0)
    {
        // The layout uses its own local constants and derives the panel size from the bit count.
        const int cols = 3;
        const int colW = 300, rowH = 24;
        // Ceiling division gives the row count. Example: 20 name flags give 7 rows, so the panel
        // is 7 × 24 + 8 = 176 px high and 3 × 300 + 12 = 912 px wide.
        int rows = (bits.Length + cols - 1) / cols;
        // Fixed-size panel, sized for the 3 columns.
        var flow = new FlowLayoutPanel { Left = 0, Top = y, Width = cols * colW + 12, Height = rows * rowH + 8, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = false };

        foreach (var (bit, name) in bits)
        {
            // Each lambda needs its own copy of the bit for its closure.
            int captured = bit; // closure capture
            var cb = new CheckBox
            {
                Text = name,
                Width = colW, Height = 22,
                AutoSize = false,
                Font = new Font("Segoe UI", 8.75f),
                Margin = new Padding(0, 2, 0, 2),
                Enabled = (disabledMask & bit) == 0
            };
            // A box is checked when its bit is set, which also works for the sign bit
            // (int.MinValue) in the name flags.
            _reloaders.Add(() => cb.Checked = (get() & captured) != 0);
            // Reads the current flags, then sets or clears only this checkbox's bit, so other bits
            // stay as they are, including bits that have no checkbox.
            cb.CheckedChanged += (_, _) =>
            {
                if (_loading) return;
                set(cb.Checked ? (get() | captured) : (get() & ~captured));
                RefreshButtons();
            };
            flow.Controls.Add(cb);
        }
        // Advances y by the panel height plus a 6 px gap.
        host.Controls.Add(flow);
        y += flow.Height + 6;
    }

    /// <summary>Key usage single-byte flags (PKI Key Usage = one raw byte).</summary>
    private void AddKeyUsageGrid(Control host, ref int y)
    {
        // Same layout as AddFlagGrid, but bound directly to the first byte of KeyUsageBytes
        // instead of an int getter and setter.
        const int cols = 3;
        const int colW = 300, rowH = 24;
        int rows = (KeyUsageBits.Length + cols - 1) / cols;
        var flow = new FlowLayoutPanel { Left = 0, Top = y, Width = cols * colW + 12, Height = rows * rowH + 8, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = false };

        foreach (var (bit, name) in KeyUsageBits)
        {
            int captured = bit;
            var cb = new CheckBox
            {
                Text = name, Width = colW, Height = 22, AutoSize = false,
                Font = new Font("Segoe UI", 8.75f)
            };
            _reloaders.Add(() =>
            {
                // A null or empty byte array reads as 0, so every box starts unchecked.
                int cur = _working.KeyUsageBytes is { Length: > 0 } ku ? ku[0] : 0;
                cb.Checked = (cur & captured) != 0;
            });
            cb.CheckedChanged += (_, _) =>
            {
                if (_loading) return;
                int cur = _working.KeyUsageBytes is { Length: > 0 } ku ? ku[0] : 0;
                int nv = cb.Checked ? (cur | captured) : (cur & ~captured);
                // Clearing the last bit stores null rather than a zero byte. Example: with 0xA0,
                // unchecking Digital Signature leaves 0x20, and then unchecking Key Encipherment
                // stores null.
                _working.KeyUsageBytes = nv == 0 ? null : new[] { (byte)nv };
                RefreshButtons();
            };
            flow.Controls.Add(cb);
        }
        host.Controls.Add(flow);
        y += flow.Height + 6;
    }

    /// <summary>
    /// A list editor bound to the live working list. Returns a callback that enables or disables
    /// the list and its Add/Remove buttons (used by the RA-signatures-require-policies dependency).
    /// </summary>
    private Action<bool> AddListEditor(Control host, Func<List<string>> listGet, string itemNoun, ref int y, int height, Func<string, string>? display = null)
    {
        // Items are edited in place on the list returned by listGet, so there is no separate copy
        // to sync.
        var lb = new ListBox { Left = 0, Top = y, Width = 560, Height = height };
        var btnAdd = new Button { Left = 572, Top = y, Width = 90, Height = 28, Text = "Add…" };
        var btnDel = new Button { Left = 572, Top = y + 34, Width = 90, Height = 28, Text = "Remove" };
        StyleBtn(btnAdd, Color.FromArgb(40, 110, 60));
        StyleBtn(btnDel, Color.FromArgb(160, 60, 60));

        // The list box is rebuilt from the list in order, so list box index i always matches list
        // index i, which Remove depends on.
        void Reload()
        {
            lb.BeginUpdate(); lb.Items.Clear();
            foreach (var item in listGet()) lb.Items.Add(display != null ? display(item) : item);
            lb.EndUpdate();
        }
        // Registered so Reset and Apply reload this list from the current _working.
        _reloaders.Add(Reload);

        // Adds trimmed text from a prompt. Cancel or blank input does nothing, and a
        // case-insensitive duplicate is ignored without a message.
        btnAdd.Click += (_, _) =>
        {
            var s = PromptText($"Add {itemNoun}", $"Enter the {itemNoun}:");
            if (string.IsNullOrWhiteSpace(s)) return;
            s = s.Trim();
            if (!listGet().Contains(s, StringComparer.OrdinalIgnoreCase)) listGet().Add(s);
            Reload();
            RefreshButtons();
        };
        // Removes by position; this works even when display text differs from the stored string,
        // because order is preserved.
        btnDel.Click += (_, _) =>
        {
            if (lb.SelectedIndex < 0) return;
            listGet().RemoveAt(lb.SelectedIndex);
            Reload();
            RefreshButtons();
        };

        host.Controls.AddRange(new Control[] { lb, btnAdd, btnDel });
        y += height + 10;
        // The returned callback toggles the list and both buttons together; only the Subject tab
        // uses it.
        return on => { lb.Enabled = on; btnAdd.Enabled = on; btnDel.Enabled = on; };
    }

    // The Security tab's ACL editor. Adds / removes certificate-enrollment ACL entries
    // (FullControl / Read / Write / Enroll / AutoEnroll). The current operator account cannot be added.
    private void BuildAclEditor(Control host, ref int y)
    {
        // FullRowSelect with MultiSelect off means Remove always acts on a single principal.
        _aclGrid = new DataGridView
        {
            Left = 0, Top = y, Width = 660, Height = 170,
            AllowUserToAddRows = false, AllowUserToResizeRows = false,
            RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        // Principal is read-only; a rename would not match the entry lookup by name below.
        _aclGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Principal", HeaderText = "Principal", ReadOnly = true, FillWeight = 40 });
        foreach (var col in new[] { "FullControl", "Read", "Write", "Enroll", "AutoEnroll" })
            _aclGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = col, HeaderText = col, FillWeight = 12 });
        // Commits checkbox edits as soon as they are clicked, so CellValueChanged fires right away
        // instead of when the cell loses focus.
        _aclGrid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_aclGrid.IsCurrentCellDirty) _aclGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // Copies all five checkboxes of the edited row back into the matching ACL entry.
        _aclGrid.CellValueChanged += (_, e) =>
        {
            // Skips the events raised while ReloadAcl fills the grid, and header-row events with a
            // negative index.
            if (_loading || e.RowIndex < 0) return;
            var principal = _aclGrid.Rows[e.RowIndex].Cells["Principal"].Value?.ToString() ?? "";
            // The entry is found by exact principal text, so the grid's sort order does not
            // matter.
            var entry = _working.Acl.FirstOrDefault(a => a.Principal == principal);
            if (entry == null) return;
            // An unset cell value counts as false.
            bool B(string col) { var v = _aclGrid.Rows[e.RowIndex].Cells[col].Value; return v is bool b && b; }
            entry.FullControl = B("FullControl"); entry.Read = B("Read"); entry.Write = B("Write");
            entry.Enroll = B("Enroll"); entry.AutoEnroll = B("AutoEnroll");
            RefreshButtons();
        };

        var btnAdd = new Button { Left = 572, Top = y + 184, Width = 110, Height = 28, Text = "Add principal…" };
        var btnDel = new Button { Left = 0, Top = y + 184, Width = 110, Height = 28, Text = "Remove" };
        StyleBtn(btnAdd, Color.FromArgb(40, 110, 60));
        StyleBtn(btnDel, Color.FromArgb(160, 60, 60));
        // The Add button is moved from 572 to 550, so it sits apart from Remove at the left edge.
        btnAdd.Left = 550;

        // Rows are sorted case-insensitively by principal for display only; _working.Acl keeps its
        // own order.
        void ReloadAcl()
        {
            _aclGrid.Rows.Clear();
            foreach (var a in _working.Acl.OrderBy(x => x.Principal, StringComparer.OrdinalIgnoreCase))
                _aclGrid.Rows.Add(a.Principal, a.FullControl, a.Read, a.Write, a.Enroll, a.AutoEnroll);
        }
        _reloaders.Add(ReloadAcl);

        btnAdd.Click += (_, _) =>
        {
            // The using statement disposes the picker when the handler ends.
            using var picker = new AdGroupPickerDialog(AdGroupPickerDialog.PermissionSide.Enroll);
            if (_darkMode) MainForm.ApplyDarkModeWalk(picker);
            // Nothing happens when the picker is cancelled or returns a blank name.
            if (picker.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(picker.SelectedGroupName)) return;
            var name = picker.SelectedGroupName.Trim();
            // The operator account must not be a template subject.
            if (LdapService.IsCurrentOperator(name))
            {
                MessageBox.Show(this, "The current operator account cannot be added as a template subject.",
                    "Not allowed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A principal already present under any letter case is ignored silently.
            if (_working.Acl.Any(a => string.Equals(a.Principal, name, StringComparison.OrdinalIgnoreCase))) return;
            // Sensible default for a newly added subject: Read + Enroll (the workable minimum).
            _working.Acl.Add(new AclEntry { Principal = name, Read = true, Enroll = true });
            // Reloads the whole grid so the new row appears in sorted position.
            ReloadAcl();
            RefreshButtons();
        };
        btnDel.Click += (_, _) =>
        {
            // Remove deletes every ACL entry whose principal exactly matches the selected row's
            // name.
            if (_aclGrid.CurrentRow == null) return;
            var principal = _aclGrid.CurrentRow.Cells["Principal"].Value?.ToString() ?? "";
            _working.Acl.RemoveAll(a => a.Principal == principal);
            ReloadAcl();
            RefreshButtons();
        };

        host.Controls.AddRange(new Control[] { _aclGrid, btnAdd, btnDel });
        y += 216;
    }

    // ---------------------------------------------------------------- fields/helpers

    /// <summary>Reload every bound control from <see cref="_working"/> with change-events suppressed.</summary>
    private void LoadFromWorking()
    {
        // try/finally resets the flag even if a reloader throws, so later user edits are not
        // ignored.
        _loading = true;
        // Reloaders run in build order, so the RA policy lists are filled before the signature
        // reloader sets whether they are enabled.
        try { foreach (var r in _reloaders) r(); }
        finally { _loading = false; }
    }

    // Background colour of a footer button that cannot be clicked.
    private static readonly Color _btnDisabled = Color.FromArgb(176, 184, 190);

    /// <summary>
    /// Called after each edit, after load, reset and apply; it recomputes the dirty state from
    /// scratch by comparing _original with _working.
    /// </summary>
    private void RefreshButtons()
    {
        bool dirty = TemplateAudit.HasChanges(_original, _working);
        // Reset depends only on dirty, so it stays usable in read-only mode, while Apply also
        // needs write permission.
        bool canApply = dirty && !_readOnly;
        // BackColor is set by hand because flat buttons keep their colour when disabled.
        _btnApply.Enabled = canApply; _btnApply.BackColor = canApply ? Color.FromArgb(40, 110, 60) : _btnDisabled;
        _btnReset.Enabled = dirty;   _btnReset.BackColor = dirty ? Color.FromArgb(100, 120, 160) : _btnDisabled;
        // Each refresh also computes the attribute list and ACL comparison just for this log line.
        AppLogger.Verbose($"TemplateEditor.RefreshButtons: dirty={dirty} readOnly={_readOnly} " +
                          $"attrChanges={TemplateAudit.ChangedAttributes(_original, _working).Count} aclChanged={TemplateAudit.AclChanged(_original, _working)}");
    }

    /// <summary>
    /// Discards all edits by re-cloning the baseline. Since getters read _working at call time,
    /// reloading is enough to rebind every control.
    /// </summary>
    private void DoReset()
    {
        // _original is cloned, not shared, so later edits cannot leak into it.
        _working = _original.Clone();
        LoadFromWorking();
        RefreshButtons();
    }

    /// <summary>
    /// Confirms, asks for an OTP approver, writes, audits, then makes the written state the new
    /// baseline. Any early return leaves both copies unchanged.
    /// </summary>
    private void DoApply()
    {
        // Three views of the difference: a change list for the summary text, an ACL flag and the
        // attribute set to write.
        var changes = TemplateAudit.Diff(_original, _working);
        bool aclChanged = TemplateAudit.AclChanged(_original, _working);
        var attrs = TemplateAudit.ChangedAttributes(_original, _working);
        // Nothing happens when all three show no difference.
        if (changes.Count == 0 && !aclChanged && attrs.Count == 0) return;

        // The same summary appears in the confirm box, the audit record and the log.
        string summary = TemplateAudit.Describe(changes);
        // Cancel is the default button, so pressing Enter does not apply.
        var confirm = MessageBox.Show(this,
            $"Apply the following change(s) to '{_original.DisplayName}' ({_original.Cn})?\n\n{summary}\n\n" +
            "This writes to Active Directory and requires OTP.",
            "Apply Template Changes", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        // The OTP check follows the confirm so the user can back out before any OTP step.
        if (confirm != DialogResult.OK) return;

        // OTP gate — identical pattern to the other destructive ops.
        string? approver = _otpVerifier($"Edit template {_original.Cn}");
        // A null approver means the OTP step failed or was cancelled; nothing is written.
        if (approver == null) return;

        // The try covers both writes and the success logging; any exception goes to the failure
        // audit and message.
        try
        {
            // Attributes and ACL are written separately, each only if it changed, attributes
            // first.
            if (attrs.Count > 0) LdapService.WriteTemplateAttributes(_working.LdapPath, attrs);
            if (aclChanged) LdapService.SetTemplateEnrollmentAcl(_working.LdapPath, _working.Acl, false, false);
            AuditService.Log("UpdateCertificateTemplate", _original.Cn,
                $"Approver={approver}; {summary}", success: true);
            AppLogger.Info($"Template '{_original.Cn}' edited by OTP approver {approver}. {summary}");

            // The remaining steps run only after both writes returned without an exception.
            TemplateUpdated = true;
            // Copies the edits into the caller's template so it matches what was written and later
            // diffs start from there.
            _original.OverwriteFrom(_working);
            // Reloads the controls and recomputes the buttons against the new baseline, which
            // disables Apply and Reset until the next edit.
            LoadFromWorking();
            RefreshButtons();
            MessageBox.Show(this, "Changes applied to Active Directory.", "Template Updated",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // On failure _original and TemplateUpdated stay untouched, so the edits remain and
            // Apply stays enabled.
            AuditService.Log("UpdateCertificateTemplate", _original.Cn,
                $"Approver={approver}; FAILED: {ex.GetType().Name}: {ex.Message}; {summary}", success: false);
            // A permission failure is detected by exception type, message text or HResult; any one
            // of the three selects the privilege message.
            var denied = ex is UnauthorizedAccessException
                         || ex.Message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase)
                         || ex.HResult == unchecked((int)0x80070005);
            MessageBox.Show(this,
                denied ? "Insufficient privileges to modify this template in AD.\n\n" +
                         "Run Lordalin as an account with write access to the template, or ask a PKI admin to apply the change.\n\n" + ex.Message
                       : "Failed to apply template changes:\n\n" + ex.Message,
                "Apply Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Simple input prompt (no InputBox in WinForms). Returns null if cancelled.</summary>
    private string? PromptText(string title, string prompt)
    {
        // Built inline as a fixed modal form and disposed by the using statement when the method
        // returns.
        using var dlg = new Form
        {
            Text = title, FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MaximizeBox = false,
            MinimizeBox = false, ShowInTaskbar = false, ClientSize = new Size(460, 130),
            BackColor = Color.FromArgb(240, 244, 252), Font = new Font("Segoe UI", 9f)
        };
        var lbl = new Label { Text = prompt, Left = 14, Top = 14, Width = 432, Height = 20 };
        var tb = new TextBox { Left = 14, Top = 40, Width = 432 };
        var ok = new Button { Text = "OK", Left = 268, Top = 80, Width = 84, Height = 28, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 360, Top = 80, Width = 84, Height = 28, DialogResult = DialogResult.Cancel };
        StyleBtn(ok, Color.FromArgb(40, 110, 60));
        StyleBtn(cancel, Color.FromArgb(120, 120, 120));
        dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        dlg.Controls.AddRange(new Control[] { lbl, tb, ok, cancel });
        if (_darkMode) MainForm.ApplyDarkModeWalk(dlg);
        // Returns the raw text, untrimmed; the list editor does the trimming and blank check.
        return dlg.ShowDialog(this) == DialogResult.OK ? tb.Text : null;
    }

    // ---------------------------------------------------------------- constants

    private static readonly (string Name, long Seconds)[] PeriodUnits =
    {
        ("Years", 31_536_000L), ("Months", 2_592_000L), ("Weeks", 604_800L), ("Days", 86_400L), ("Hours", 3_600L)
    };

    // Common Windows extension + EKU OIDs, for friendly names in the lists.
    private static readonly Dictionary<string, string> ExtensionOidNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["2.5.29.14"] = "Subject Key Identifier",
        ["2.5.29.15"] = "Key Usage",
        ["2.5.29.17"] = "Subject Alternative Name",
        ["2.5.29.18"] = "Issuer Alternative Name",
        ["2.5.29.19"] = "Basic Constraints",
        ["2.5.29.31"] = "CRL Distribution Points",
        ["2.5.29.32"] = "Certificate Policies",
        ["2.5.29.32.0"] = "All Issuance Policies",
        ["2.5.29.35"] = "Authority Key Identifier",
        ["2.5.29.37"] = "Extended Key Usage",
        ["2.5.29.37.0"] = "Any Purpose",
        ["1.3.6.1.5.5.7.1.1"] = "Authority Information Access",
        ["1.3.6.1.4.1.311.21.7"] = "Certificate Template Information",
        ["1.3.6.1.4.1.311.21.10"] = "Application Policies",
        ["1.3.6.1.4.1.311.20.2"] = "Certificate Template Name"
    };

    /// <summary>EKU/extension OID → "Name  (oid)" when it's a known object ID.</summary>
    private static string FriendlyOid(string o)
    {
        // The lookup's result is treated as a name only when it differs from the input, so an
        // unknown OID falls through to the local table.
        var eku = LdapService.EkuOidName(o);
        // Example: an OID with a known EKU name shows as that name, two spaces, then the OID in
        // parentheses.
        if (!string.Equals(eku, o, StringComparison.Ordinal)) return $"{eku}  ({o})";
        // Only checked when the EKU lookup returned the OID unchanged; the table keys ignore case.
        if (ExtensionOidNames.TryGetValue(o, out var ext)) return $"{ext}  ({o})";
        // Unknown OIDs are shown as they are.
        return o;
    }

    // Certificate-name flag bits shown on the Subject tab.
    private static readonly (int Bit, string Name)[] CertNameFlagBits =
    {
        (0x00000001, "Enrollee Supplies Subject"),
        (0x00000002, "Add Email To Subject DN"),
        (0x00000004, "Add OBJ GUID To Subject DN"),
        (0x00000008, "Old Cert Supplies Subject"),
        (0x00000010, "Add Directory Path To Subject"),
        (0x00000100, "SMTP Alt Subject Name"),
        (0x00000200, "UPN Alt Subject Name"),
        (0x00000400, "DNS Alt Subject Name"),
        (0x00000800, "Directory GUID Alt Subject Name"),
        (0x00010000, "Enrollee Supplies Subject Alt Name"),
        (0x00400000, "SAN Require Domain DNS"),
        (0x00800000, "SAN Require SPN"),
        (0x01000000, "SAN Require Directory GUID"),
        (0x02000000, "SAN Require UPN"),
        (0x04000000, "SAN Require Email"),
        (0x08000000, "SAN Require DNS"),
        (0x10000000, "Subject Require DNS As CN"),
        (0x20000000, "Subject Require Email"),
        (0x40000000, "Subject Require Common Name"),
        (int.MinValue, "Subject Require Directory Path"), // 0x80000000
    };

    // Private-key flag bits offered on the Security tab.
    private static readonly (int Bit, string Name)[] PrivateKeyFlagBits =
    {
        (0x00000010, "Allow Private Key Export"),
        (0x00000080, "Require Same Key On Renewal")
    };

    // Key usage bits of the single key-usage byte.
    private static readonly (int Bit, string Name)[] KeyUsageBits =
    {
        (0x80, "Digital Signature"),
        (0x20, "Key Encipherment")
    };
}
