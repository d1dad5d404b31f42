/*
 * Runs an eight-step modal dialog that collects the settings for a certificate template, then
 * creates a new template or updates an existing one through LdapService. All answers live in one
 * TemplateModel. GoStep rebuilds each step's panel from that model whenever the user moves, and
 * the panel's event handlers write changes straight back, so nothing lasting is kept in the
 * controls. Purpose presets chosen first seed later steps, and later steps read earlier choices;
 * for example, the EKU list decides whether key archival is offered. The last step runs the
 * model's validation and requires a justification plus an OTP for each Critical finding, and
 * OnCreate asks for one more OTP before writing and auditing.
 */
using System.Text;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin.Views;

/// <summary>
/// The host should read TemplateCreated after ShowDialog. If the write fails, the dialog stays open
/// with every answer intact, so the user can change settings and retry.
/// </summary>
internal sealed class CreateTemplateWizard : Form
{
    /// <summary>
    /// Holds every step's state. Step panels are throwaway views over it, rebuilt on each
    /// navigation.
    /// </summary>
    private readonly TemplateModel _model = new();
    /// <summary>
    /// Index of the visible step, 0 to 7. GoStep clamps it, so Back on step 0 and Next on step 7
    /// cannot leave the range.
    /// </summary>
    private int _step;
    private readonly Panel _bodyHost;
    private readonly Label _stepLabel;
    private readonly Button _btnBack, _btnNext, _btnCreate, _btnCancel;
    /// <summary>
    /// Read once in the constructor. The crypto step maps combo indexes straight onto this list, so
    /// its order must stay fixed while the dialog is open.
    /// </summary>
    private readonly List<CryptoProviderService.Provider> _providers;
    /// <summary>
    /// Critical-finding acceptances keyed by finding code. They are kept across step changes so the
    /// review step can redraw them, and OnCreate persists every entry, including ones whose finding
    /// no longer appears.
    /// </summary>
    private readonly Dictionary<string, RiskAcceptance> _acceptedFindings = new();

    // Edit mode — carries the CN of the template being modified.
    private readonly bool _editMode;
    /// <summary>
    /// Short name captured at construction. OnCreate writes it back into the model before an
    /// update, because the identity step re-derives _model.Name from the display name on every
    /// visit.
    /// </summary>
    private readonly string _originalCn = "";

    /// <summary>
    /// Bit masks tested against a template's CertificateNameFlags (subject and SAN),
    /// EnrollmentFlags (pending approval) and PrivateKeyFlags (export and archival).
    /// CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT and CT_FLAG_REQUIRE_PRIVATE_KEY_ARCHIVAL share the value
    /// 1, but each is only applied to its own flag field.
    /// </summary>
    private const int CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT     = 1;
    private const int CT_FLAG_SUBJECT_ALT_REQUIRE_EMAIL     = 67108864;
    private const int CT_FLAG_SUBJECT_ALT_REQUIRE_DNS       = 134217728;
    private const int CT_FLAG_SUBJECT_ALT_REQUIRE_UPN       = 33554432;
    private const int CT_FLAG_PEND_ALL_REQUESTS             = 2;
    private const int CT_FLAG_EXPORTABLE_KEY                = 16;
    private const int CT_FLAG_REQUIRE_PRIVATE_KEY_ARCHIVAL  = 1;

    /// <summary>True after a successful create/update. Use this (not DialogResult) to decide
    /// whether the host view should reload.</summary>
    public bool TemplateCreated { get; private set; }

    /// <summary>
    /// Create mode: delegates with no existing template, so the model starts from its own defaults.
    /// </summary>
    public CreateTemplateWizard(string? targetManagementServer = null)
        : this(existing: null, targetManagementServer) { }

    /// <summary>
    /// Passing a template switches to edit mode. The model is filled before any control is built,
    /// so every step opens showing the current values.
    /// </summary>
    public CreateTemplateWizard(CertificateTemplate? existing, string? targetManagementServer = null)
    {
        _editMode = existing != null;
        if (existing != null)
        {
            _originalCn = existing.ShortName ?? "";
            // Must run before GoStep(0) below, which reads the model to choose the initially
            // checked purpose radio.
            ApplyExistingToModel(existing);
        }

        Text              = _editMode ? "Edit Certificate Template" : "Create Certificate Template";
        StartPosition     = FormStartPosition.CenterParent;
        Size              = new Size(820, 600);
        MinimumSize       = new Size(760, 540);
        FormBorderStyle   = FormBorderStyle.Sizable;
        MaximizeBox       = false;
        Font              = new Font("Segoe UI", 9.5F);
        BackColor         = Color.White;

        _bodyHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };

        _stepLabel = new Label
        {
            Dock = DockStyle.Top, Height = 38,
            Font = new Font("Segoe UI", 13F, FontStyle.Bold),
            ForeColor = Color.FromArgb(25, 70, 155),
            Padding = new Padding(20, 8, 0, 0),
        };

        _btnBack = new Button { Text = "← Back",   Width = 90, Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        _btnNext = new Button { Text = "Next →",   Width = 90, Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        _btnCreate = new Button
        {
            Text = _editMode ? "Update" : "Create",
            Width = 110, Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(20, 110, 60), ForeColor = Color.White,
        };
        _btnCreate.FlatAppearance.BorderSize = 0;
        _btnCancel = new Button { Text = "Cancel", Width = 90, Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };

        // Enumerated once here rather than on each visit to the crypto step. A null server is
        // passed on as an empty string.
        _providers = CryptoProviderService.EnumerateRemote(targetManagementServer ?? "");

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Color.FromArgb(245, 247, 252) };
        // Places the buttons right to left with a 10-pixel gap, and hidden buttons keep their
        // slot. Example with a footer 800 wide: right starts at 784, so Create lands at x=674,
        // Next at 574, Back at 474 and Cancel at 374, all at y=(50-30)/2=10.
        void LayoutFooter()
        {
            int y = (footer.Height - 30) / 2, right = footer.Width - 16;
            foreach (var b in new[] { _btnCreate, _btnNext, _btnBack, _btnCancel })
            {
                right -= b.Width;
                b.Location = new Point(right, y);
                right -= 10;
            }
        }
        footer.Controls.AddRange(new Control[] { _btnCancel, _btnBack, _btnNext, _btnCreate });
        // Re-run on resize and on first show, because the footer's final width is not known while
        // the constructor runs.
        footer.Resize += (_, _) => LayoutFooter();
        Shown         += (_, _) => LayoutFooter();

        // The Fill panel is added before the Top and Bottom controls. WinForms docks later-added
        // controls first, so the label and footer claim their edges and the body gets what is
        // left.
        Controls.Add(_bodyHost);
        Controls.Add(_stepLabel);
        Controls.Add(footer);

        // Navigation always goes through GoStep, which rebuilds the panel. Nothing is checked when
        // leaving a step; only the Next button's Enabled state, set by the current step, gates
        // moving forward.
        _btnBack.Click  += (_, _) => GoStep(_step - 1);
        _btnNext.Click  += (_, _) => GoStep(_step + 1);
        _btnCancel.Click += (_, _) => Close();
        _btnCreate.Click += (_, _) => OnCreate();

        // Builds the first step and sets button visibility. The Shown handler then positions the
        // footer buttons.
        GoStep(0);
    }

    /// <summary>
    /// Clamps to 0..7, replaces the body with a freshly built panel for that step and updates the
    /// footer. Calling it with the current step is how the review step redraws itself after a risk
    /// is accepted.
    /// </summary>
    private void GoStep(int step)
    {
        if (step < 0) step = 0;
        if (step > 7) step = 7;
        _step = step;

        _bodyHost.Controls.Clear();
        // Reset before building, because the purpose, identity and business-purpose builders turn
        // Next off while their inputs are incomplete. A step that does not touch it leaves Next
        // enabled.
        _btnNext.Enabled = true;
        switch (_step)
        {
            case 0: _stepLabel.Text = "Step 1 of 8 — Purpose";                _bodyHost.Controls.Add(BuildPurposeStep());            break;
            case 1: _stepLabel.Text = "Step 2 of 8 — Name & Subject";          _bodyHost.Controls.Add(BuildIdentityStep());           break;
            case 2: _stepLabel.Text = "Step 3 of 8 — Permissions";             _bodyHost.Controls.Add(BuildPermissionsStep());        break;
            case 3: _stepLabel.Text = "Step 4 of 8 — Extended Key Usage";      _bodyHost.Controls.Add(BuildEkuStep());                break;
            case 4: _stepLabel.Text = "Step 5 of 8 — Cryptography";            _bodyHost.Controls.Add(BuildCryptoStep());             break;
            case 5: _stepLabel.Text = "Step 6 of 8 — Validity";                _bodyHost.Controls.Add(BuildValidityStep());           break;
            case 6: _stepLabel.Text = "Step 7 of 8 — Business Purpose";        _bodyHost.Controls.Add(BuildBusinessPurposeStep());     break;
            case 7: _stepLabel.Text = "Step 8 of 8 — Review + Create";         _bodyHost.Controls.Add(BuildReviewStep());              break;
        }

        _btnBack.Visible   = _step > 0;
        _btnNext.Visible   = _step < 7;
        _btnCreate.Visible = _step == 7;
        // Enter triggers Create on the last step and Next everywhere else.
        AcceptButton       = _step == 7 ? _btnCreate : _btnNext;

        // Run after every rebuild, because the new step's controls were just created with light
        // colours.
        if (MainForm.IsDarkMode) MainForm.ApplyDarkModeWalk(this);
    }

    // ── Step 0: Purpose ──────────────────────────────────────────────────

