/*
 * Scans for group policy objects that carry PKI settings and renders the result as a stack of
 * coloured finding cards in a panel on the main form. The refresh button handler runs the scan on
 * a worker thread and streams progress text to a status label. It then compares the settings of
 * every scanned GPO to collect conflicting and repeated keys, and passes both key sets to
 * RenderGpoOverview. That method clears the panel and adds a header, then one card per finding,
 * advancing a shared vertical cursor through AddGpoCard. Helpers find controls by name or tag,
 * pull DER certificates out of registry blobs, and shorten distinguished names.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Runs in order: locate the target controls, scan, compute duplicate keys across all
        /// scanned GPOs, then render the selected GPO's settings with those keys marked.
        /// </summary>
        private async void GpoRefreshButton_Click(object sender, EventArgs e)
        {
            // Both controls are looked up by Name first and then by string Tag; if either is
            // absent the handler returns before any scan starts.
            Panel pnlGpoOverview = (Panel)GetFormTag(this, "pnlGpoOverview");
            Label lblGpoStatus = (Label)GetFormTag(this, "lblGpoStatus");
            if (pnlGpoOverview == null || lblGpoStatus == null) return;

            lblGpoStatus.Text = "Scanning for GPOs with PKI settings…";

            // The scan runs on the thread pool, so the progress callback cannot set the label
            // directly; BeginInvoke queues each message onto the UI thread that owns the label.
            GpoService.GpoScanResult scan = await Task.Run(() => Lordalin.Services.GpoService.ScanForPkiGpos(
                msg => this.BeginInvoke(new Action(() => lblGpoStatus.Text = msg))));

            (HashSet<string> conflictKeys, HashSet<string> notReqdKeys) = await RefreshGpoDuplicatesAsync(scan);

            // The conflict and repeat sets come from comparing every GPO in scan.Gpos, while only
            // the settings of the GPO named in the scan result are drawn.
            RenderGpoOverview(pnlGpoOverview, scan.GpoName, scan.GpoDomain, scan.GpoGuid, scan.Settings, conflictKeys, notReqdKeys);
        }

        /// <summary>
        /// Rebuilds the panel from scratch on each call; the two key sets default to null, in which
        /// case the GPO-004 and GPO-005 cards never appear.
        /// </summary>
        private void RenderGpoOverview(Panel pnlGpoOverview, string gpoName, string gpoDomain, string gpoGuid,
            List<GpoService.GpoPkiSetting> settings, HashSet<string> conflictKeys = null, HashSet<string> notReqdKeys = null)
        {
            // The GPO counts as the Default Domain Policy if its GUID matches with or without
            // braces, or if its display name matches; either test alone is enough.
            bool isDefaultDomainPolicy = gpoGuid.Trim('{', '}')
                .Equals("31B2F340-016D-11D2-945F-00C04FB984F9", StringComparison.OrdinalIgnoreCase)
                || gpoName.Equals("Default Domain Policy", StringComparison.OrdinalIgnoreCase);

            // Clearing removes the cards of the previous render; layout stays suspended until
            // ResumeLayout near the end, so the panel is not re-laid out after every added card.
            pnlGpoOverview.SuspendLayout();
            pnlGpoOverview.Controls.Clear();

            // These three fonts are shared by every card added below rather than created per card.
            var fntH   = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            var fntSub = new Font("Segoe UI", 8.5f);
            var fntSm  = new Font("Segoe UI", 8.5f, FontStyle.Italic);

            // y is the running top edge for the next control and is passed by ref to AddGpoCard;
            // cards are at least 300 px wide even in a narrow panel.
            int y = 12;
            int cardW = Math.Max(300, pnlGpoOverview.ClientSize.Width - 28);

            pnlGpoOverview.Controls.Add(new System.Windows.Forms.Label
            {
                Text = gpoName,
                AutoSize = false,
                Location = new Point(14, y),
                Size = new Size(cardW, 24),
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(20, 40, 100)
            });
            // The name label is 24 px tall, so 26 leaves a 2 px gap before the domain line.
            y += 26;

            pnlGpoOverview.Controls.Add(new System.Windows.Forms.Label
            {
                Text = "Domain: " + gpoDomain + "  " + (isDefaultDomainPolicy ? "  ★ Default Domain Policy" : ""),
                AutoSize = true,
                Location = new Point(14, y),
                Font = fntSm,
                ForeColor = isDefaultDomainPolicy ? Color.FromArgb(0, 100, 0) : Color.FromArgb(80, 80, 110)
            });
            y += 26;

            // GPO-001: Auto-enroll settings outside Default Domain Policy
            var enrollSettings = settings.Where(s => IsAutoEnrollSetting(s)).ToList();

            // Auto-enroll settings give a warning card in any other GPO and a green confirmation
            // card in the Default Domain Policy; with none found, neither card appears.
            if (enrollSettings.Any() && !isDefaultDomainPolicy)
            {
                // Distinct removes repeats of the same setting and scope pair, so a setting read
                // twice is listed once.
                string settingNames = string.Join(", ", enrollSettings.Select(s => s.Setting + " (" + s.Scope + ")").Distinct());
                AddGpoCard(pnlGpoOverview, ref y, fntH, fntSub, cardW,
                    title: "⚠  GPO-001 — Auto-Enrollment Outside Default Domain Policy",
                    body: "Setting(s) detected: " + settingNames + "\r\n\r\n" +
                          "Certificate issuance should be controlled by template permissions " +
                          "(Enroll / AutoEnroll ACEs), not by configuring auto-enrollment in multiple " +
                          "arbitrary GPOs. Scattered auto-enrollment settings complicate migrations, " +
                          "break troubleshooting, and can cause unexpected issuance or failures.\r\n\r\n" +
                          "Recommendation: Remove auto-enrollment settings from all GPOs except the Default Domain Policy. " +
                          "Use certificate template ACEs (AutoEnroll permission on security groups) instead.",
                    titleColor: Color.FromArgb(170, 130, 0),
                    bgColor: Color.FromArgb(255, 252, 230));
            }
            else if (enrollSettings.Any())
            {
                // In the Default Domain Policy — confirm it's configured
                string settingNames = string.Join(", ", enrollSettings.Select(s => s.Setting + " (" + s.Scope + ")").Distinct());
                AddGpoCard(pnlGpoOverview, ref y, fntH, fntSub, cardW,
                    title: "✔  Auto-Enrollment configured in Default Domain Policy",
                    body: "Setting(s) detected: " + settingNames + "\r\n\r\n" +
                          "This is the expected location for auto-enrollment policy.",
                    titleColor: Color.FromArgb(0, 140, 0),
                    bgColor: Color.FromArgb(235, 252, 235));
            }

            // Surface the distributed certificate inventory before the certificate findings.
            string[] domainParts = gpoDomain.Split('.');
            // This takes the label before the top-level label, for example "contoso" from
            // "corp.contoso.local". A domain with no dot yields the whole name. Any issuer
            // containing this text counts as recognized.
            string domainSuffix = domainParts.Length > 1 ? domainParts[domainParts.Length - 2] : domainParts[0];

            // One row per parsed certificate; Expired and External are worked out once here and
            // reused by the inventory, GPO-002, GPO-003, GPO-006 and GPO-007 cards.
            var certDetails =
                new List<(string Subject, string Issuer, DateTime Expiry, bool Expired, bool External, string Setting, string Scope)>();
            // Only settings with raw bytes in a certificate distribution category are parsed;
            // other settings never reach certDetails.
            foreach (var blob in settings.Where(s => s.RawData != null && IsCertDistCategory(s.Category)))
            {
                // The empty catch below drops any blob that fails to parse or load as a
                // certificate, so a bad entry is skipped rather than stopping the render.
                try
                {
                    // A null result means the bytes held neither a DER sequence nor a certificate
                    // property, and the setting is skipped.
                    byte[] certBytes = ExtractCertBytes(blob.RawData);
                    if (certBytes != null)
                    {
                        using var c = new System.Security.Cryptography.X509Certificates.X509Certificate2(certBytes);
                        // Despite its name, external is true when the certificate is recognised:
                        // issuer or subject contains the GPO domain, issuer contains the domain
                        // suffix, or issuer names one of the listed public CAs. An empty domain
                        // skips the three domain tests.
                        bool external =
                            (gpoDomain.Length > 0 && (
                            c.Issuer.Contains(gpoDomain, StringComparison.OrdinalIgnoreCase)
                            || c.Subject.Contains(gpoDomain, StringComparison.OrdinalIgnoreCase)
                            || (domainSuffix.Length > 0 && c.Issuer.Contains(domainSuffix, StringComparison.OrdinalIgnoreCase))))
                            || c.Issuer.Contains("DigiCert", StringComparison.OrdinalIgnoreCase)
                            || c.Issuer.Contains("GlobalSign", StringComparison.OrdinalIgnoreCase)
                            || c.Issuer.Contains("Comodo", StringComparison.OrdinalIgnoreCase)
                            || c.Issuer.Contains("Sectigo", StringComparison.OrdinalIgnoreCase)
                            || c.Issuer.Contains("Entrust", StringComparison.OrdinalIgnoreCase)
                            || c.Issuer.Contains("VeriSign", StringComparison.OrdinalIgnoreCase)
                            || c.Issuer.Contains("Thawte", StringComparison.OrdinalIgnoreCase)
                            || c.Issuer.Contains("GeoTrust", StringComparison.OrdinalIgnoreCase)
                            || c.Issuer.Contains("Baltimore", StringComparison.OrdinalIgnoreCase)
                            || c.Issuer.Contains("Symantec", StringComparison.OrdinalIgnoreCase)
                            || c.Issuer.Contains("Let's Encrypt", StringComparison.OrdinalIgnoreCase)
                            || c.Issuer.Contains("ISRG", StringComparison.OrdinalIgnoreCase)
                            || c.Issuer.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
                        // External in the tuple is the reverse: unrecognised and not yet expired.
                        // For domain corp.contoso.local, an issuer of CN=Contoso Root CA contains
                        // contoso, so External is false; an expired unknown issuer is Expired
                        // only, never External.
                        certDetails.Add((c.Subject, c.Issuer, c.NotAfter,
                            c.NotAfter < DateTime.Now,
                            !external && c.NotAfter >= DateTime.Now,
                            blob.Setting, blob.Scope));
                    }
                }
                catch { }
            }

            // The inventory card lists every parsed certificate and turns red when at least one
            // has expired.
            if (certDetails.Count > 0)
            {
                bool anyExpired = certDetails.Any(x => x.Expired);
                // Each row shows the subject shortened to its first CN value, the setting it came
                // from, and the expiry date as yyyy-MM-dd.
                var certRows = certDetails.Select(x =>
                    $"{(x.Expired ? "🔴" : "✔ ")}  {FormatDn(x.Subject)}  [{x.Setting}]" +
                    $"  —  {(x.Expired ? $"expired {x.Expiry:yyyy-MM-dd}" : $"expires {x.Expiry:yyyy-MM-dd}")}");

                // For example, 5 certificates with 2 expired gives the title "5 total, 2 expired";
                // with none expired it reads "5 distributed".
                string inventoryTitle = anyExpired
                    ? $"🔴  Propagated Certificates — {certDetails.Count} total, {certDetails.Count(x => x.Expired)} expired"
                    : $"✔  Propagated Certificates — {certDetails.Count} distributed";
                Color inventoryFg = anyExpired ? Color.FromArgb(200, 40, 40) : Color.FromArgb(30, 140, 30);
                Color inventoryBg = anyExpired ? Color.FromArgb(255, 244, 244) : Color.FromArgb(240, 252, 240);

                AddGpoCard(pnlGpoOverview, ref y, fntH, fntSub, cardW,
                    title: inventoryTitle,
                    body: string.Join("\r\n", certRows),
                    titleColor: inventoryFg,
                    bgColor: inventoryBg);
            }

            // GPO-002: Expired certificates in GPO distribution
            var expiredCerts = certDetails.Where(x => x.Expired).ToList();
            // Unlike the inventory rows, this list prints the full subject distinguished name.
            if (expiredCerts.Count > 0)
            {
                string certList = string.Join("\r\n  • ", expiredCerts.Select(x => $"{x.Subject}  (expired {x.Expiry:yyyy-MM-dd})  [{x.Setting}]"));
                AddGpoCard(pnlGpoOverview, ref y, fntH, fntSub, cardW,
                    title: $"⚠  GPO-002 — {expiredCerts.Count} Expired Certificate(s) in GPO Distribution",
                    body: "  • " + certList + "\r\n\r\n" +
                          "Expired certificates distributed via GPO are no longer trusted and create noise in certificate stores. " +
                          "They indicate stale GPO configuration that should be cleaned up.\r\n\r\n" +
                          "Recommendation: Remove expired certificates from GPO certificate distribution. " +
                          "Audit all GPO-distributed trust anchors and remove those that are expired or no longer needed.",
                    titleColor: Color.FromArgb(200, 40, 40),
                    bgColor: Color.FromArgb(255, 244, 244));
            }

            // GPO-003: Certificates from organizations not matching the domain or known public CAs
            var externalCerts = certDetails.Where(x => x.External).ToList();
            // Because External excludes expired certificates, an expired unknown certificate
            // appears under GPO-002 but not here.
            if (externalCerts.Any())
            {
                string certList = string.Join("\r\n  • ", externalCerts.Select(x => $"{x.Subject}  (issued by: {x.Issuer})  [{x.Setting}]"));
                AddGpoCard(pnlGpoOverview, ref y, fntH, fntSub, cardW,
                    title: $"ℹ  GPO-003 — {externalCerts.Count} Certificate(s) from Unrecognized Organization",
                    body: "  • " + certList + "\r\n\r\n" +
                          "Certificates from organizations not matching the domain or known public CAs " +
                          "are being distributed via this GPO. This may be intentional (partner trust anchors) " +
                          "but warrants review — unknown trust anchors increase the attack surface.\r\n\r\n" +
                          "Recommendation: Verify each certificate is intentionally trusted. Remove any that are " +
                          "no longer needed. Document the business justification for third-party trust anchors.",
                    titleColor: Color.FromArgb(44, 100, 200),
                    bgColor: Color.FromArgb(240, 244, 255));
            }

            // GPO-006: Certificate distribution outside Default Domain Policy
            if (certDetails.Count > 0 && !isDefaultDomainPolicy)
            {
                // This card counts every parsed certificate, expired ones included, and is skipped
                // for the Default Domain Policy.
                AddGpoCard(pnlGpoOverview, ref y, fntH, fntSub, cardW,
                    title: "⚠  GPO-006 — Certificate Trust Objects Distributed Outside Default Domain Policy",
                    body: $"{certDetails.Count} certificate object(s) are being distributed by this GPO ({gpoName}).\r\n\r\n" +
                          "Certificate trust distribution should be centralised in the Default Domain Policy " +
                          "({31B2F340-016D-11D2-945F-00C04FB984F9}) so that every domain member receives the same trust anchors. " +
                          "Distribution from other GPOs is scope-filtered — machines outside the GPO's scope will not receive " +
                          "those trust anchors, creating inconsistent trust states across the environment.\r\n\r\n" +
                          "Recommendation: Move these certificate objects to the Default Domain Policy under " +
                          "Computer Configuration → Policies → Windows Settings → Security Settings → Public Key Policies.",
                    titleColor: Color.FromArgb(170, 100, 0),
                    bgColor: Color.FromArgb(255, 248, 230));
            }

            // GPO-007: Certificate distribution from external/non-PKI CAs
            var panelCaNames = new HashSet<string>(
                _healthData.Select(h => h.CAName)
                .Concat(_caList.Select(c => c.CAName))
                .Concat(_healthData.Select(h => System.Text.RegularExpressions.Regex.Match(h.CACertSubject, @"CN=([^,]+)"))
                    .Where(m => m.Success).Select(m => m.Groups[1].Value.Trim()))
                    .Where(n => !string.IsNullOrEmpty(n)),
                StringComparer.OrdinalIgnoreCase);

            // The CA names gathered above come from the CA names in health data and the CA list,
            // plus the CN value of each health entry's CA certificate subject; empty names are
            // dropped and matching ignores case. With no names known, GPO-007 is skipped entirely.
            if (panelCaNames.Count > 0)
            {
                // A certificate is listed when it is unexpired and neither its issuer nor its
                // subject contains any known CA name as a substring.
                var externalCaCerts = certDetails
                    .Where(x => !x.Expired)
                    .Where(x => !panelCaNames.Any(n =>
                        x.Issuer.Contains(n, StringComparison.OrdinalIgnoreCase) ||
                        x.Subject.Contains(n, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                if (externalCaCerts.Count > 0)
                {
                    string certList = string.Join("\r\n  • ",
                        externalCaCerts.Select(x => $"{FormatDn(x.Subject)}  (issuer: {x.Issuer})  [{x.Setting}]"));
                    AddGpoCard(pnlGpoOverview, ref y, fntH, fntSub, cardW,
                        title: $"🔴  GPO-007 — {externalCaCerts.Count} Certificate(s) Issued by Non-Assessed CA",
                        body: "  • " + certList + "\r\n\r\n" +
                              "This GPO is distributing certificates issued by CAs that are NOT part of the assessed " +
                              "PKI hierarchy. Publishing external CA certificates via Group Policy extends implicit " +
                              "trust to issuers outside your managed PKI scope. If those CAs are compromised, clients " +
                              "receiving this GPO will silently trust fraudulent certificates.\r\n\r\n" +
                              "Recommendation: Identify the business justification for each listed certificate. " +
                              "Remove any that are unknown or no longer required. All CAs trusted via GPO must be " +
                              "explicitly approved and documented.",
                        titleColor: Color.FromArgb(200, 20, 20),
                        bgColor: Color.FromArgb(255, 240, 240));
                }
            }

            // Summary card
            int certCount   = settings.Count(s => IsCertDistCategory(s.Category));
            // certCount counts settings in certificate categories whether or not they parsed;
            // policyCount counts every setting with no raw bytes, whatever its category.
            int policyCount = settings.Count(s => s.RawData == null);
            // The summary appears only when at least one of the two counts is non-zero; the error
            // count is shown inside it but does not decide whether it appears.
            if (certCount > 0 || policyCount > 0)
            {
                AddGpoCard(pnlGpoOverview, ref y, fntH, fntSub, cardW,
                    title: $"ℹ  Summary — {settings.Count} setting(s) in this GPO",
                    body: $"  • {certCount} certificate / CRL object(s) distributed\r\n" +
                          $"  • {policyCount} policy setting(s) configured\r\n" +
                          $"  • {settings.Count(s => s.Category == "Error")} error(s) reading settings",
                    titleColor: Color.FromArgb(60, 100, 160),
                    bgColor: Color.FromArgb(242, 246, 254));
            }

            // GPO-004: Duplicate settings with conflicting values across applied GPOs
            List<GpoService.GpoPkiSetting> conflicting = conflictKeys != null
                ? settings.Where(s => conflictKeys.Contains(s.KeyPath + "\\" + s.Setting)).ToList()
                : new List<GpoService.GpoPkiSetting>();
            // Keys are built as KeyPath\Setting, the same form RefreshGpoDuplicatesAsync uses, and
            // the set's comparer ignores case.
            if (conflicting.Count > 0)
            {
                // Identical lines are merged by Distinct, but the title counts every matching
                // setting, so two matching settings with the same text show one line under a title
                // of 2.
                string conflictList = string.Join("\r\n  • ", conflicting
                    .Select(s => { string desc = Lordalin.Services.GpoService.DescribeSetting(s.KeyPath, s.Setting); return desc.Length > 0 ? $"{s.Setting} — {desc}  ({s.KeyPath})" : s.Setting + "  (" + s.KeyPath + ")"; })
                    .Distinct());
                AddGpoCard(pnlGpoOverview, ref y, fntH, fntSub, cardW,
                    title: $"⚠  GPO-004 — {conflicting.Count} Duplicate Setting(s): Conflicting Values Across Applied GPOs",
                    body: "  • " + conflictList + "\r\n\r\n" +
                          "The same registry value is configured with different values in another GPO applied to these servers. " +
                          "The effective value is determined by GPO precedence order — the GPO with the lowest order number wins.\r\n\r\n" +
                          "Recommendation: Consolidate conflicting settings into a single authoritative GPO " +
                          "to remove ambiguity.",
                    titleColor: Color.FromArgb(200, 40, 40),
                    bgColor: Color.FromArgb(255, 244, 244));
            }

            // GPO-005: Settings targeting ADCS roles not present on monitored servers
            List<GpoService.GpoPkiSetting> notRequired = notReqdKeys != null
                ? settings.Where(s => notReqdKeys.Contains(s.KeyPath + "\\" + s.Setting)).ToList()
                : new List<GpoService.GpoPkiSetting>();
            // Settings whose key is in the second set, which holds keys set to a single identical
            // value by more than one GPO, are listed under this GPO-005 card.
            if (notRequired.Count > 0)
            {
                string notRequiredList = string.Join("\r\n  • ", notRequired
                    .Select(s => s.Setting + "  (" + s.KeyPath + ")")
                    .Distinct());
                AddGpoCard(pnlGpoOverview, ref y, fntH, fntSub, cardW,
                    title: $"ℹ  GPO-005 — {notRequired.Count} Setting(s) Target ADCS Roles Not Present on Monitored Servers",
                    body: "  • " + notRequiredList + "\r\n\r\n" +
                          "These settings target an ADCS component (CA, OCSP, NDES, CEWS, CEPS) not installed " +
                          "on any monitored server. They are not harmful but add unnecessary complexity.\r\n\r\n" +
                          "Recommendation: Review and remove settings for ADCS components not in use in this environment.",
                    titleColor: Color.FromArgb(80, 0, 120),
                    bgColor: Color.FromArgb(240, 220, 255));
            }

            // The Good card checks only these five lists, so it can appear together with the
            // inventory, summary, GPO-006 or GPO-007 cards.
            if (enrollSettings.Count == 0 && expiredCerts.Count == 0 && externalCerts.Count == 0 && conflicting.Count == 0 && notRequired.Count == 0)
            {
                // With no settings at all the message says nothing was found; otherwise it reports
                // how many settings were reviewed.
                string msg = settings.Count == 0
                    ? "No PKI registry settings or certificate distributions were found in this GPO.\r\n\r\n" +
                      "This GPO has no controls flagged. It may still apply non-PKI settings."
                    : $"{settings.Count} setting(s) reviewed — no PKI policy issues detected.";
                AddGpoCard(pnlGpoOverview, ref y, fntH, fntSub, cardW,
                    title: "✔  Good — No PKI Controls Flagged",
                    body: msg,
                    titleColor: Color.FromArgb(0, 140, 0),
                    bgColor: Color.FromArgb(235, 252, 235));
            }

            // Dark mode recolouring runs after ResumeLayout so that it reaches every card just
            // created.
            pnlGpoOverview.ResumeLayout();
            if (_userSettings.DarkMode)
                ApplyDarkModeWalk(pnlGpoOverview);
        }
    }
}

namespace Lordalin
{
    public partial class MainForm
    {
        /// <summary>Finds a control of this form by its Name or, failing that, by a string Tag.</summary>
        private static Control GetFormTag(MainForm form, string tag)
        {
            // Controls.Find searches all nested controls by Name; only when no name matches is the
            // Tag walk below done.
            Control hit = form.Controls.Find(tag, true).FirstOrDefault();
            if (hit != null) return hit;
            // Depth-first walk with an explicit stack; children pushed last are visited first, so
            // when several controls share a tag, which one is returned depends on that order.
            var stack = new Stack<Control>(form.Controls.Cast<Control>());
            while (stack.Count > 0)
            {
                var c = stack.Pop();
                // Only string tags are compared, and the comparison is exact and case-sensitive.
                if (c.Tag is string t && t == tag) return c;
                foreach (Control child in c.Controls) stack.Push(child);
            }
            return null;
        }

        /// <summary>
        /// Adds one finding card (coloured strip, bold title, wrapped body) at y and moves y past it
        /// with a 10 px gap.
        /// </summary>
        private static void AddGpoCard(Panel host, ref int y, Font fntH, Font fntSub, int cardW,
            string title, string body, Color titleColor, Color bgColor)
        {
            // Title and body are measured at the label width, cardW minus 22, with word wrap, so
            // each label gets exactly the height its wrapped text needs.
            var flags = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;
            int titleH = TextRenderer.MeasureText(title, fntH, new Size(cardW - 22, 0), flags).Height;
            int bodyH  = body.Length > 0 ? TextRenderer.MeasureText(body, fntSub, new Size(cardW - 22, 0), flags).Height : 0;
            // 10 px top padding, title, 6 px gap and body when present, 10 px bottom padding: a 17
            // px title with a 60 px body gives 103, and y then advances by 113.
            int height = 10 + titleH + (bodyH > 0 ? 6 + bodyH : 0) + 10;
            var card = new Panel { Location = new Point(14, y), Size = new Size(cardW, height), BackColor = bgColor };
            // The 5 px strip down the left edge takes the title colour and the full card height.
            card.Controls.Add(new Panel { Location = new Point(0, 0), Size = new Size(5, height), BackColor = titleColor });
            card.Controls.Add(new Label { Text = title, Location = new Point(13, 10), Size = new Size(cardW - 22, titleH),
                Font = fntH, ForeColor = titleColor, AutoSize = false });
            if (bodyH > 0)
                card.Controls.Add(new Label { Text = body, Location = new Point(13, 10 + titleH + 6), Size = new Size(cardW - 22, bodyH),
                    Font = fntSub, ForeColor = Color.FromArgb(40, 40, 60), AutoSize = false });
            host.Controls.Add(card);
            // Callers depend on y having moved past this card before they add the next one.
            y += height + 10;
        }

        /// <summary>Short form of a distinguished name: the value of its first CN, or the name as given.</summary>
        private static string FormatDn(string dn)
        {
            // Splits on every comma and returns the text after CN= in the first part that starts
            // with it, ignoring case; "CN=Contoso Root CA, O=Contoso" gives "Contoso Root CA".
            if (string.IsNullOrEmpty(dn)) return dn;
            foreach (var part in dn.Split(','))
            {
                var p = part.Trim();
                if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) return p.Substring(3);
            }
            return dn;
        }

        /// <summary>
        /// Certificate blobs of a GPO sit under SystemCertificates, which GpoService files as
        /// "Security" (NTAuth as "AD").
        /// </summary>
        private static bool IsCertDistCategory(string category) => category is "Security" or "AD";

        /// <summary>
        /// The DER certificate inside a SystemCertificates "Blob" value: a list of properties
        /// (id, reserved, length, data), where property 32 holds the encoded certificate. A value
        /// that already is a DER SEQUENCE is returned as it is; anything else gives null.
        /// </summary>
        private static byte[] ExtractCertBytes(byte[] raw)
        {
            // A buffer shorter than one 12-byte property header cannot hold a property, so null is
            // returned.
            if (raw == null || raw.Length < 12) return null;
            // 0x30 is the DER SEQUENCE tag, so a value starting with it is taken as a bare
            // certificate.
            if (raw[0] == 0x30) return raw;
            int i = 0;
            // Each header has the property id at offset 0 and the data length at offset 8, read as
            // 32-bit integers in machine byte order, followed by the data.
            while (i + 12 <= raw.Length)
            {
                int propId = BitConverter.ToInt32(raw, i);
                int len    = BitConverter.ToInt32(raw, i + 8);
                // A negative length or data running past the buffer ends the parse with null
                // instead of reading out of bounds.
                if (len < 0 || i + 12 + len > raw.Length) return null;
                if (propId == 32)
                {
                    var der = new byte[len];
                    Buffer.BlockCopy(raw, i + 12, der, 0, len);
                    return der;
                }
                // Moves to the next header: a property of length 20 starting at 0 puts the next
                // header at 32.
                i += 12 + len;
            }
            return null;
        }

        /// <summary>
        /// Compares the PKI settings of every scanned GPO: a KeyPath\Setting set by several GPOs
        /// with different values is a conflict, the same value set more than once is not required.
        /// </summary>
        private static Task<(HashSet<string> conflictKeys, HashSet<string> notReqdKeys)> RefreshGpoDuplicatesAsync(GpoService.GpoScanResult scan) =>
            Task.Run(() =>
            {
                // All three collections ignore case, so keys that differ only in case are treated
                // as the same key.
                var conflict = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var notReqd  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var seen = new Dictionary<string, List<(string Gpo, string Value)>>(StringComparer.OrdinalIgnoreCase);
                // A null scan or null GPO list yields two empty sets.
                foreach (var gpo in scan?.Gpos ?? new List<GpoService.GpoInfo>())
                {
                    List<GpoService.GpoPkiSetting> settings;
                    // A GPO whose settings cannot be read is skipped and adds no keys.
                    try { settings = GpoService.GetPkiSettings(gpo); } catch { continue; }
                    foreach (var s in settings.Where(s => s.Category != "Error"))
                    {
                        // Error entries are excluded above, and the key format matches the lookup
                        // done in RenderGpoOverview.
                        string key = s.KeyPath + "\\" + s.Setting;
                        if (!seen.TryGetValue(key, out var list)) seen[key] = list = new List<(string, string)>();
                        list.Add((gpo.Name, s.Value));
                    }
                }
                // Only keys set by at least two differently named GPOs qualify; repeats inside one
                // GPO alone never do.
                foreach (var kv in seen.Where(kv => kv.Value.Select(v => v.Gpo).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1))
                {
                    // For example, GPO A setting X to 1 and GPO B setting X to 2 makes X a
                    // conflict; both setting it to 1 puts X in the second set. Values are compared
                    // ignoring case.
                    if (kv.Value.Select(v => v.Value).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1) conflict.Add(kv.Key);
                    else notReqd.Add(kv.Key);
                }
                // Each key lands in at most one of the two sets.
                return (conflict, notReqd);
            });
    }
}
