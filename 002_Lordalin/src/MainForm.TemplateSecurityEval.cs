/*
 * Grades a certificate template's risk, renders its details, and builds issue and decline notices
 * for pending requests, all as members of the main form. EvaluateTemplateSecurity reads the
 * template's flags and a list of ACE tuples and writes SecurityIssues and SecurityStatus back onto
 * the template. PopulateTemplateDetail later reads those issues and the accepted-risk lookup to
 * head the detail pane, then appends formatted sections, drawing each permission row through
 * AppendAclRow. For a pending request, ShowPendingIssue and ShowPendingDecline find a recipient
 * email, wire text-change handlers and show their panel, and the Update*Body methods rebuild the
 * notice whenever the email, reason checkboxes or custom reason change.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    // ══════════════════════════════════════════════════════════════════════
    //  SECURITY EVALUATION
    // ══════════════════════════════════════════════════════════════════════
    #region Security
    private static void EvaluateTemplateSecurity(
        CertificateTemplate t,
        List<(string Identity, bool FullControl, bool Read, bool Write, bool Enroll, bool AutoEnroll)> acl)
    {
        // Issues are cleared first so that evaluating the same template again replaces its
        // findings instead of adding to them.
        t.SecurityIssues.Clear();

        // Only evaluate published/custom templates — ignore unpublished Microsoft defaults
        if (!t.IsCustomTemplate && string.IsNullOrWhiteSpace(t.PublishedOn))
        {
            // Built-in templates that no CA publishes leave here with an empty issue list and
            // status OK, whatever their ACL says.
            t.SecurityStatus = SecurityLevel.OK;
            return;
        }

        // The level starts at OK and is only raised: critical findings set it outright, and
        // warnings apply only while it is still below Warning, so a warning never overwrites a
        // level already above it.
        SecurityLevel level = SecurityLevel.OK;

        // ── Subject Name Specification ────────────────────────────────────
        bool supplyInRequest = (t.CertificateNameFlags & 0x00000001) != 0;
        bool managerApprove  = (t.EnrollmentFlags      & 0x00000002) != 0;
        // Bit 0x1 of CertificateNameFlags (supplyInRequest) without bit 0x2 of EnrollmentFlags
        // (managerApprove) is critical. Example: name flags 0x1 with enrollment flags 0x0 add the
        // red finding, while enrollment flags 0x2 suppress it.
        if (supplyInRequest && !managerApprove)
        {
            t.SecurityIssues.Add("🔴 Subject is supplied by the requester with no CA Manager Approval — an attacker with Enroll rights can request a cert for any identity.");
            level = SecurityLevel.Critical;
        }

        // ── ACL checks ────────────────────────────────────────────────────
        foreach (var ace in acl)
        {
            // EndsWith lets a domain-qualified name such as "NT AUTHORITY\Authenticated Users"
            // match, while Everyone is matched only as the bare name or with the NT AUTHORITY
            // prefix.
            bool isAuthUsers = ace.Identity.EndsWith("Authenticated Users", StringComparison.OrdinalIgnoreCase)
                            || ace.Identity.Equals("Everyone", StringComparison.OrdinalIgnoreCase)
                            || ace.Identity.Equals("NT AUTHORITY\\Everyone", StringComparison.OrdinalIgnoreCase);
            // The admin groups are matched by suffix, so any domain prefix before "Domain Admins"
            // or "Enterprise Admins" still counts.
            bool isAdmins    = ace.Identity.EndsWith("Domain Admins", StringComparison.OrdinalIgnoreCase)
                            || ace.Identity.EndsWith("Enterprise Admins", StringComparison.OrdinalIgnoreCase);
            bool isCreatorOwner = ace.Identity.Equals("CREATOR OWNER", StringComparison.OrdinalIgnoreCase)
                               || ace.Identity.EndsWith("\\CREATOR OWNER", StringComparison.OrdinalIgnoreCase);

            // Any right above Read for the broad groups is critical, and Write counts here as
            // well. Each matching ACE adds its own copy of the message.
            if (isAuthUsers && (ace.FullControl || ace.Enroll || ace.AutoEnroll || ace.Write))
            {
                t.SecurityIssues.Add("🔴 Authenticated Users should never be granted more than Read permissions.");
                level = SecurityLevel.Critical;
            }
            // Write alone is not flagged for the admin groups; only Full Control, Enroll or
            // AutoEnroll raise a warning.
            if (isAdmins && (ace.FullControl || ace.Enroll || ace.AutoEnroll))
            {
                var perms = new List<string>();
                if (ace.FullControl) perms.Add("Full Control");
                if (ace.Enroll)      perms.Add("Enroll");
                if (ace.AutoEnroll)  perms.Add("AutoEnroll");
                // The granted rights are joined in a fixed order, for example "DOM\Domain Admins
                // has Full Control + Enroll — ...".
                t.SecurityIssues.Add($"⚠ {ace.Identity} has {string.Join(" + ", perms)} — Domain/Enterprise Admins should only need Read/Write on templates.");
                if (level < SecurityLevel.Warning) level = SecurityLevel.Warning;
            }
            // CREATOR OWNER is flagged whenever it appears in the list, even if every right in its
            // tuple is false.
            if (isCreatorOwner)
            {
                t.SecurityIssues.Add("⚠ CREATOR OWNER has permissions — the template creator may retain elevated access.");
                if (level < SecurityLevel.Warning) level = SecurityLevel.Warning;
            }
        }

        // The status is written once, after all checks, so it reflects the highest level reached
        // across the flags and every ACE.
        t.SecurityStatus = level;
    }
    #endregion

    // ══════════════════════════════════════════════════════════════════════
    //  TEMPLATE DETAIL POPULATION
    // ══════════════════════════════════════════════════════════════════════
    #region Template Detail
    /// <summary>One permissions row of the template detail: the principal, then each right as
    /// ✔ (granted) or ✘ (not granted), closed by a thin rule.</summary>
    private static void AppendAclRow(string identity, bool fullControl, bool read, bool write, bool enroll, bool autoEnroll,
        RichTextBox rtf, Font boldFont, Font bodyFont, Font monoFont, Color trueColor, Color falseColor, Color lineColor)
    {
        // Selection font and color apply to the text appended after them, so each style is set
        // just before its text.
        rtf.SelectionFont  = boldFont;
        rtf.SelectionColor = Color.FromArgb(30, 50, 90);
        rtf.AppendText($"        {identity}\n          ");
        rtf.SelectionFont  = monoFont;
        // The five rights are always printed in this fixed order, each marked ✔ in trueColor or ✘
        // in falseColor, so columns line up across rows in the monospaced font.
        foreach (var (name, on) in new[] { ("Full Control", fullControl), ("Read", read), ("Write", write), ("Enroll", enroll), ("AutoEnroll", autoEnroll) })
        {
            rtf.SelectionColor = on ? trueColor : falseColor;
            rtf.AppendText((on ? "✔ " : "✘ ") + name + "   ");
        }
        rtf.SelectionColor = lineColor;
        rtf.AppendText("\n        " + new string('─', 48) + "\n");
        // Restoring the body font at the end keeps text appended after the row from staying in the
        // monospaced font.
        rtf.SelectionFont  = bodyFont;
    }

    private void PopulateTemplateDetail(
        CertificateTemplate t,
        List<(string Identity, bool FullControl, bool Read, bool Write, bool Enroll, bool AutoEnroll)> acl)
    {
        var rtf = _rtfTemplateDetail;
        // The pane is rebuilt from scratch on every call; nothing from an earlier template
        // remains.
        rtf.Clear();

        var headerFont  = new Font("Segoe UI", 10f,  FontStyle.Bold);
        var bodyFont    = new Font("Segoe UI", 9.5f);
        var boldFont    = new Font("Segoe UI", 9.5f,  FontStyle.Bold);
        var monoFont    = new Font("Consolas",  9f);
        var lineFont    = new Font("Segoe UI",  7f);

        var hdrColor    = Color.FromArgb(30, 80, 140);
        var bodyColor   = Color.FromArgb(30, 30, 30);
        var trueColor   = Color.FromArgb(20, 110, 20);
        var falseColor  = Color.FromArgb(140, 140, 140);
        var lineColor   = Color.FromArgb(150, 170, 210);
        var mutedColor  = Color.FromArgb(110, 110, 130);

        // ── Security issues at the top ────────────────────────────────────
        if (t.SecurityIssues.Count > 0)
        {
            rtf.AppendText("\n");
            // A template whose short name has an accepted-risk entry shows only the acceptance
            // banner and reason, and its individual issues are not listed.
            if (_acceptedRisks.TryGetValue(t.ShortName, out var accepted))
            {
                var acceptedFont  = new Font("Segoe UI", 9.5f, FontStyle.Bold);
                var acceptedColor = Color.FromArgb(0, 110, 60);
                rtf.SelectionFont  = acceptedFont;
                rtf.SelectionColor = acceptedColor;
                rtf.AppendText($"  ✔ Risk Accepted by {accepted.AcceptedBy}  [{accepted.AcceptedAt}]\n");
                rtf.SelectionFont  = bodyFont;
                rtf.SelectionColor = Color.FromArgb(60, 100, 60);
                rtf.AppendText($"     Reason: {accepted.Reason}\n");
            }
            else
            {
                var critColor = Color.FromArgb(180, 0, 0);
                var warnColor = Color.FromArgb(160, 90, 0);
                var issueFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);
                foreach (var issue in t.SecurityIssues)
                {
                    // The color comes from the message text alone: messages beginning with the red
                    // circle, as EvaluateTemplateSecurity writes for critical findings, are shown
                    // in red, and all others in amber.
                    bool isCritical    = issue.StartsWith("🔴");
                    rtf.SelectionFont  = issueFont;
                    rtf.SelectionColor = isCritical ? critColor : warnColor;
                    rtf.AppendText($"  {issue}\n");
                }
            }
        }

        // ── Helper closures ───────────────────────────────────────────────
        void Section(string title)
        {
            // Each section title sits between two 75-character rules drawn in the small line font.
            rtf.SelectionFont  = lineFont;
            rtf.SelectionColor = lineColor;
            rtf.AppendText(new string('─', 75) + "\n");
            rtf.SelectionFont  = headerFont;
            rtf.SelectionColor = hdrColor;
            rtf.AppendText($"  {title}\n");
            rtf.SelectionFont  = lineFont;
            rtf.SelectionColor = lineColor;
            rtf.AppendText(new string('─', 75) + "\n");
        }

        void Field(string label, string value, Color? valueColor = null)
        {
            // Empty values are skipped entirely, label included, so callers pass "" to hide a
            // field. Numeric fields below use this, for example a schema version of 0 becomes ""
            // and its row disappears.
            if (string.IsNullOrEmpty(value)) return;
            rtf.SelectionFont  = boldFont;
            rtf.SelectionColor = Color.FromArgb(100, 100, 130);
            // The label is left-aligned and padded to 22 characters so values start in one column;
            // "OID:" gets 18 trailing spaces.
            rtf.AppendText($"    {label,-22}");
            rtf.SelectionFont  = bodyFont;
            rtf.SelectionColor = valueColor ?? bodyColor;
            rtf.AppendText($"{value}\n");
        }

        void ListField(string label, IEnumerable<string> items)
        {
            // The items are materialized once so the emptiness check and the loop read the same
            // sequence; an empty list prints nothing, not even the label.
            var list = items.ToList();
            if (list.Count == 0) return;
            rtf.SelectionFont  = boldFont;
            rtf.SelectionColor = Color.FromArgb(100, 100, 130);
            rtf.AppendText($"    {label}\n");
            rtf.SelectionFont  = bodyFont;
            rtf.SelectionColor = bodyColor;
            foreach (var item in list)
                rtf.AppendText($"        • {item}\n");
        }

        // ── IDENTITY ──────────────────────────────────────────────────────
        Section("Identity");
        Field("Display Name:",    t.DisplayName);
        Field("Short Name:",      t.ShortName);
        Field("Type:",            t.IsCustomTemplate ? "Custom" : "Default (built-in Microsoft template)");
        Field("OID:",             t.OID);
        // A schema version of 2 is shown as "V2".
        Field("Schema Version:",  t.SchemaVersion > 0 ? $"V{t.SchemaVersion}" : "");
        Field("Revision:",        t.Revision > 0 ? $"{t.Revision}" : "");
        Field("Created:",         t.WhenCreated);
        Field("Modified:",        t.WhenChanged);

        // ── PUBLICATION ───────────────────────────────────────────────────
        Section("Publication");
        if (!string.IsNullOrEmpty(t.PublishedOn))
        {
            // PublishedOn is a comma-separated list of CA names; "CA1, CA2," yields two trimmed
            // entries, each printed with a check mark.
            foreach (var ca in t.PublishedOn.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray())
            {
                rtf.SelectionFont  = bodyFont;
                rtf.SelectionColor = trueColor;
                rtf.AppendText($"        ✓ {ca}\n");
            }
        }
        else
        {
            rtf.SelectionFont  = bodyFont;
            rtf.SelectionColor = falseColor;
            rtf.AppendText("        (Not published on any CA)\n");
        }

        // ── VALIDITY & RENEWAL ────────────────────────────────────────────
        Section("Validity & Renewal");
        Field("Validity Period:",   t.ValidityPeriod);
        Field("Renewal Overlap:",   t.RenewalOverlap);

        // ── CRYPTOGRAPHY ──────────────────────────────────────────────────
        Section("Cryptography");
        Field("Minimum Key Size:",  t.MinimumKeySize > 0 ? $"{t.MinimumKeySize} bits" : "");
        Field("Key Usage:",         t.KeyUsage);

        if (t.ExtendedKeyUsages.Count > 0)
        {
            rtf.SelectionFont  = boldFont;
            rtf.SelectionColor = Color.FromArgb(80, 80, 110);
            rtf.AppendText("    Extended Key Usages:\n");

            foreach (var oid in t.ExtendedKeyUsages)
            {
                // Map well-known OIDs to friendly names
                string friendly = LdapService.EkuOidName(oid);
                // The friendly name comes from LdapService.EkuOidName; when it differs from the
                // OID by ordinal comparison, the raw OID follows in muted monospaced text,
                // otherwise the OID is printed once.
                rtf.SelectionFont  = bodyFont;
                rtf.SelectionColor = bodyColor;
                rtf.AppendText($"        • {friendly}");
                if (!friendly.Equals(oid, StringComparison.Ordinal))
                {
                    rtf.AppendText("  ");
                    rtf.SelectionFont  = monoFont;
                    rtf.SelectionColor = mutedColor;
                    rtf.AppendText($"({oid})");
                    rtf.SelectionFont  = bodyFont;
                    rtf.SelectionColor = bodyColor;
                }
                rtf.AppendText("\n");
            }
        }

        ListField("Default CSPs:", t.DefaultCSPs);

        // ── FLAGS ─────────────────────────────────────────────────────────
        Section("Flags");
        // A value of 0 prints "(none)" instead of being skipped, because Field only hides empty
        // strings.
        Field("Enrollment Flags:",      t.EnrollmentFlags != 0
                                            ? ExportService.DecodeEnrollmentFlags(t.EnrollmentFlags) : "(none)");
        Field("Name Flags:",            t.CertificateNameFlags != 0
                                            ? ExportService.DecodeCertNameFlags(t.CertificateNameFlags) : "(none)");
        // Private key and general flags are not decoded; they are shown as eight-digit hex, so
        // 0x10 appears as "0x00000010".
        Field("Private Key Flags:",     t.PrivateKeyFlags != 0 ? $"0x{t.PrivateKeyFlags:X8}" : "(none)");
        Field("General Flags:",         t.GeneralFlags   != 0 ? $"0x{t.GeneralFlags:X8}"   : "(none)");

        // ── SUPERSEDES ────────────────────────────────────────────────────
        if (t.SupersededTemplates.Count > 0)
        {
            // The Supersedes section, heading included, appears only when at least one superseded
            // template exists.
            Section("Supersedes");
            ListField("Superseded Templates:", t.SupersededTemplates);
        }

        // ── PERMISSIONS ───────────────────────────────────────────────────
        Section("Permissions");
        // An empty ACL gets a placeholder line instead of rows.
        if (acl.Count == 0)
        {
            rtf.SelectionFont  = bodyFont;
            rtf.SelectionColor = falseColor;
            rtf.AppendText("        (No ACEs found or insufficient rights to read ACL)\n");
        }
        else
        {
            // Enroll/AutoEnroll rows first — most operationally significant
            foreach (var e in acl.Where(e => e.Enroll || e.AutoEnroll))
                AppendAclRow(e.Identity, e.FullControl, e.Read, e.Write, e.Enroll, e.AutoEnroll, rtf,
                             boldFont, bodyFont, monoFont, trueColor, falseColor, lineColor);
            // The second pass takes ACEs without Enroll or AutoEnroll that hold at least one other
            // right; an ACE with no rights at all is shown in neither pass.
            foreach (var e in acl.Where(e => !e.Enroll && !e.AutoEnroll && (e.FullControl || e.Read || e.Write)))
                AppendAclRow(e.Identity, e.FullControl, e.Read, e.Write, e.Enroll, e.AutoEnroll, rtf,
                             boldFont, bodyFont, monoFont, trueColor, falseColor, lineColor);
        }

        // Appending leaves the caret at the end, so it is moved back to the start and scrolled
        // there so the view opens at the top.
        rtf.SelectionStart = 0;
        rtf.ScrollToCaret();
    }
    #endregion

    // ══════════════════════════════════════════════════════════════════════
    //  PENDING FORMS
    // ══════════════════════════════════════════════════════════════════════
    #region Forms

    // ── Issue Button Handler ──────────────────────────────────────────────
    private void ShowPendingIssue(PendingRowData detail)
    {
        _lblIssueTitle.Text = $"Issue Request {detail.RequestId}  ·  {detail.CAName}";

        // SAN format varies by CA version:
        //   Older CAs : "RFC822 Name=jdoe@domain.tld"
        //   Newer CAs : "Email Address=jdoe@domain.tld"
        // Extract email from CommonName first, then from the SAN lines
        string rawEmail = EmailRegex.Match(detail.CommonName).Value;
        if (string.IsNullOrEmpty(rawEmail))
        {
            // Take the value of the first email SAN line, else any email found in the SAN text
            rawEmail = detail.SAN.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim())
                .Where(l => l.StartsWith("RFC822 Name=", StringComparison.OrdinalIgnoreCase)
                         || l.StartsWith("Email Address=", StringComparison.OrdinalIgnoreCase))
                .Select(l => { int ei = l.IndexOf('='); return ei >= 0 ? l.Substring(ei+1,l.Length-ei-1).Trim() : l; })
                .FirstOrDefault(e => e.Length > 0)
                ?? EmailRegex.Match(detail.SAN).Value;
        }

        // Fall back to LDAP lookup by account name
        string email = !string.IsNullOrEmpty(rawEmail)
                           ? rawEmail
                           : string.Empty;
        // The directory lookup by requester name runs only when neither field gave an email; a
        // null result becomes an empty box.
        if (string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(detail.RequesterName))
            email = LdapService.GetUserEmail(detail.RequesterName) ?? string.Empty;

        _txtIssueEmail.Text = email;
        // Removing then adding keeps exactly one subscription however many times the panel is
        // opened, since removing a handler that is not attached does nothing.
        _txtIssueEmail.TextChanged -= OnIssueEmailChanged;
        _txtIssueEmail.TextChanged += OnIssueEmailChanged;

        // The body is built once here; afterwards it is rebuilt by OnIssueEmailChanged.
        UpdateIssueBody(detail);

        _pnlPendingDetail.Visible = false;
        _pnlPendingIssue.Visible  = true;
    }

    private void OnIssueEmailChanged(object? sender, EventArgs e)
    {
        // The handler rebuilds from _currentDetail rather than a detail passed in, and does
        // nothing while that field is null.
        if (_currentDetail is not null)
            UpdateIssueBody(_currentDetail);
    }

    /// <summary>
    /// The notice is cleared and rewritten on each call; the issue panel's email box is not read
    /// here.
    /// </summary>
    private void UpdateIssueBody(PendingRowData detail)
    {
        _rtfIssueBody.Clear();
        var titleFont   = new Font("Segoe UI", 10f,  FontStyle.Bold);
        var headerFont  = new Font("Segoe UI", 9f,   FontStyle.Bold);
        var bodyFont    = new Font("Segoe UI", 9f);
        var monoFont    = new Font("Courier New", 8.5f);
        var successColor = Color.FromArgb(10, 110, 50);
        var labelColor   = Color.FromArgb(70, 70, 100);
        var bodyColor    = Color.FromArgb(20, 20, 20);
        var lineColor    = Color.FromArgb(160, 180, 210);

        // Each append sets the font and color first, because the RichTextBox applies the current
        // selection style to text appended after it.
        void Append(Font font, Color color, string text)
        {
            _rtfIssueBody.SelectionFont  = font;
            _rtfIssueBody.SelectionColor = color;
            _rtfIssueBody.AppendText(text);
        }
        void AppendField(string label, string value)
        {
            // Empty values are skipped with their label, so a missing requester name leaves no
            // row.
            if (string.IsNullOrEmpty(value)) return;
            Append(headerFont, labelColor, $"  {label,-20}");
            Append(bodyFont,   bodyColor,  $"{value}\n");
        }

        Append(titleFont, successColor, "✔  Your certificate request has been approved and the certificate has been issued.\n\n");
        Append(new Font("Segoe UI",7f), lineColor, new string('─',68) + "\n\n");
        AppendField("Request ID:",    detail.RequestId);
        AppendField("Issuing CA:",    detail.CAName);
        AppendField("Requester:",     detail.RequesterName);

        // Split multi-entry fields across rows
        var cnEntries = detail.CommonName.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
        // Each common-name line becomes a row; the first gets the label and the rest a blank
        // padded label, so "a\nb" prints "Common Name:" beside a and an empty label beside b.
        cnEntries.ForEach(cn => AppendField(cnEntries.IndexOf(cn) == 0 ? "Common Name:" : "",  cn));

        var sanEntries = detail.SAN.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // Subject alternative names are listed one per line in the monospaced font, and the
        // heading appears only when at least one entry exists.
        if (sanEntries.Count > 0)
        {
            Append(headerFont, labelColor, $"\n  {"Subject Alt Names:",-20}\n");
            foreach (var entry in sanEntries)
                Append(monoFont, Color.FromArgb(40, 60, 120), $"      {entry}\n");
        }
        Append(new Font("Segoe UI",7f), lineColor, "\n" + new string('─',68) + "\n");
        Append(new Font("Segoe UI",8.5f,FontStyle.Italic), Color.FromArgb(110,110,130),
               "This is an automated notification sent by Lordalin. Do not reply.\n");

        // The contact line is added only when a PKI team email is configured in user settings.
        var pkiEmail = _userSettings.PkiTeamEmail;
        if (!string.IsNullOrWhiteSpace(pkiEmail))
            Append(new Font("Segoe UI",8.5f), bodyColor,
                   $"For questions, contact the PKI team at {pkiEmail}.\n");
    }

    // ── Decline Button Handler ────────────────────────────────────────────

    private void ShowPendingDecline(PendingRowData detail)
    {
        _lblDeclineTitle.Text = $"Decline Request {detail.RequestId}  ·  {detail.CAName}";

        // SAN format varies by CA version:
        //   Older CAs : "RFC822 Name=jdoe@domain.tld"
        //   Newer CAs : "Email Address=jdoe@domain.tld"
        // Extract email from CommonName first, then from the SAN lines
        string rawEmail2 = EmailRegex.Match(detail.CommonName).Value;
        if (string.IsNullOrEmpty(rawEmail2))
        {
            // Take the value of the first email SAN line, else any email found in the SAN text
            rawEmail2 = detail.SAN.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim())
                .Where(l => l.StartsWith("RFC822 Name=", StringComparison.OrdinalIgnoreCase)
                         || l.StartsWith("Email Address=", StringComparison.OrdinalIgnoreCase))
                .Select(l => { int ei = l.IndexOf('='); return ei >= 0 ? l.Substring(ei+1,l.Length-ei-1).Trim() : l; })
                .FirstOrDefault(e => e.Length > 0)
                ?? EmailRegex.Match(detail.SAN).Value;
        }

        // Fall back to LDAP lookup by account name
        string email = !string.IsNullOrEmpty(rawEmail2)
                           ? rawEmail2
                           : string.Empty;
        if (string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(detail.RequesterName))
            email = LdapService.GetUserEmail(detail.RequesterName) ?? string.Empty;

        _txtDeclineEmail.Text       = email;
        // The confirm button is enabled only while the trimmed email matches EmailRegex, and it is
        // re-checked on every edit by OnDeclineEmailChanged.
        _btnConfirmDecline.Enabled  = EmailRegex.IsMatch(_txtDeclineEmail.Text.Trim());

        // Populate reason checkboxes
        _pnlDeclineReasons.Controls.Clear();
        var builtInReasons = new[] { "No Change Management Approval" };
        // The fixed reason comes first, followed by the request's own errors in their order; all
        // start checked.
        var allReasons = builtInReasons.Concat(detail.Errors).ToList();
        foreach (var reason in allReasons)
        {
            var cb = new CheckBox
            {
                Text     = reason,
                AutoSize = false,
                Width    = 330,
                Height   = 22,
                Font     = new Font("Segoe UI", 9f),
                Padding  = new Padding(4, 0, 0, 0),
                Checked  = true,   // default checked -- admin can uncheck
            };
            // Toggling any checkbox rebuilds the body so the bullet list follows the checked set.
            cb.CheckedChanged += (_, _) => UpdateDeclineBody();
            // Controls were cleared above, so reopening the panel replaces the old checkboxes
            // instead of adding to them.
            _pnlDeclineReasons.Controls.Add(cb);
        }

        // Re-apply dark mode to newly created controls
        if (_userSettings.DarkMode)
            ApplyDarkModeWalk(_pnlDeclineReasons);

        // Wire up email change → update body
        _txtDeclineEmail.TextChanged       -= OnDeclineEmailChanged;
        // Unsubscribing first keeps a single handler across repeated openings of the panel.
        _txtDeclineEmail.TextChanged       += OnDeclineEmailChanged;

        // Reset custom reason box
        _txtCustomReason.Text              = "";
        // The same remove-then-add pattern keeps exactly one custom-reason handler.
        _txtCustomReason.TextChanged       -= OnCustomReasonChanged;
        _txtCustomReason.TextChanged       += OnCustomReasonChanged;

        // The body is built after the checkboxes and the reset custom reason exist, since it reads
        // both.
        UpdateDeclineBody();
        _pnlPendingDetail.Visible          = false;
        _pnlPendingDecline.Visible         = true;
    }

    private void OnDeclineEmailChanged(object? sender, EventArgs e)
    {
        // The button state and body both follow each email edit.
        _btnConfirmDecline.Enabled = EmailRegex.IsMatch(_txtDeclineEmail.Text.Trim());
        UpdateDeclineBody();
    }

    private void OnCustomReasonChanged(object? sender, EventArgs e) => UpdateDeclineBody();

    private void UpdateDeclineBody()
    {
        // Gather checked reasons + optional custom reason
        var reasons = _pnlDeclineReasons.Controls
            .OfType<CheckBox>()
            .Where(cb => cb.Checked)
            .Select(cb => cb.Text)
            .ToList();

        // Reasons are the checked boxes in panel order, then the trimmed custom reason if any.
        // Example: the fixed reason checked, one error unchecked and custom text "Wrong SAN" give
        // two bullets.
        var custom = _txtCustomReason.Text.Trim();
        if (!string.IsNullOrEmpty(custom))
            reasons.Add(custom);

        // Build plain-text body (no RTF — no checkbox symbols)
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("This is an automated notification. Please do not reply to this email.");
        sb.AppendLine();
        sb.AppendLine("Your PKI certificate request has been declined for the following reason(s):");
        sb.AppendLine();
        foreach (var r in reasons)
            sb.AppendLine($"  • {r}");
        sb.AppendLine();
        sb.AppendLine("If you believe this is in error or require further assistance, please");
        var email = _userSettings.PkiTeamEmail;
        // With no PKI team email configured, the sentence drops the address and keeps only the
        // service-request route.
        if (!string.IsNullOrWhiteSpace(email))
            sb.AppendLine($"contact the PKI team at {email} or by submitting a new service request.");
        else
            sb.AppendLine("contact the PKI team by submitting a new service request.");
        sb.AppendLine();
        sb.AppendLine("─────────────────────────────────────────────────────────");
        sb.AppendLine("This message was sent by the Lordalin. Do not reply.");

        // Assigning Text replaces the whole content as plain text, so no earlier formatting
        // carries over.
        _rtfDeclineBody.Text = sb.ToString();
    }
    #endregion
}