    private Panel BuildPurposeStep()
    {
        var p = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        // Running vertical position. Each block adds its height plus spacing, and AddPurpose
        // closes over it to keep stacking entries below.
        int y = 0;

        p.Controls.Add(new Label
        {
            Text = "What is the template for?",
            Location = new Point(0, y), AutoSize = true,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
        });
        y += 28;

        p.Controls.Add(new Label
        {
            Text = "Pick the closest match — Lordalin pre-fills the rest of the wizard with the safe defaults for that scenario. Switch to Custom to drive every field yourself.",
            Location = new Point(0, y), Size = new Size(720, 36),
            Font = new Font("Segoe UI", 9F, FontStyle.Italic),
            ForeColor = Color.FromArgb(80, 90, 110),
        });
        y += 44;

        // Lays out one radio and its description line and advances y by 50. Checked is set in the
        // initializer, before the CheckedChanged handler is attached, so rebuilding the step does
        // not re-apply the preset.
        RadioButton AddPurpose(string text, string detail, TemplateModel.TemplatePurpose value)
        {
            var rb = new RadioButton
            {
                Text = text, Location = new Point(0, y), AutoSize = true,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Tag  = value,
                Checked = _model.Purpose == value,
            };
            y += 24;
            p.Controls.Add(new Label
            {
                Text = detail, Location = new Point(24, y), Size = new Size(700, 18),
                Font = new Font("Segoe UI", 8.5F, FontStyle.Italic),
                ForeColor = Color.FromArgb(110, 110, 130),
            });
            y += 26;
            // Fires both for the radio being cleared and for the one being set; only the newly set
            // one applies its preset through ApplyPurposePreset.
            rb.CheckedChanged += (_, _) =>
            {
                if (!rb.Checked) return;
                _model.ApplyPurposePreset(value);
                // Both follow-ups run after the preset, so they act on its values. Each returns
                // quietly if its directory lookup throws, leaving the preset as it is.
                if (value == TemplateModel.TemplatePurpose.ComputerAuthentication)
                    EnsureRdpApplicationPolicy();
                if (value == TemplateModel.TemplatePurpose.DomainController)
                    MaybeAddTrustedForestEnrollGroups();
            };
            p.Controls.Add(rb);
            return rb;
        }

        AddPurpose("User Authentication",
            "Client Auth EKU only. SAN: UPN + email. Subject built from AD.", TemplateModel.TemplatePurpose.UserAuthentication);
        AddPurpose("Computer Authentication",
            "Client Auth + Remote Desktop Authentication EKU. SAN: DNS. Subject from AD.", TemplateModel.TemplatePurpose.ComputerAuthentication);
        AddPurpose("Server (Web Server, SQL Server, App Server, etc.)",
            "Server Auth EKU. Subject from AD or supplied in the request — your choice in step 2.", TemplateModel.TemplatePurpose.WebServer);
        AddPurpose("Domain Controller",
            "KDC + Server + Client Auth (no smart card). Subject from AD. Domain/Enterprise Admins get Read+Write only.", TemplateModel.TemplatePurpose.DomainController);
        AddPurpose("NDES / SCEP Service",
            "Device enrollment via NDES/SCEP. Client Auth EKU, subject supplied in request, Legacy CSP (not a CNG KSP).", TemplateModel.TemplatePurpose.NdesService);
        AddPurpose("External Device (CEP/CES)",
            "For external/DMZ devices via CEP/CES. Server + Client Auth, subject supplied in request, fixed Windows Server 2012 compatibility.", TemplateModel.TemplatePurpose.ExternalDevice);
        AddPurpose("Custom",
            "Empty defaults — drive every field yourself in the following steps.", TemplateModel.TemplatePurpose.Custom);

        y += 6;
        p.Controls.Add(new Label
        {
            Text = "Any setting not exposed by this wizard remains available through the traditional tools (certtmpl.msc / certutil / PowerShell). The wizard sets safe defaults; fine-tuning is not blocked.",
            Location = new Point(0, y), Size = new Size(720, 36),
            Font = new Font("Segoe UI", 8F, FontStyle.Italic),
            ForeColor = Color.FromArgb(110, 110, 130),
        });

        // Next stays off until the model's purpose differs from the enum's default value. This
        // handler is attached after AddPurpose's own, so the preset is already applied when it
        // runs.
        void UpdateNextEnabled() => _btnNext.Enabled = _model.Purpose != default;
        // Walks the panel's controls instead of keeping the returned radios; only RadioButton
        // entries get the handler.
        foreach (Control c in p.Controls)
            if (c is RadioButton rb2)
                rb2.CheckedChanged += (_, _) => UpdateNextEnabled();
        UpdateNextEnabled();
        return p;
    }

    // ── Step 1: Name + Subject ───────────────────────────────────────────

    private Panel BuildIdentityStep()
    {
        var p = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var y = 0;

        p.Controls.Add(new Label
        {
            Text = "Template name and subject", Location = new Point(0, y), AutoSize = true,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
        });
        y += 32;

        // Display Name (human-readable) → CN (AD identifier) derived from it.
        p.Controls.Add(new Label
        {
            Text = "Display name:", Location = new Point(0, y + 4), AutoSize = true,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
        });
        // Starts with the model's display name, so edit mode shows the existing name.
        var txtDn = new TextBox { Location = new Point(180, y), Width = 380, Text = _model.DisplayName };
        p.Controls.Add(txtDn);
        y += 26;

        p.Controls.Add(new Label
        {
            Text = "Use a human-readable name (e.g. \"Lordalin Web Server (2026)\"). The AD CN is derived automatically by removing spaces.",
            Location = new Point(180, y), Size = new Size(540, 18),
            Font = new Font("Segoe UI", 8F, FontStyle.Italic),
            ForeColor = Color.FromArgb(110, 110, 130),
        });
        y += 22;

        // Preview line: shows the CN that will be created, and a red error if invalid.
        var lblCnPreview = new Label
        {
            Text = "CN preview: " + (_model.Name.Length > 0 ? _model.Name : "(none)"),
            Location = new Point(180, y), Size = new Size(540, 18),
            Font = new Font("Consolas", 8.5F),
            ForeColor = Color.FromArgb(60, 80, 130),
        };
        p.Controls.Add(lblCnPreview);
        y += 22;

        var lblCnError = new Label
        {
            Text = "",
            Location = new Point(180, y), Size = new Size(540, 32),
            Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
            ForeColor = Color.FromArgb(160, 30, 30),
        };
        p.Controls.Add(lblCnError);

        // On every keystroke, writes the trimmed display name and its derived CN into the model,
        // and disables Next while ValidateCnChars rejects the CN. It also runs once on entry, so
        // the model's Name is re-derived each time this step is shown, including in edit mode.
        void UpdateCnPreview()
        {
            _model.DisplayName = txtDn.Text.Trim();
            var cn = TemplateModel.DeriveCnFromDisplayName(_model.DisplayName);
            _model.Name = cn;
            lblCnPreview.Text = "CN preview: " + (cn.Length > 0 ? cn : "(none)");
            var (ok, err) = TemplateModel.ValidateCnChars(cn);
            lblCnError.Text = ok ? "" : err;
            _btnNext.Enabled = ok;
        }
        txtDn.TextChanged += (_, _) => UpdateCnPreview();
        UpdateCnPreview();

        y += 36;

        p.Controls.Add(new Label
        {
            Text = "Subject Name", Location = new Point(0, y), AutoSize = true,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(60, 80, 130),
        });
        y += 22;

        var rbBuild = new RadioButton
        {
            Text = "Build from Active Directory information", Location = new Point(0, y), AutoSize = true,
            Checked = _model.Subject == TemplateModel.SubjectSource.BuildFromAd,
        };
        var rbSupply = new RadioButton
        {
            Text = "Supply in the request (CSR)", Location = new Point(0, y + 22), AutoSize = true,
            Checked = _model.Subject == TemplateModel.SubjectSource.SuppliedInRequest,
        };
        // Selecting a subject source updates the model and re-derives Manager Approval.
        rbBuild.CheckedChanged  += (_, _) =>
        {
            if (rbBuild.Checked)
            {
                _model.Subject = TemplateModel.SubjectSource.BuildFromAd;
                // Runs on every switch of subject source, so for non-Custom purposes approval
                // always follows the latest choice.
                SyncApprovalForSubject();
            }
        };
        rbSupply.CheckedChanged += (_, _) =>
        {
            if (rbSupply.Checked)
            {
                _model.Subject = TemplateModel.SubjectSource.SuppliedInRequest;
                SyncApprovalForSubject();
            }
        };
        p.Controls.AddRange(new Control[] { rbBuild, rbSupply });
        y += 50;

        // Subject Name dropdown — selects CN vs full-DN format when Build-from-AD is chosen
        p.Controls.Add(new Label
        {
            Text = "Subject name format:", Location = new Point(0, y + 3), AutoSize = true,
            ForeColor = Color.FromArgb(60, 80, 130), Font = new Font("Segoe UI", 9F),
        });
        var cmbNameFmt = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location      = new Point(160, y),
            Width         = 220,
        };
        cmbNameFmt.Items.AddRange(new object[] { "Common name", "Fully distinguished name" });
        // Index 1 maps to DistinguishedName and anything else to CommonName; the handler below
        // uses the same mapping.
        cmbNameFmt.SelectedIndex = _model.SubjectFormat == TemplateModel.SubjectNameFormat.DistinguishedName ? 1 : 0;
        cmbNameFmt.Enabled       = rbBuild.Checked;   // only meaningful when building from AD
        cmbNameFmt.SelectedIndexChanged += (_, _) =>
            _model.SubjectFormat = cmbNameFmt.SelectedIndex == 1
                ? TemplateModel.SubjectNameFormat.DistinguishedName
                : TemplateModel.SubjectNameFormat.CommonName;
        // Both radios re-evaluate rbBuild, so whichever one fires, the combo ends up enabled only
        // while Build-from-AD is selected. SubjectFormat keeps its value in the model even while
        // the combo is disabled.
        rbBuild.CheckedChanged  += (_, _) => cmbNameFmt.Enabled = rbBuild.Checked;
        rbSupply.CheckedChanged += (_, _) => cmbNameFmt.Enabled = rbBuild.Checked;
        p.Controls.Add(cmbNameFmt);
        y += 34;

        p.Controls.Add(new Label
        {
            Text = "Supplied-in-request is required for Web Server templates. Non-Custom purposes auto-enable Manager Approval whenever Subject is supplied in the request.",
            Location = new Point(0, y), Size = new Size(720, 30),
            Font = new Font("Segoe UI", 8F, FontStyle.Italic), ForeColor = Color.FromArgb(120, 90, 30)
        });
        y += 38;

        p.Controls.Add(new Label
        {
            Text = "Template subject type", Location = new Point(0, y), AutoSize = true,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(60, 80, 130),
        });
        y += 22;

        // The User/Computer type is not stored in the model. It is re-derived from the purpose (for
        // Custom, from the DNS SAN flag) on every visit, so manual ticks made here are lost after
        // leaving the step.
        var isComputerType = _model.Purpose is TemplateModel.TemplatePurpose.ComputerAuthentication
                                            or TemplateModel.TemplatePurpose.DomainController
                                            or TemplateModel.TemplatePurpose.NdesService
                                            or TemplateModel.TemplatePurpose.ExternalDevice
                             || (_model.Purpose == TemplateModel.TemplatePurpose.Custom && _model.SanIncludeDns);
        var chkUser = new CheckBox { Text = "User",     Location = new Point(0,   y), AutoSize = true, Checked = !isComputerType };
        var chkComputer = new CheckBox { Text = "Computer", Location = new Point(160, y), AutoSize = true, Checked =  isComputerType };
        p.Controls.AddRange(new Control[] { chkUser, chkComputer });
        y += 30;

        p.Controls.Add(new Label
        {
            Text = "Subject Alternative Name", Location = new Point(0, y), AutoSize = true,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(60, 80, 130),
        });
        y += 22;

        var chkUpn = new CheckBox { Text = "Include UPN",   Location = new Point(0,   y), AutoSize = true, Checked = _model.SanIncludeUpn };
        var chkDns = new CheckBox { Text = "Include DNS",  Location = new Point(160, y), AutoSize = true, Checked = _model.SanIncludeDns };
        var chkEmail = new CheckBox { Text = "Include Email", Location = new Point(320, y), AutoSize = true, Checked = _model.SanIncludeEmail };

        // Copies all three boxes at once. Any change, including the forced clears in
        // UpdateDnsEnabled, keeps the model's SAN flags matching what is shown.
        void ApplySanChange()
        {
            _model.SanIncludeUpn = chkUpn.Checked;
            _model.SanIncludeDns = chkDns.Checked;
            _model.SanIncludeEmail = chkEmail.Checked;
        }

        chkUpn.CheckedChanged   += (_, _) => ApplySanChange();
        chkDns.CheckedChanged   += (_, _) => ApplySanChange();
        chkEmail.CheckedChanged += (_, _) => ApplySanChange();

        p.Controls.AddRange(new Control[] { chkUpn, chkDns, chkEmail });
        y += 30;

        var lblEmailWarn = new Label
        {
            Text = "⚠ Targeted user objects without a configured email address (AD 'mail' attribute) will produce failed/denied requests on the CA.",
            Location = new Point(0, y), Size = new Size(720, 30),
            Font = new Font("Segoe UI", 8F, FontStyle.Italic),
            ForeColor = Color.FromArgb(160, 60, 20),
            Visible = chkEmail.Checked,
        };
        p.Controls.Add(lblEmailWarn);
        chkEmail.CheckedChanged += (_, _) => lblEmailWarn.Visible = chkEmail.Checked;
        y += 34;

        // Guard for the User/Computer swap. While one box unticks the other, the other box's
        // handler skips its own swap and only refreshes the enabled states.
        bool syncingType = false;

        // User type forbids a DNS SAN and Computer type forbids an Email SAN. A forbidden box that
        // is ticked gets cleared, which also clears the model flag through ApplySanChange. With
        // both type boxes unticked, all three SAN boxes stay enabled.
        void UpdateDnsEnabled()
        {
            var user     = chkUser.Checked;
            var computer = chkComputer.Checked;
            chkDns.Enabled = !user;
            if (user && chkDns.Checked) chkDns.Checked = false;

            chkEmail.Enabled = !computer;
            if (computer && chkEmail.Checked) chkEmail.Checked = false;
        }

        // Example: with User ticked, ticking Computer sets syncingType, unticks User, and both
        // handlers run UpdateDnsEnabled, which then disables Email and clears it.
        chkUser.CheckedChanged     += (_, _) => { if (!syncingType && chkUser.Checked)     { syncingType = true; chkComputer.Checked = false; syncingType = false; } UpdateDnsEnabled(); };
        chkComputer.CheckedChanged += (_, _) => { if (!syncingType && chkComputer.Checked) { syncingType = true; chkUser.Checked = false;     syncingType = false; } UpdateDnsEnabled(); };
        // Runs on entry. A Custom model with DNS unset opens as User type and loses nothing. One
        // with DNS and Email both set opens as Computer type and has Email cleared from the model.
        UpdateDnsEnabled();

        return p;
    }

    // For non-Custom purposes, Manager Approval follows the subject source: a template whose
    // subject is supplied in the request always requires approval.
    private void SyncApprovalForSubject()
    {
        // Custom leaves approval to the checkbox in the validity step.
        if (_model.Purpose == TemplateModel.TemplatePurpose.Custom) return;
        _model.ManagerApprovalRequired = _model.Subject == TemplateModel.SubjectSource.SuppliedInRequest;
    }

    // ── Step 2: Permissions ──────────────────────────────────────────────

    private Panel BuildPermissionsStep()
    {
        var p = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var y = 0;

        p.Controls.Add(new Label
        {
            Text = "Who can enroll?", Location = new Point(0, y), AutoSize = true,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
        });
        y += 32;

        // Two label/button/list columns — Enroll on the left, Autoenroll on the right.
        const int colW = 340, colGap = 24;

        p.Controls.Add(new Label { Text = "Enroll", Location = new Point(0, y + 5), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(60, 80, 130) });
        var btnAddEnroll    = new Button { Text = "🔍 Browse…", Location = new Point(58,  y), Width = 96, Height = 26 };
        var btnRemoveEnroll = new Button { Text = "Remove",    Location = new Point(158, y), Width = 84, Height = 26 };

        p.Controls.Add(new Label { Text = "Autoenroll", Location = new Point(colW + colGap, y + 5), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(60, 80, 130) });
        var btnAddAutoenroll    = new Button { Text = "🔍 Browse…", Location = new Point(colW + colGap + 80,  y), Width = 96, Height = 26 };
        var btnRemoveAutoenroll = new Button { Text = "Remove",    Location = new Point(colW + colGap + 180, y), Width = 84, Height = 26 };

        p.Controls.AddRange(new Control[] { btnAddEnroll, btnRemoveEnroll, btnAddAutoenroll, btnRemoveAutoenroll });
        y += 32;

        var lstEnroll = new ListBox
        {
            Location = new Point(0, y), Size = new Size(colW, 96),
            Font = new Font("Segoe UI", 9F),
        };
        var lstAutoenroll = new ListBox
        {
            Location = new Point(colW + colGap, y), Size = new Size(colW, 96),
            Font = new Font("Segoe UI", 9F),
        };
        // Lists are filled from the model, so groups added by a preset or by the trusted-forest
        // prompt show up here.
        foreach (var g in _model.EnrollGroups)       lstEnroll.Items.Add(g);
        foreach (var g in _model.AutoenrollGroups)   lstAutoenroll.Items.Add(g);
        p.Controls.AddRange(new Control[] { lstEnroll, lstAutoenroll });
        y += 104;

        // Adds the name to both the visible list and its backing model list, unless the backing
        // list already holds it compared ignoring case. So "GroupA" and "groupa" count as one
        // entry.
        static void AddToList(ListBox l, List<string> b, ref string name)
        {
            if (b.Contains(name, StringComparer.OrdinalIgnoreCase)) return;
            l.Items.Add(name);
            b.Add(name);
        }

        // Returns true without asking for ordinary groups. For Domain Computers, or any group the
        // model classes as broad, it asks with No as the default button and returns the user's
        // answer.
        bool ConfirmBroadPrincipal(string name)
        {
            if (TemplateModel.IsDomainComputers(name))
                return MessageBox.Show(this,
                    $"'{name}' covers every domain-joined workstation/server EXCEPT Domain Controllers.\n\n" +
                    "If DCs also need this certificate, add them explicitly (e.g. 'Domain Controllers' or a targeted DC group).\n\n" +
                    "Continue with Domain Computers?",
                    "Domain Computers selected",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            if (TemplateModel.IsBroadGroup(name))
                return MessageBox.Show(this,
                    $"'{name}' includes every account in the domain — service accounts, gMSAs, privileged users. This template will be issued to them all.\n\nAre you sure?",
                    "Broad principal selected",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            return true;
        }

        void AddPrincipal(AdGroupPickerDialog.PermissionSide side, ListBox lst, List<string> backing,
            ListBox otherLst, List<string> otherBacking)
        {
            // The picker is disposed when this method returns, whichever branch is taken.
            using var dlg = new AdGroupPickerDialog(side);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            var name = dlg.SelectedGroupName?.Trim();
            if (string.IsNullOrEmpty(name)) return;
            if (!ConfirmBroadPrincipal(name)) return;   // user declined a broad group → add nothing
            AddToList(lst, backing, ref name);
            // 'Also apply to the other list' copies the same (validated) principal across in one step.
            if (dlg.AlsoApplyToOther) AddToList(otherLst, otherBacking, ref name);
        }
        // Each side passes its own list first and the opposite list second, so "also apply" on the
        // Enroll side adds to Autoenroll, and the reverse.
        btnAddEnroll.Click += (_, _) => AddPrincipal(
            AdGroupPickerDialog.PermissionSide.Enroll, lstEnroll, _model.EnrollGroups, lstAutoenroll, _model.AutoenrollGroups);
        btnRemoveEnroll.Click += (_, _) => RemoveSelected(lstEnroll, _model.EnrollGroups);
        btnAddAutoenroll.Click += (_, _) => AddPrincipal(
            AdGroupPickerDialog.PermissionSide.Autoenroll, lstAutoenroll, _model.AutoenrollGroups, lstEnroll, _model.EnrollGroups);
        btnRemoveAutoenroll.Click += (_, _) => RemoveSelected(lstAutoenroll, _model.AutoenrollGroups);

        y += 36;

        p.Controls.Add(new Label
        {
            Text = "No default group is pre-selected — pick the targeted AD group that needs this certificate. Domain Users / Authenticated Users / Domain Computers trigger a confirmation prompt. Autoenroll requires Enroll; for Computer templates with supplied subject, fill in both lists.",
            Location = new Point(0, y), Size = new Size(720, 48),
            Font = new Font("Segoe UI", 8F, FontStyle.Italic),
            ForeColor = Color.FromArgb(110, 110, 130),
        });

        return p;
    }

    /// <summary>
    /// Removes the selected name from the list box and the first equal entry from the backing list;
    /// with nothing selected it does nothing. The exact comparison matches because the list box
    /// holds the same strings as the backing list.
    /// </summary>
    private static void RemoveSelected(ListBox lst, List<string> backing)
    {
        if (lst.SelectedItem is not string s) return;
        lst.Items.Remove(s);
        backing.Remove(s);
    }

    // ── Step 3: EKU ──────────────────────────────────────────────────────

    // Well-known EKUs offered in the dropdown. The value is displayed; the underlying OID is
    // extracted by parsing the trailing "(1.3.6.1...)" — lets admins add custom OIDs by typing
    // into the combo's edit portion too.
    private static readonly (string Name, string Oid)[] CommonEkus =
    {
        ("Client Authentication",            "1.3.6.1.5.5.7.3.2"),
        ("Server Authentication",            "1.3.6.1.5.5.7.3.1"),
        ("Remote Desktop Authentication",    "1.3.6.1.4.1.311.54.1.2"),
        ("Secure Email",                     "1.3.6.1.5.5.7.3.4"),
        ("Code Signing",                     "1.3.6.1.5.5.7.3.3"),
        ("Smart Card Logon",                 "1.3.6.1.4.1.311.20.2.2"),
        ("Encrypting File System",           "1.3.6.1.4.1.311.10.3.4"),
        ("Document Signing",                 "1.3.6.1.4.1.311.10.3.12"),
        ("Time Stamping",                    "1.3.6.1.5.5.7.3.8"),
        ("OCSP Signing",                     "1.3.6.1.5.5.7.3.9"),
        ("IP security IKE intermediate",     "1.3.6.1.5.5.7.3.17"),
    };

    private Panel BuildEkuStep()
    {
        var p = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var y = 0;

        p.Controls.Add(new Label
        {
            Text = "Extended Key Usage (Application Policies)", Location = new Point(0, y), AutoSize = true,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
        });
        y += 30;

        p.Controls.Add(new Label
        {
            Text = "These usages are pre-filled from the chosen purpose. Add any additional EKUs this certificate needs.",
            Location = new Point(0, y), Size = new Size(720, 32),
            Font = new Font("Segoe UI", 9F, FontStyle.Italic),
            ForeColor = Color.FromArgb(80, 90, 110),
        });
        y += 40;

        // Rows are rendered from ExtendedKeyUsageOids in order, so a row index equals the model
        // index; the Remove handler relies on that.
        var lst = new ListBox
        {
            Location = new Point(0, y), Size = new Size(460, 150),
            Font = new Font("Segoe UI", 9F),
        };
        // RefreshEkuList is a local function declared further down. It can be called here because
        // lst is already assigned.
        RefreshEkuList();
        p.Controls.Add(lst);

        var btnRemove = new Button { Text = "Remove", Location = new Point(472, y), Width = 100, Height = 28 };
        p.Controls.Add(btnRemove);
        y += 158;

        p.Controls.Add(new Label { Text = "Add EKU:", Location = new Point(0, y + 4), AutoSize = true });
        var cmb = new ComboBox
        {
            Location = new Point(80, y), Width = 380,
            DropDownStyle = ComboBoxStyle.DropDown,
        };

        // EFS (Encrypting File System) requires a Key Recovery Agent to be registered in the
        // forest. EFS is hidden from the list when no KRA exists; Secure Email stays visible.
        bool kraAvailable = false;
        // Any lookup failure hides EFS, the same as having no KRA.
        try { kraAvailable = LdapService.HasAnyKra(); }
        catch { kraAvailable = false; }

        bool efsHidden = false;
        foreach (var (name, oid) in CommonEkus)
        {
            // Only the dropdown entry is filtered. Typing the EFS OID by hand still adds it,
            // because the Add handler accepts any dotted OID.
            if (oid == "1.3.6.1.4.1.311.10.3.4" && !kraAvailable)
            {
                // Encrypting File System — needs a Key Recovery Agent in the forest.
                efsHidden = true;
                continue;
            }
            // Each item is a name, two spaces, then the OID in parentheses, which is the shape
            // ExtractOid reads back.
            cmb.Items.Add($"{name}  ({oid})");
        }

        var btnAdd = new Button { Text = "Add", Location = new Point(472, y - 1), Width = 100, Height = 28 };
        p.Controls.AddRange(new Control[] { cmb, btnAdd });
        y += 34;

        p.Controls.Add(new Label
        {
            Text = "Pick a common usage or paste a custom OID (dotted numbers), then Add.",
            Location = new Point(80, y), Size = new Size(540, 18),
            Font = new Font("Segoe UI", 8F, FontStyle.Italic),
            ForeColor = Color.FromArgb(110, 110, 130),
        });
        y += 20;

        // Explain the missing EFS option and what to do if it is needed.
        if (efsHidden)
        {
            p.Controls.Add(new Label
            {
                Text = "⚠ Encrypting File System (EFS) is not listed — no Key Recovery Agent is registered in this forest. Without key recovery, EFS-encrypted data is unrecoverable if a user's key is lost. Register a KRA, then EFS will appear here.",
                Location = new Point(80, y), Size = new Size(580, 34),
                Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                ForeColor = Color.FromArgb(160, 90, 20),
            });
        }

        btnAdd.Click += (_, _) =>
        {
            // Accept either a well-known usage from the dropdown (shaped as "Name (OID)") or a
            // freehand OID typed into the editable combo.
            var text = cmb.Text.Trim();
            // Example: "Server Authentication  (1.3.6.1.5.5.7.3.1)" gives "1.3.6.1.5.5.7.3.1".
            // "abc" has no dotted run and comes back as "abc", which the check below rejects.
            var oid  = ExtractOid(text);
            // Needs at least two numeric arcs: "1.2" passes, while "7" and "1..2" fail.
            if (!System.Text.RegularExpressions.Regex.IsMatch(oid, @"^\d+(\.\d+)+$"))
            {
                MessageBox.Show(this, "Enter a valid dotted OID, or pick a common usage from the list.",
                    "Add EKU", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Duplicates, compared ignoring case, are skipped without a message, but the list is
            // still refreshed and the combo cleared.
            if (!_model.ExtendedKeyUsageOids.Contains(oid, StringComparer.OrdinalIgnoreCase))
                _model.ExtendedKeyUsageOids.Add(oid);
            RefreshEkuList();
            cmb.Text = "";
        };
        btnRemove.Click += (_, _) =>
        {
            if (lst.SelectedIndex < 0) return;
            // SelectedIndex matches the model index because RefreshEkuList writes rows in model
            // order.
            _model.ExtendedKeyUsageOids.RemoveAt(lst.SelectedIndex);
            RefreshEkuList();
        };

        void RefreshEkuList()
        {
            lst.BeginUpdate();
            lst.Items.Clear();
            foreach (var oid in _model.ExtendedKeyUsageOids)
                lst.Items.Add($"{LdapService.EkuOidName(oid)}  ({oid})");
            lst.EndUpdate();
        }

        return p;
    }

    /// <summary>
    /// If the Remote Desktop Authentication application policy is already registered, return
    /// immediately. Otherwise ask the admin whether to register it, perform the registration
    /// if accepted, and warn (without blocking) if the registration fails.
    /// </summary>
    private void EnsureRdpApplicationPolicy()
    {
        // Same OID and name as the Remote Desktop entry in CommonEkus.
        const string Oid = "1.3.6.1.4.1.311.54.1.2";
        const string Name = "Remote Desktop Authentication";

        bool exists;
        // A failed lookup returns without prompting; the preset keeps the OID either way.
        try { exists = LdapService.ApplicationPolicyOidExists(Oid); }
        catch { return; /* Lookup failure — don't bother the admin, just leave the preset as-is. */ }
        if (exists) return;

        var choice = MessageBox.Show(this,
            $"Computer-authentication templates include the \"{Name}\" application policy ({Oid}) " +
            "so the certificate is valid for RDP.\n\n" +
            $"That policy is not registered in this Active Directory forest yet. Register it now " +
            $"so it resolves to a friendly name and is selectable in the certificate templates console?\n\n" +
            $"(Requires permission to write the PKI OID container.)",
            $"Register {Name} policy?",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);

        // Declining leaves the OID in the template and skips only its directory registration.
        if (choice != DialogResult.Yes) return;

        try
        {
            // A registration failure shows a warning and returns normally, so the purpose
            // selection still completes.
            LdapService.RegisterApplicationPolicyOid(Oid, Name);
            MessageBox.Show(this, $"{Name} policy registered.", "Done",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                $"Could not register the policy — the template will still reference the raw OID:\n\n{ex.Message}",
                "Registration failed",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// For a DomainController template, offer to add the Domain Controllers group of each
    /// two-way trusted forest to the Enroll list — always yes/no, never auto-added.
    private void MaybeAddTrustedForestEnrollGroups()
    {
        List<string> trusted;
        try   { trusted = LdapService.GetBidirectionalForestTrusts(); }
        catch { return; /* Lookup failure — don't bother the admin, just leave the list as-is. */ }
        // No two-way trusts means no prompt and no change to the list.
        if (trusted.Count == 0) return;

        var choice = MessageBox.Show(this,
            "Two-way forest trust(s) detected:\n  " + string.Join("\n  ", trusted) +
            "\n\nAdd the Domain Controllers group from each trusted forest to this template's Enroll list, so DCs in the trusted forest(s) can also enrol?",
            "Trusted-forest Domain Controllers",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (choice != DialogResult.Yes) return;

        foreach (var t in trusted)
        {
            // Builds the principal as the trusted name, a backslash, then "Domain Controllers".
            // For example, a trust named "ForestB" yields "ForestB\Domain Controllers".
            var principal = $@"{t}\Domain Controllers";
            // The check ignores case, so choosing the Domain Controller purpose again does not add
            // a group twice. Entries go straight into the model, and the permissions step lists
            // them when it is built.
            if (!_model.EnrollGroups.Contains(principal, StringComparer.OrdinalIgnoreCase))
                _model.EnrollGroups.Add(principal);
        }
    }

    // ── Step 4: Cryptography ─────────────────────────────────────────────

    private Panel BuildCryptoStep()
    {
        var p = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var y = 0;

        p.Controls.Add(new Label
        {
            Text = "Key + signing algorithm", Location = new Point(0, y), AutoSize = true,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
        });
        y += 32;

        // Key algorithm
        p.Controls.Add(new Label { Text = "Algorithm:", Location = new Point(0, y + 4), AutoSize = true });
        var cmbAlgo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(140, y), Width = 140 };
        cmbAlgo.Items.AddRange(new object[] { "RSA", "ECDSA" });
        // Any model algorithm other than ECDSA selects RSA.
        cmbAlgo.SelectedItem = _model.Algorithm == TemplateModel.KeyAlgorithm.Ecdsa ? "ECDSA" : "RSA";
        cmbAlgo.SelectedIndexChanged += (_, _) =>
            _model.Algorithm = string.Equals(cmbAlgo.SelectedItem?.ToString(), "ECDSA", StringComparison.OrdinalIgnoreCase)
                ? TemplateModel.KeyAlgorithm.Ecdsa
                : TemplateModel.KeyAlgorithm.Rsa;
        p.Controls.Add(cmbAlgo);
        y += 32;

        // Key size
        p.Controls.Add(new Label { Text = "Key size:", Location = new Point(0, y + 4), AutoSize = true });
        var cmbKeySize = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(140, y), Width = 140 };
        cmbKeySize.Items.AddRange(new object[] { 2048, 3072, 4096, 8192 });
        // Selection matches by boxed int equality. A model size outside the list, such as one read
        // from an existing template, leaves nothing selected and the model value unchanged until
        // the user picks one.
        cmbKeySize.SelectedItem = _model.KeySize;
        cmbKeySize.SelectedIndexChanged += (_, _) => { if (cmbKeySize.SelectedItem is int k) _model.KeySize = k; };
        p.Controls.Add(cmbKeySize);
        p.Controls.Add(new Label
        {
            Text = "Default 4096. Downgrade only with a documented reason.",
            Location = new Point(290, y + 4), AutoSize = true,
            Font = new Font("Segoe UI", 8F, FontStyle.Italic),
            ForeColor = Color.FromArgb(110, 110, 130),
        });
        y += 32;

        // Hash
        p.Controls.Add(new Label { Text = "Hash:", Location = new Point(0, y + 4), AutoSize = true });
        var cmbHash = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(140, y), Width = 140 };
        cmbHash.Items.AddRange(new object[] { "SHA256", "SHA384", "SHA512" });
        // A hash name that is not among the three items leaves the combo blank and the model value
        // untouched.
        cmbHash.SelectedItem = _model.HashAlgorithm;
        cmbHash.SelectedIndexChanged += (_, _) => _model.HashAlgorithm = cmbHash.SelectedItem?.ToString() ?? "SHA256";
        p.Controls.Add(cmbHash);
        y += 40;

        // Provider — populated from the management server's crypto registry
        p.Controls.Add(new Label { Text = "Cryptographic Provider:", Location = new Point(0, y + 4), AutoSize = true });
        var cmbProvider = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(180, y), Width = 380 };
        foreach (var pr in _providers)
        {
            // The suffix is only a label; the handler below stores the provider's Name, not the
            // displayed text.
            string kind = pr.IsHsm ? "   [HSM]" : (pr.IsKsp ? "   [KSP]" : "");
            cmbProvider.Items.Add(pr.Name + kind);
        }
        // Finds the model's provider by name, ignoring case. If none matches, the first provider
        // is shown, but the change handler is attached afterwards, so that fallback is written to
        // the model only if the user changes the selection.
        var defaultIdx = _providers.FindIndex(p2 => string.Equals(p2.Name, _model.Provider, StringComparison.OrdinalIgnoreCase));
        cmbProvider.SelectedIndex = defaultIdx >= 0 ? defaultIdx : (_providers.Count > 0 ? 0 : -1);
        cmbProvider.SelectedIndexChanged += (_, _) =>
        {
            int idx = cmbProvider.SelectedIndex;
            // The bounds check also covers -1, which is the index when the list is empty.
            if (idx >= 0 && idx < _providers.Count) _model.Provider = _providers[idx].Name;
        };
        p.Controls.Add(cmbProvider);
        y += 32;
        p.Controls.Add(new Label
        {
            Text = "Enumerated from the target management server. HSM-backed providers are listed first.",
            Location = new Point(180, y), Size = new Size(540, 18),
            Font = new Font("Segoe UI", 8F, FontStyle.Italic),
            ForeColor = Color.FromArgb(110, 110, 130),
        });
        y += 28;

        // Private key flags
        var chkExportable = new CheckBox
        {
            Text = "Allow private key export (PFX)", Location = new Point(0, y), AutoSize = true,
            Checked = _model.PrivateKeyExportable,
        };
        chkExportable.CheckedChanged += (_, _) => _model.PrivateKeyExportable = chkExportable.Checked;
        p.Controls.Add(chkExportable);
        y += 26;

        // Private-key archival needs a registered Key Recovery Agent; without one the option is
        // disabled. A failed lookup is treated as "no KRA".
        bool kraPresent = false;
        try { kraPresent = LdapService.HasAnyKra(); }
        catch (Exception ex) { AppLogger.Verbose($"BuildCryptoStep.HasAnyKra failed: {ex.Message}"); }

        // Archival only applies to encryption certificates (EFS or Secure Email EKU).
        var hasEncryptionEku = _model.ExtendedKeyUsageOids.Any(o =>
            string.Equals(o, "1.3.6.1.4.1.311.10.3.4", StringComparison.OrdinalIgnoreCase) ||  // EFS
            string.Equals(o, "1.3.6.1.5.5.7.3.4",      StringComparison.OrdinalIgnoreCase));   // Secure Email

        // Archival is offered only when a KRA exists and the EKU list from step 4 holds EFS or
        // Secure Email. Otherwise the model flag is forced off on each visit, so removing the
        // encryption EKU and coming back here clears archival.
        bool archivalAvailable = kraPresent && hasEncryptionEku;
        if (!archivalAvailable) _model.ArchiveKey = false;

        var chkArchive = new CheckBox
        {
            Text = "Archive the subject's private key on the CA",
            Location = new Point(0, y), AutoSize = true,
            Checked  = _model.ArchiveKey && archivalAvailable,
            Enabled  = archivalAvailable,
        };
        chkArchive.CheckedChanged += (_, _) => _model.ArchiveKey = chkArchive.Checked;
        p.Controls.Add(chkArchive);

        y += 22;
        // Chooses the note in order: missing KRA first, then missing encryption EKU, then the
        // available case.
        var kraNote = !kraPresent ?
            "No Key Recovery Agent is registered in this forest. Archival is unavailable until a KRA certificate is enrolled and published under CN=KRA,CN=Public Key Services. See Assessment → ADDS → KRA." :
            !hasEncryptionEku ?
            "Archival applies to encryption certificates only. Add an EFS or Secure Email (S/MIME) EKU to enable private-key archival." :
            "A Key Recovery Agent is registered and this is an encryption template — archival is available.";
        p.Controls.Add(new Label
        {
            Text = kraNote,
            Location = new Point(20, y), Size = new Size(700, 36),
            Font = new Font("Segoe UI", 8F, FontStyle.Italic),
            ForeColor = archivalAvailable ? Color.FromArgb(60, 100, 60) : Color.FromArgb(160, 60, 20),
        });

        return p;
    }

    // ── Step 5: Validity + renewal ───────────────────────────────────────

    private Panel BuildValidityStep()
    {
        var p = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var y = 0;

        p.Controls.Add(new Label
        {
            Text = "Validity, renewal, approval & signatures", Location = new Point(0, y), AutoSize = true,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
        });
        y += 34;

        // Local factory for the grey notes in the right-hand column at the given y.
        Label Comment(string text, int yy) => new()
        {
            Text = text, Location = new Point(376, yy), Size = new Size(340, 32),
            Font = new Font("Segoe UI", 8F, FontStyle.Italic), ForeColor = Color.FromArgb(110, 110, 130),
        };

        // Rounded to whole days and clamped to the spinner's 1 to 3650 range. A model validity
        // outside that range is shown clamped but stays unchanged in the model until the spinner
        // changes.
        var validityDays = (int)Math.Round(_model.Validity.TotalDays);
        p.Controls.Add(new Label { Text = "Validity (days):", Location = new Point(0, y + 4), AutoSize = true });
        var nudValid = new NumericUpDown
        {
            Minimum = 1, Maximum = 3650,
            Value = Math.Max(1, Math.Min(3650, validityDays)),
            Location = new Point(270, y), Width = 90,
        };
        p.Controls.Add(nudValid);
        p.Controls.Add(Comment("Default 90 days (3 months).", y));
        y += 34;

        // Non-Custom purposes derive renewal from validity and lock the spinner; Custom edits
        // renewal directly.
        var isCustom = _model.Purpose == TemplateModel.TemplatePurpose.Custom;
        p.Controls.Add(new Label { Text = "Renewal window (days):", Location = new Point(0, y + 4), AutoSize = true });
        var nudRenew = new NumericUpDown
        {
            Minimum = 1, Maximum = 365,
            Value = Math.Max(1, Math.Min(365, (int)_model.RenewalPeriod.TotalDays)),
            Location = new Point(270, y), Width = 90, Enabled = isCustom,
        };
        p.Controls.Add(nudRenew);
        p.Controls.Add(Comment(
            isCustom
                ? "Custom purpose — set the renewal window manually."
                : "Auto: 20% of the validity lifetime. Override only available in Custom mode.",
            y));
        y += 34;

        // Writes validity from the spinner, then, for non-Custom purposes, recomputes renewal with
        // ComputeRenewalFor. The model keeps the computed value even outside 1 to 365; only the
        // spinner display is clamped, so a computed 400 days is shown as 365.
        void RecomputeRenewalFromValidity()
        {
            _model.Validity = TimeSpan.FromDays(Math.Max(1, (int)nudValid.Value));
            if (!isCustom)
            {
                _model.RenewalPeriod = TemplateModel.ComputeRenewalFor(_model.Validity);
                var clamped = Math.Max((int)nudRenew.Minimum, Math.Min((int)nudRenew.Maximum,
                              (int)_model.RenewalPeriod.TotalDays));
                // Setting Value raises nudRenew.ValueChanged, but that handler is only attached in
                // Custom mode, where this branch never runs.
                nudRenew.Value = clamped;
            }
        }

        nudValid.ValueChanged += (_, _) => RecomputeRenewalFromValidity();
        if (isCustom)
            nudRenew.ValueChanged += (_, _) => _model.RenewalPeriod = TimeSpan.FromDays((int)nudRenew.Value);

        p.Controls.Add(new Label { Text = "Authorized signatures required:", Location = new Point(0, y + 4), AutoSize = true });
        var nudSignatures = new NumericUpDown
        {
            Minimum = 0, Maximum = 9,
            Value = Math.Max(0, Math.Min(9, _model.AuthorizedSignatureCount)),
            Location = new Point(290, y), Width = 70,
        };
        p.Controls.Add(nudSignatures);
        p.Controls.Add(Comment("Enrollment-agent counter-signatures the CA requires before issuing. 0 = none.", y));
        y += 34;

        var lblApprovers = new Label
        {
            Text = "Enrollment agent approver(s):", Location = new Point(0, y + 4), AutoSize = true,
        };
        var txtApprovers = new TextBox { Location = new Point(110, y), Width = 250, ReadOnly = true };
        var btnApprovers = new Button { Text = "Select…", Location = new Point(376, y - 1), Width = 90, Height = 26 };
        var lblApproversHint = new Label
        {
            Location = new Point(474, y + 4), Size = new Size(242, 32),
            Font = new Font("Segoe UI", 8F, FontStyle.Italic),
            ForeColor = Color.FromArgb(110, 110, 130),
        };
        p.Controls.AddRange(new Control[] { lblApprovers, txtApprovers, btnApprovers, lblApproversHint });

        // Shows the chosen approvers and a count such as "1 of 2 approver(s) selected.". The
        // Select button stays enabled only while fewer approvers than required signatures are
        // chosen.
        void RefreshApprovers()
        {
            txtApprovers.Text = string.Join(", ", _model.EnrollmentAgentApprovers);
            var needed = (int)nudSignatures.Value;
            lblApproversHint.Text = $"{_model.EnrollmentAgentApprovers.Count} of {needed} approver(s) selected.";
            btnApprovers.Enabled = _model.EnrollmentAgentApprovers.Count < needed;
        }

        void UpdateApproversVisibility()
        {
            // With 0 signatures the whole approver row is hidden and the list emptied. Example:
            // with three approvers and the count lowered to 1, RemoveRange(1, 2) keeps only the
            // first.
            var needed = (int)nudSignatures.Value;
            var visible = needed > 0;
            lblApprovers.Visible = txtApprovers.Visible = btnApprovers.Visible = lblApproversHint.Visible = visible;
            // Drop extra approvers when the signature count falls below the selected count.
            if (_model.EnrollmentAgentApprovers.Count > needed)
                _model.EnrollmentAgentApprovers.RemoveRange(needed, _model.EnrollmentAgentApprovers.Count - needed);
            RefreshApprovers();
        }

        btnApprovers.Click += (_, _) =>
        {
            var needed = (int)nudSignatures.Value;
            // Repeats the Enabled rule from RefreshApprovers, so a click never pushes the list
            // past the required count.
            if (_model.EnrollmentAgentApprovers.Count >= needed)
            {
                MessageBox.Show(this, $"You have already selected {needed} approver(s) for {needed} required signature(s).",
                    "Approvers", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using var dlg = new AdPrincipalPickerDialog();
            if (dlg.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.SelectedName)) return;
            // A name already chosen, compared ignoring case, is not added again, and the count
            // stays the same.
            if (!_model.EnrollmentAgentApprovers.Contains(dlg.SelectedName, StringComparer.OrdinalIgnoreCase))
                _model.EnrollmentAgentApprovers.Add(dlg.SelectedName);
            RefreshApprovers();
        };
        // Stores the new count first, then UpdateApproversVisibility trims the approver list to
        // it.
        nudSignatures.ValueChanged += (_, _) =>
        {
            _model.AuthorizedSignatureCount = (int)nudSignatures.Value;
            UpdateApproversVisibility();
        };

        // Runs once on entry to set visibility and trim any approvers beyond the stored signature
        // count.
        UpdateApproversVisibility();

        y += 36;

        y += 8;

        if (isCustom)
        {
            var chkApprove = new CheckBox
            {
                Text = "Require Manager Approval before the CA issues the certificate",
                Location = new Point(0, y), AutoSize = true,
                Checked = _model.ManagerApprovalRequired,
            };
            // Only Custom writes approval here. Other purposes take it from
            // SyncApprovalForSubject.
            chkApprove.CheckedChanged += (_, _) => _model.ManagerApprovalRequired = chkApprove.Checked;
            p.Controls.Add(chkApprove);
            y += 24;
            p.Controls.Add(new Label
            {
                Text = "Recommended for higher-risk uses (code signing, smart card, supplied-in-request server).",
                Location = new Point(20, y), Size = new Size(700, 18),
                Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                ForeColor = Color.FromArgb(110, 110, 130),
            });
        }
        else
        {
            // Shows whatever SyncApprovalForSubject last wrote during the identity step; it cannot
            // be changed here.
            p.Controls.Add(new Label
            {
                Text = $"Manager Approval: {(_model.ManagerApprovalRequired ? "ON" : "off")} (auto — tied to Subject Supplied-in-Request for this purpose).",
                Location = new Point(0, y), Size = new Size(700, 18),
                Font = new Font("Segoe UI", 9F, FontStyle.Italic),
                ForeColor = _model.ManagerApprovalRequired ? Color.FromArgb(160, 60, 20) : Color.FromArgb(60, 100, 60),
            });
        }

        return p;
    }

    // ── Step 6: Business purpose ────────────────────────────────────────

    private Panel BuildBusinessPurposeStep()
    {
        var p = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var y = 0;

        p.Controls.Add(new Label
        {
            Text = "Business purpose & change management", Location = new Point(0, y), AutoSize = true,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
        });
        y += 30;

        p.Controls.Add(new Label
        {
            Text = "Recorded in the template's AD \"description\" attribute and surfaced in Operations → Templates.",
            Location = new Point(0, y), Size = new Size(720, 20),
            Font = new Font("Segoe UI", 9F, FontStyle.Italic),
            ForeColor = Color.FromArgb(80, 90, 110),
        });
        y += 30;

        p.Controls.Add(new Label { Text = "Business purpose:", Location = new Point(0, y), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
        y += 22;

        var txtPurpose = new TextBox
        {
            Location = new Point(0, y), Size = new Size(620, 80), Multiline = true, ScrollBars = ScrollBars.Vertical,
            Text = _model.BusinessPurpose,
        };
        // The trimmed text is stored, so leading or trailing blank lines never reach the model.
        txtPurpose.TextChanged += (_, _) => _model.BusinessPurpose = txtPurpose.Text.Trim();
        p.Controls.Add(txtPurpose);
        y += 92;

        p.Controls.Add(new Label { Text = "Change / ticket #:", Location = new Point(0, y + 4), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
        var txtChange = new TextBox { Location = new Point(140, y), Width = 280, Text = _model.ChangeTicket };
        txtChange.TextChanged += (_, _) => _model.ChangeTicket = txtChange.Text.Trim();
        p.Controls.Add(txtChange);
        y += 38;

        // CP/CPS checkbox — enabled only when the saved survey answers ("cps" or "cp") say a CP/CPS exists.
        bool cpsKnown = false;
        // Any failure loading survey answers counts as no evidence of a CP/CPS.
        try
        {
            var latestSurveys = AppSettings.LoadAllSurveyAnswers();
            // Either answer equal to "Yes", ignoring case, enables the checkbox.
            cpsKnown =
                (latestSurveys.TryGetValue("cps", out var a) && string.Equals(a, "Yes", StringComparison.OrdinalIgnoreCase))
                || (latestSurveys.TryGetValue("cp", out var b) && string.Equals(b, "Yes", StringComparison.OrdinalIgnoreCase));
        }
        catch { cpsKnown = false; }

        // Sets CpsStatus to "na" when no CP/CPS is known. When one is known but the stored value
        // is neither "yes" nor "no" (for example "na" from an earlier visit), it becomes "no".
        if (!cpsKnown)
            _model.CpsStatus = "na";
        else if (_model.CpsStatus != "yes" && _model.CpsStatus != "no")
            _model.CpsStatus = "no";

        var chkCps = new CheckBox
        {
            Text = "CP / CPS was updated to cover this template",
            Location = new Point(0, y), AutoSize = true,
            Enabled = cpsKnown,
            Checked = cpsKnown && _model.CpsStatus == "yes",
        };
        chkCps.CheckedChanged += (_, _) =>
        {
            // A disabled box never overwrites the "na" set above.
            if (chkCps.Enabled) _model.CpsStatus = chkCps.Checked ? "yes" : "no";
        };
        p.Controls.Add(chkCps);
        y += 24;

        p.Controls.Add(new Label
        {
            Text = cpsKnown
                ? "Tick once the Certificate Policy / Practice Statement has been updated for this addition."
                : "Greyed out — the latest assessment survey gives no evidence a CP/CPS exists, so this is recorded as N/A. Answer the CP & CPS survey questions (Operational Readiness Survey) to enable it.",
            Location = new Point(20, y), Size = new Size(620, 36),
            Font = new Font("Segoe UI", 8F, FontStyle.Italic),
            ForeColor = Color.FromArgb(110, 110, 130),
        });

        // Next needs both text boxes non-blank after trimming and, when a CP/CPS is known, the box
        // ticked. Example: purpose filled but ticket blank keeps Next off.
        void UpdateNextEnabled()
        {
            bool filled = txtPurpose.Text.Trim().Length > 0 && txtChange.Text.Trim().Length > 0;
            bool cpsOk  = !cpsKnown || chkCps.Checked;
            _btnNext.Enabled = filled && cpsOk;
        }
        txtPurpose.TextChanged += (_, _) => UpdateNextEnabled();
        txtChange .TextChanged += (_, _) => UpdateNextEnabled();
        chkCps    .CheckedChanged += (_, _) => UpdateNextEnabled();
        UpdateNextEnabled();
        return p;
    }

    // ── Edit mode helpers ───────────────────────────────────────────────

    /// Populate _model from an existing template so Edit opens pre-filled with current values.
    /// Leaves Purpose = Custom so the admin sees every control — any parameter they don't need
    /// to change they just leave alone when Create/Update runs.
    private void ApplyExistingToModel(CertificateTemplate t)
    {
        // Custom also means later steps treat approval and renewal as set by hand instead of
        // re-deriving them.
        _model.Purpose       = TemplateModel.TemplatePurpose.Custom;
        _model.Name          = t.ShortName ?? "";
        _model.DisplayName   = t.DisplayName ?? "";
        // CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT decides between supplied-in-request and build-from-AD,
        // and each SAN flag maps to one SAN checkbox.
        _model.Subject       = (t.CertificateNameFlags & CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT) != 0
                                    ? TemplateModel.SubjectSource.SuppliedInRequest
                                    : TemplateModel.SubjectSource.BuildFromAd;
        _model.SanIncludeUpn   = (t.CertificateNameFlags & CT_FLAG_SUBJECT_ALT_REQUIRE_UPN) != 0;
        _model.SanIncludeDns   = (t.CertificateNameFlags & CT_FLAG_SUBJECT_ALT_REQUIRE_DNS) != 0;
        _model.SanIncludeEmail = (t.CertificateNameFlags & CT_FLAG_SUBJECT_ALT_REQUIRE_EMAIL) != 0;
        _model.ManagerApprovalRequired = (t.EnrollmentFlags & CT_FLAG_PEND_ALL_REQUESTS) != 0;
        // A negative signature count becomes 0.
        _model.AuthorizedSignatureCount = Math.Max(0, t.RASignatureCount);
        _model.PrivateKeyExportable = (t.PrivateKeyFlags & CT_FLAG_EXPORTABLE_KEY) != 0;
        _model.ArchiveKey           = (t.PrivateKeyFlags & CT_FLAG_REQUIRE_PRIVATE_KEY_ARCHIVAL) != 0;
        // Key size, hash and provider replace the model's defaults only when the template has a
        // value, and only the first default CSP is kept.
        if (t.MinimumKeySize > 0)        _model.KeySize = t.MinimumKeySize;
        if (!string.IsNullOrWhiteSpace(t.HashAlgorithm))    _model.HashAlgorithm = t.HashAlgorithm;
        if (t.DefaultCSPs.Count > 0)     _model.Provider = t.DefaultCSPs[0];
        // EKUs are replaced, not merged, so the edit starts from exactly the template's list.
        _model.ExtendedKeyUsageOids.Clear();
        _model.ExtendedKeyUsageOids.AddRange(t.ExtendedKeyUsages);

        // Recover the Business Purpose / Change-Ticket / CP-CPS values from the template's
        // description text.
        var (purpose, changeRef, cps) = TemplateModel.ParseDescription(t.Description);
        _model.BusinessPurpose = purpose;
        _model.ChangeTicket    = changeRef;
        // A blank CP/CPS part becomes "na".
        _model.CpsStatus       = string.IsNullOrWhiteSpace(cps) ? "na" : cps;

        // Validity and renewal periods — parse back the "<N> <unit>" strings. Parse failures
        // keep the model's defaults.
        var parsedValidity = ParseFriendlyPeriod(t.ValidityPeriod);
        // Periods under one day, such as "12 Hours", are ignored, and the model's default stays.
        if (parsedValidity is { } validity && validity.TotalDays >= 1)
            _model.Validity = validity;
        var parsedRenew = ParseFriendlyPeriod(t.RenewalOverlap);
        if (parsedRenew is { } renew && renew.TotalDays >= 1)
            _model.RenewalPeriod = renew;
    }

    /// Parse a certutil day/month/year string back to a TimeSpan.
    /// Examples: "8 Weeks" → 56 days, "1 Years" → 365 days, "45 Days" → 45 days, "None" → null.
    private static TimeSpan? ParseFriendlyPeriod(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        if (s.Equals("None", StringComparison.OrdinalIgnoreCase)) return null;

        // Splits once at the first space into count and unit text, so "45 Days" gives
        // ["45","Days"]. A single word, or a count that is not positive, yields null.
        var parts = s.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return null;
        if (!int.TryParse(parts[0], out var n) || n <= 0) return null;

        // Strips trailing "s" and parentheses. "8 Weeks" becomes "Week", then "week", giving 56
        // days; "1 Years" becomes "year", giving 365 days.
        var unit = parts[1].TrimEnd('s').Trim().TrimEnd('(').TrimEnd(')');
        if (unit.EndsWith("(")) unit = unit[..^1];
        unit = unit.Trim();

        // Months count as 30 days and years as 365, so "6 Months" gives 180 days. Unknown units
        // return null.
        return unit.ToLowerInvariant() switch
        {
            "year" or "year("  => TimeSpan.FromDays(n * 365),
            "month" or "month(" => TimeSpan.FromDays(n * 30),
            "week" or "week("   => TimeSpan.FromDays(n * 7),
            "day"  or "day("    => TimeSpan.FromDays(n),
            "hour" or "hour("   => TimeSpan.FromHours(n),
            _ => null,
        };
    }

    // ── Step 7: Review ───────────────────────────────────────────────────

    private sealed record RiskAcceptance(string Code, string Justification, string Approver, string OtpApprover);

    /// <summary>
    /// Latest validation result, kept in a field so UpdateCreateButtonEnabled can read it after the
    /// review step is built.
    /// </summary>
    private          List<TemplateModel.Finding> _findings = new();

    private Panel BuildReviewStep()
    {
        var p = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var y = 0;

        p.Controls.Add(new Label
        {
            Text = "Review", Location = new Point(0, y), AutoSize = true,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
        });
        y += 32;

        // Read-only snapshot of the model when the step was built. It refreshes only when GoStep
        // rebuilds the step.
        var summary = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = Color.FromArgb(248, 250, 252),
            BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(0, y), Size = new Size(740, 200),
            Font = new Font("Consolas", 9F),
            Text = BuildSummaryText(),
        };
        p.Controls.Add(summary);
        y += 212;

        // Highlight existing templates that match this one in every compared setting — the usual
        // fix is to change that template's ACL rather than create a near-duplicate.
        try
        {
            // A template counts as a duplicate when its short name differs from the model's, its
            // EKU set matches ignoring order and case, and key size, signature count, subject
            // source, each SAN flag, approval, export and archival all match.
            var mEku   = new HashSet<string>(_model.ExtendedKeyUsageOids, StringComparer.OrdinalIgnoreCase);
            // The literal masks 0x1 and 0x2 equal CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT and
            // CT_FLAG_PEND_ALL_REQUESTS. Excluding the model's own short name keeps a template
            // with that name from being reported.
            var dupes  = LdapService.GetTemplateList()
                .Where(t =>
                    !string.Equals(t.ShortName, _model.Name, StringComparison.OrdinalIgnoreCase) &&
                    new HashSet<string>(t.ExtendedKeyUsages, StringComparer.OrdinalIgnoreCase).SetEquals(mEku) &&
                    t.MinimumKeySize == _model.KeySize &&
                    t.RASignatureCount == _model.AuthorizedSignatureCount &&
                    (_model.Subject == TemplateModel.SubjectSource.SuppliedInRequest) ==
                        ((t.CertificateNameFlags & 0x00000001) != 0) &&
                    _model.SanIncludeUpn   == ((t.CertificateNameFlags & CT_FLAG_SUBJECT_ALT_REQUIRE_UPN) != 0) &&
                    _model.SanIncludeDns   == ((t.CertificateNameFlags & CT_FLAG_SUBJECT_ALT_REQUIRE_DNS) != 0) &&
                    _model.SanIncludeEmail == ((t.CertificateNameFlags & CT_FLAG_SUBJECT_ALT_REQUIRE_EMAIL) != 0) &&
                    _model.ManagerApprovalRequired == ((t.EnrollmentFlags & 0x00000002) != 0) &&
                    _model.PrivateKeyExportable    == ((t.PrivateKeyFlags & CT_FLAG_EXPORTABLE_KEY) != 0) &&
                    _model.ArchiveKey              == ((t.PrivateKeyFlags & CT_FLAG_REQUIRE_PRIVATE_KEY_ARCHIVAL) != 0))
                .Select(t => $"{t.DisplayName} [{t.ShortName}]")
                .ToList();

            // With no duplicates nothing is added. If the lookup throws, the catch below only
            // logs, and the review renders without this warning.
            if (dupes.Count > 0)
            {
                p.Controls.Add(new Label
                {
                    Text = "⚠ A template identical in every setting except security (ACL), compatibility, and validity already exists:\n    " + string.Join("\n    ", dupes) +
                           "\nConsider modifying that template's Security (ACLs) to grant the required enrollment instead of creating a near-duplicate — Operations → Templates → Open → Security.",
                    Location = new Point(0, y), Size = new Size(740, 80),
                    Font = new Font("Segoe UI", 8.75F, FontStyle.Bold),
                    ForeColor = Color.FromArgb(160, 90, 20),
                });
                y += 88;
            }
        }
        catch (Exception ex) { AppLogger.Verbose($"Review duplicate-template check failed: {ex.Message}"); }

        // Validation runs on every render of this step, so the findings reflect the model as it is
        // now.
        _findings = _model.Validate();
        var findingsLabel = new Label
        {
            Text = _findings.Count == 0
                ? "✔ Pre-flight: no issues."
                : $"⚠ Pre-flight: {_findings.Count} issue(s)",
            Location = new Point(0, y), AutoSize = true,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            ForeColor = _findings.Count == 0 ? Color.FromArgb(20, 110, 50) : Color.FromArgb(160, 60, 20),
        };
        p.Controls.Add(findingsLabel);
        y += 28;

        foreach (var f in _findings)
        {
            // Critical is red, High orange, and any other severity dark yellow.
            var color = f.Severity == "Critical" ? Color.FromArgb(160, 30, 30)
                      : f.Severity == "High"     ? Color.FromArgb(180, 90, 20)
                      : Color.FromArgb(120, 110, 30);
            var lbl = new Label
            {
                Text = $"[{f.Severity}] {f.Code} — {f.Message}",
                Location = new Point(0, y), Size = new Size(740, 32),
                ForeColor = color, Font = new Font("Segoe UI", 8.5F),
            };
            p.Controls.Add(lbl);
            y += 36;

            // Critical findings: inline risk-acceptance panel with reason + OTP.
            if (f.Severity == "Critical")
            {
                // For a code that is already accepted, shows who accepted it, skips the input
                // controls and moves on to the next finding.
                if (_acceptedFindings.TryGetValue(f.Code, out var acc))
                {
                    var ack = new Label
                    {
                        Text      = $"✔ Risk accepted by {acc.Approver}" + (string.IsNullOrEmpty(acc.OtpApprover) ? "" : $" (OTP: {acc.OtpApprover})") + $" — \"{acc.Justification}\"",
                        Location  = new Point(20, y),
                        Size      = new Size(720, 36),
                        Font      = new Font("Segoe UI", 8.5F, FontStyle.Italic),
                        ForeColor = Color.FromArgb(20, 110, 60),
                    };
                    p.Controls.Add(ack);
                    y += 40;
                    continue;
                }

                var jlbl = new Label
                {
                    Text = "Justification (required to accept this risk):",
                    Location = new Point(20, y), AutoSize = true,
                    Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                    ForeColor = Color.FromArgb(60, 60, 80),
                };
                p.Controls.Add(jlbl);
                y += 20;

                var txtJust = new TextBox
                {
                    Location = new Point(20, y), Size = new Size(580, 50),
                    Multiline = true, ScrollBars = ScrollBars.Vertical,
                };
                var btn = new Button
                {
                    Text = "🛡 Accept Risk (PIN)", Location = new Point(610, y),
                    Size = new Size(130, 30),
                    FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(180, 90, 20),
                    ForeColor = Color.White, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                };
                btn.FlatAppearance.BorderSize = 0;
                // Copied out of the loop variable so the click handler keeps this finding's code.
                var capturedCode = f.Code;
                btn.Click += (_, _) =>
                {
                    var just = txtJust.Text.Trim();
                    // The justification must be at least 8 characters after trimming, so "ok" is
                    // refused and focus returns to the box.
                    if (just.Length < 8)
                    {
                        MessageBox.Show(this, "Justification is required (at least 8 characters) — explain why this risk is acceptable here.",
                            "Justification required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        txtJust.Focus(); return;
                    }
                    using var pd = new PinDialog(PinDialogMode.TotpOnly);   // always OTP for this
                    // Cancel or an invalid OTP records a failed audit entry and leaves the finding
                    // unaccepted.
                    if (pd.ShowDialog(this) != DialogResult.OK || !pd.OtpValid)
                    {
                        AuditService.Log("AcceptTemplateRisk", _model.Name, $"Code={capturedCode}; OTP cancelled or invalid", false);
                        return;
                    }
                    // The approver is the Windows user running the app. The OTP username is
                    // recorded separately and may be empty.
                    var approver = Environment.UserName;
                    var otpUser  = pd.OtpUsername ?? "";
                    // Indexer assignment replaces any earlier acceptance for the same code.
                    _acceptedFindings[capturedCode] = new RiskAcceptance(capturedCode, just, approver, otpUser);
                    AuditService.Log("AcceptTemplateRisk", _model.Name,
                        $"Code={capturedCode}; Approver={approver}; Otp={otpUser}; Justification={just}", true);
                    GoStep(7);   // re-render review step so the "Risk accepted" label appears
                };
                p.Controls.Add(txtJust); p.Controls.Add(btn);
                y += 58;
            }
        }

        // Must run after _findings is assigned, because it reads that field.
        UpdateCreateButtonEnabled();
        return p;
    }

    private void UpdateCreateButtonEnabled()
    {
        // Create is allowed when every Critical finding has an entry in _acceptedFindings;
        // non-Critical findings never block. With no findings at all it is enabled.
        var canCreate = !_findings.Any(f => f.Severity == "Critical" && !_acceptedFindings.ContainsKey(f.Code));
        _btnCreate.Enabled   = canCreate;
        _btnCreate.BackColor = canCreate ? Color.FromArgb(20, 110, 60) : Color.FromArgb(180, 180, 180);
        _btnCreate.Cursor    = canCreate ? Cursors.Default : Cursors.No;
    }

    /// <summary>
    /// Fixed-width rows for the monospaced summary box. Empty group and EKU lists show "(none)",
    /// and periods print as whole days.
    /// </summary>
    private string BuildSummaryText()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Purpose             : {_model.Purpose}");
        sb.AppendLine($"Name (CN)           : {_model.Name}");
        sb.AppendLine($"Display Name        : {_model.DisplayName}");
        sb.AppendLine($"Subject             : {_model.Subject}");
        sb.AppendLine($"SAN                 : UPN={_model.SanIncludeUpn}, DNS={_model.SanIncludeDns}, Email={_model.SanIncludeEmail}");
        sb.AppendLine($"Enroll              : {(_model.EnrollGroups.Count == 0 ? "(none)" : string.Join("; ", _model.EnrollGroups))}");
        sb.AppendLine($"Autoenroll          : {(_model.AutoenrollGroups.Count == 0 ? "(none)" : string.Join("; ", _model.AutoenrollGroups))}");
        sb.AppendLine($"Algorithm / Size    : {_model.Algorithm} {_model.KeySize}");
        sb.AppendLine($"Hash                : {_model.HashAlgorithm}");
        sb.AppendLine($"Provider            : {_model.Provider}");
        sb.AppendLine($"Exportable / Archive: {_model.PrivateKeyExportable} / {_model.ArchiveKey}");
        sb.AppendLine($"Validity / Renewal  : {_model.Validity.TotalDays:F0}d / {_model.RenewalPeriod.TotalDays:F0}d");
        sb.AppendLine($"Manager Approval    : {_model.ManagerApprovalRequired}");
        sb.AppendLine($"EKUs                : {(_model.ExtendedKeyUsageOids.Count == 0 ? "(none)" : string.Join(", ", _model.ExtendedKeyUsageOids))}");
        return sb.ToString();
    }

    /// <summary>
    /// Writes the template only after three gates: no unaccepted Critical finding, a valid OTP,
    /// then the directory call. Validation runs again here instead of reusing _findings, so the
    /// check uses the model's current state.
    /// </summary>
    private void OnCreate()
    {
        // Block on any unaccepted Critical finding.
        var unresolved = _model.Validate()
            .Where(f => f.Severity == "Critical" && !_acceptedFindings.ContainsKey(f.Code))
            .ToList();
        if (unresolved.Count > 0)
        {
            MessageBox.Show(this,
                "Cannot create — Critical findings remain unaccepted:\n\n" +
                string.Join("\n", unresolved.Select(f => "  • " + f.Code + ": " + f.Message)),
                "Pre-flight blocked", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Mandatory OTP for template create/update.
        string otpUsedToCreate;
        // The using block disposes the dialog on every path. Cancel or an invalid OTP logs a
        // failed audit and aborts before anything is saved.
        using (var pd = new PinDialog(PinDialogMode.TotpOnly))
        {
            if (pd.ShowDialog(this) != DialogResult.OK || !pd.OtpValid)
            {
                AuditService.Log(_editMode ? "UpdateCertificateTemplate" : "CreateCertificateTemplate",
                    _editMode ? _originalCn : _model.Name,
                    "OTP cancelled or invalid — write aborted.", false);
                return;
            }
            otpUsedToCreate = pd.OtpUsername ?? "";
        }

        try
        {
            // Persist any accepted risks before the write.
            foreach (var (code, acc) in _acceptedFindings)
            {
                // Risk records are keyed "TPL:" + name + ":" + code, so name "WebSrv" and code
                // "CODE" give "TPL:WebSrv:CODE". A failed save is only logged and does not stop
                // the write.
                var targetId = "TPL:" + _model.Name + ":" + code;
                try { AuditService.SaveAcceptedRisk(targetId, acc.Approver, acc.OtpApprover, acc.Justification); }
                catch (Exception ex) { AppLogger.Verbose($"SaveAcceptedRisk({targetId}) failed: {ex.Message}"); }
            }

            var action = _editMode ? "UpdateCertificateTemplate" : "CreateCertificateTemplate";
            var target = _editMode ? _originalCn : _model.Name;
            // In edit mode, the model passed to UpdateCertificateTemplate carries the original
            // short name, whatever the identity step derived from the display name.
            if (_editMode) { _model.Name = _originalCn; LdapService.UpdateCertificateTemplate(_model); }
            else           LdapService.CreateCertificateTemplate(_model);

            AuditService.Log(action, target,
                $"Purpose={_model.Purpose}; Algo={_model.Algorithm} {_model.KeySize}; Hash={_model.HashAlgorithm}; " +
                $"Provider={_model.Provider}; Enroll={string.Join(';', _model.EnrollGroups)}; ManagerApproval={_model.ManagerApprovalRequired}; " +
                $"AuthorizedSignatures={_model.AuthorizedSignatureCount}; Approvers={string.Join(';', _model.EnrollmentAgentApprovers)}; " +
                $"CreateOtp={otpUsedToCreate}",
                true);
            // Set before the message box and Close, so the host sees success once the dialog
            // returns.
            TemplateCreated = true;
            MessageBox.Show(this,
                _editMode ? "Template updated." : "Template created.",
                _editMode ? "Edit Template" : "Create Template",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Setting DialogResult and closing ends the modal loop with OK.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // Failures are audited and shown, but the dialog stays open with all answers intact,
            // and TemplateCreated stays false so the host does not reload.
            var action = _editMode ? "UpdateCertificateTemplate" : "CreateCertificateTemplate";
            var target = _editMode ? _originalCn : _model.Name;
            AuditService.Log(action, target, $"Failed: {ex.GetType().Name}: {ex.Message}", false);
            MessageBox.Show(this, (_editMode ? "Template update failed:\n\n" : "Template creation failed:\n\n") + ex.Message,
                _editMode ? "Edit Template — Error" : "Create Template — Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Extract the OID from an "Name (OID)" combo-list item. Falls back to the raw input
    /// (so typed dotted OIDs are accepted directly).
    /// </summary>
    private static string ExtractOid(string text)
    {
        // Finds the first run of digits joined by at least one dot, treating null as empty. "Code
        // Signing  (1.3.6.1.5.5.7.3.3)" gives "1.3.6.1.5.5.7.3.3"; "  xyz " has no such run and
        // gives "xyz".
        var m = System.Text.RegularExpressions.Regex.Match(text ?? "", @"\d+(?:\.\d+)+");
        return m.Success ? m.Value : (text ?? "").Trim();
    }
}
