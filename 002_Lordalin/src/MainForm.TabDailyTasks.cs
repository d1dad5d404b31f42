/*
 * Builds a read-only tab that shows a fixed list of daily certificate-services maintenance tasks
 * as stacked cards. BuildTabDailyTasks makes a header bar and a scrolling panel holding a
 * single-column FlowLayoutPanel, then builds one card for each entry of an inline tuple array.
 * Each card shows a number, a priority badge, a title, a description, a numbered checklist and
 * clickable reference links. A local LayoutCard routine positions these by measuring wrapped text
 * and stacking labels downward, then sizes the card from the running y. It runs once when the card
 * is built and again on every resize of that card.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ── helpers
        Panel BuildTabDailyTasks()
        {
            // Root panel returned to the caller; it holds only the scroll panel and the top bar,
            // added at the end of the method.
            var tab = new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground };

            // Fixed 52 px header strip that holds the title label and the italic hint line.
            var topBar = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.FromArgb(225, 232, 250) };
            var lblSub = new Label { Text = "  📋  Daily Tasks — ADCS Maintenance Reference", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 50, 120), TextAlign = ContentAlignment.MiddleLeft };
            var lblHint = new Label { Text = "  Recommended daily checks to keep your Active Directory Certificate Services infrastructure healthy.", Dock = DockStyle.Bottom, Height = 18, Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), ForeColor = Color.FromArgb(80, 90, 130), TextAlign = ContentAlignment.MiddleLeft };
            // Docking is applied from the last control in the collection to the first. So lblHint
            // docks first and takes the bottom 18 px, and lblSub then fills the remaining 34 px.
            topBar.Controls.Add(lblSub); topBar.Controls.Add(lblHint);

            // AutoScroll supplies scrollbars once the flow panel grows taller than the visible
            // area. The 20 px left and right padding is subtracted again in OnResize.
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ClrBackground, Padding = new Padding(20, 16, 20, 20) };
            // The flow panel is positioned at the origin rather than docked, so the scroll panel
            // can scroll it. GrowAndShrink lets its height follow the cards. WrapContents false
            // keeps every card in one column.
            var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new Point(0, 0), Padding = new Padding(0) };
            scroll.Controls.Add(flow);

            // Flow width is the scroll client width minus the horizontal padding (40), the
            // vertical scrollbar width and 4 more pixels, with a floor of 400. For example, a
            // client width of 1000 with a 17 px scrollbar gives 1000 - 61 = 939. This handler
            // changes only the flow panel and sets no card width.
            void OnResize(object s2, EventArgs e2) { flow.Width = Math.Max(400, scroll.ClientSize.Width - (scroll.Padding.Horizontal + SystemInformation.VerticalScrollBarWidth + 4)); }
            // Subscribed as a handler only, so it runs on later resizes of the scroll panel and
            // not during this build.
            scroll.Resize += OnResize;

            // Each entry is a 5-tuple: title, priority text, description, checklist steps, and
            // (name, url) reference pairs. Array order is display order and sets the card numbers.
            var Tasks = new[]
            {
            ("Verify CA Service Status","Critical",
             "Confirm that the Active Directory Certificate Services (CertSvc) Windows service is running on all Issuing and Policy CAs. A stopped CA silently blocks all " +
             "certificate issuance and revocation, impacting every relying party in the environment.",
             new[]{"Open the Operations → Health View and click Check Status.","Verify each CA shows a green 'Online' indicator.","If a CA is offline, log on to the server and start CertSvc: net start certsvc","Check the System and Application event logs for stop/crash events (Event IDs 100, 6, 57).","Confirm the service recovery options are set to restart automatically."},
             new[]{("MS Docs — Monitor and Manage Certificate Services","https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/active-directory-certificate-services-overview"),("TechNet — CertSvc Service Recovery Options","https://learn.microsoft.com/en-us/troubleshoot/windows-server/certificates-and-public-key-infrastructure-pki/configure-certsvc-service-recovery")}),
            ("Verify CRL Publication and Validity","Critical",
             "Certificate Revocation Lists (CRLs) must be published on schedule and accessible at every configured CDP URL. An expired or inaccessible CRL causes " +
             "certificate validation failures across the entire PKI — browsers, VPNs, code signing, smart-card logon, and S/MIME all stop working.",
             new[]{"On each CA, open a command prompt and run: certutil -CRL","Confirm the 'Next CRL Publish' date is in the future.","Browse to each CDP URL (HTTP and LDAP) and confirm the CRL is downloadable.","Run: certutil -URL <cdp-http-url> to test reachability.","Check that Delta CRL validity has not expired (usually shorter than the Base CRL).","Verify the Root CA CRL is also published and within validity on subordinate CAs."},
             new[]{("MS Docs — Configure CRL Distribution Points","https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/configure-crl-distribution-points"),("PKI Solutions — CRL Troubleshooting","https://www.pkisolutions.com/tools/pspki/get-caidp/"),("MS Docs — certutil -CRL","https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/certutil#-crl")}),
            ("Check AIA (Authority Information Access) Availability","High",
             "The AIA extension in issued certificates points to the CA certificate itself and to OCSP responders. Relying parties use the AIA to build the certificate chain. " +
             "If the AIA URL is unreachable, chain building fails even when the certificate is otherwise valid.",
             new[]{"Retrieve the AIA URLs configured on each CA: certutil -getreg CA\\CACertPublicationURLs","For each HTTP AIA URL, run: certutil -URL <aia-url>","Confirm the CA certificate is downloadable and matches the issuing CA.","If OCSP is deployed, confirm the OCSP responder returns a valid response: certutil -URL <ocsp-url>","Alert on any unreachable AIA endpoint — it directly impacts chain validation for all issued certs."},
             new[]{("MS Docs — Configure Authority Information Access","https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/configure-aia-extensions"),("MS Docs — OCSP Responder overview","https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/online-certificate-status-protocol-ocsp")}),
            ("Review Pending Certificate Requests","High",
             "Pending requests waiting for manual approval age quickly. Prolonged queuing delays impact SLAs, confuses requesters, and can indicate a process " +
             "breakdown. Policy violations may also appear as pending requests that should be denied.",
             new[]{"Open Operations → Pending Requests and review all outstanding requests.","Approve requests that meet policy requirements.","Deny requests that are malformed, unauthorised, or violate policy — and notify the requester.","Flag any requests that have been pending beyond the configured SLA threshold.","Confirm the requester's identity and change-management ticket value (RITM/ServiceNow number) before approving."},
             new[]{("MS Docs — Manage Certificate Requests","https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/certificate-request-management"),("NIST SP 800-57 — Key Management Recommendations","https://csrc.nist.gov/publications/detail/sp/800-57-part-1/rev-5/final")}),
            ("Review Failed and Denied Requests","Medium",
             "A spike in failed or denied requests can indicate misconfigured templates, broken enrollment agents, revoked machine certificates blocking autoenrollment, " +
             "or an active attack. Daily review catches these issues before they escalate.",
             new[]{"Open Operations → Failed & Denied and sort by date descending.","Identify any sudden increase in failures compared to the previous day.","Group failures by error code — common codes: 0x80094800 (policy denial), 0x80094004 (template not found).","Investigate repeated failures from the same requester or machine.","Correlate with Active Directory changes, GPO updates, or template modifications made that day."},
             new[]{("MS Docs — Certificate Request Errors","https://learn.microsoft.com/en-us/troubleshoot/windows-server/certificates-and-public-key-infrastructure-pki/certificate-request-fails"),("MS Docs — Troubleshoot ADCS","https://learn.microsoft.com/en-us/troubleshoot/windows-server/certificates-and-public-key-infrastructure-pki/active-directory-certificate-services-troubleshooting")}),
            ("Check CA Event Logs for Errors","High",
             "The Windows Application and Security event logs on CA servers record policy violations, database errors, CRL publication failures, and operator actions. " +
             "Daily review of key event IDs ensures nothing is missed between formal audits.",
             new[]{"On each CA server, open Event Viewer → Windows Logs → Application.","Filter for Source: 'Microsoft-Windows-CertificationAuthority' and Level: Error or Warning.","Key Event IDs to watch: 22 (CRL publish failed), 58 (DB error), 100 (service startup failure), 6 (shutdown unexpected).","Review Security log for Event ID 4886 (cert requested), 4887 (cert issued), 4888 (cert denied), 4890 (CA settings changed).","Use Operations → Event Logs in this tool to query multiple servers simultaneously.","Escalate any Event ID 6 (unexpected shutdown) or 22 (CRL publish failure) immediately."},
             new[]{("MS Docs — ADCS Audit Event IDs","https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/audit-active-directory-certificate-services"),("MS Docs — Security Audit Policy for AD CS","https://learn.microsoft.com/en-us/windows/security/threat-protection/auditing/audit-certification-services"),("NSA ADCS Security Guide (CISA)","https://media.defense.gov/2023/Nov/20/2003337225/-1/-1/0/DETECTING_AND_MITIGATING_AD_CS.PDF")}),
            ("Monitor Certificates Approaching Expiry","High",
             "Expired certificates cause sudden service outages — web server TLS failures, VPN disconnects, failed code signing, and smart-card logon breakdowns. " +
             "Proactive daily monitoring allows renewals to be scheduled without emergency change requests.",
             new[]{"Open Operations → EoL Certs and click 'Fetch Expiring Certs'.","Review certificates expiring within 7 days (red) — initiate emergency renewal if required.","Review certificates expiring within 30 days — schedule renewal via change management.","Use 'Email cert owner' to notify the certificate holder and relevant teams.","Confirm that auto-enrollment is functioning for machine and user certificates — check GPO and Autoenrollment event logs (Event ID 13, 64, 65).","Check the CA certificate itself — alert immediately if the CA cert expires within 90 days."},
             new[]{("MS Docs — Certificate Renewal","https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/certificate-renewal-overview"),("MS Docs — Configure Autoenrollment","https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/configure-client-certificate-autoenrollment"),("SANS Reading Room — PKI Monitoring Best Practices","https://www.sans.org/reading-room/")}),
            ("Verify CA Database Size and Growth","Medium",
             "The ADCS certificate database is an ESE (Extensible Storage Engine) database. Uncontrolled growth degrades CA performance and can eventually fill the disk, " +
             "causing the CA service to stop. Daily monitoring ensures the cleanup scheduled task is working correctly.",
             new[]{"Check the CA database file size: %SystemRoot%\\System32\\CertLog\\<CAName>.edb","Compare today's size with the previous day — alert if growth exceeds expected rate.","Verify the 'Cleanup' scheduled task ran successfully overnight (Operations → Scheduled Tasks).","If the database is above your defined threshold (e.g., 5 GB), schedule a defragmentation during a maintenance window.","Run: certutil -view -restrict 'disposition=20' -out 'requestid' | measure-object to count active certs.","Archive or delete expired/failed request records beyond the retention policy using the Cleanup task."},
             new[]{("MS Docs — Maintain the CA Database","https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/active-directory-certificate-services-overview"),("TechNet — ADCS Database Maintenance","https://techcommunity.microsoft.com/t5/ask-the-directory-services-team/"),("MS Docs — certutil -defrag","https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/certutil#-defrag")}),
            ("Confirm Backup Completed Successfully","Critical",
             "A CA without a recent backup cannot be recovered in a disaster. The CA private key, database, and configuration must all be included. Daily confirmation " +
             "that the backup job succeeded is non-negotiable for any production PKI.",
             new[]{"Check the 'Backup' scheduled task last-run result in Operations → Scheduled Tasks.","Verify the backup destination contains today's backup files (or last night's, for overnight jobs).","Confirm the backup includes: CA database (.edb + logs), CA certificate and private key, registry export (HKLM\\SYSTEM\\CurrentControlSet\\Services\\CertSvc).","Test restore procedures quarterly — a backup that cannot be restored is not a backup.","Ensure backup media is stored off-site or in a separate failure domain from the CA server.","Alert immediately if the backup job fails — do not let more than 24 hours pass without a successful backup."},
             new[]{("MS Docs — Back Up and Restore the Certification Authority","https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/backup-and-restore-certificate-authority"),("MS Docs — certutil -backup","https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/certutil#-backup"),("NIST SP 800-57 — Key Backup and Recovery","https://csrc.nist.gov/publications/detail/sp/800-57-part-1/rev-5/final")}),
            ("Review PKI Health Assessment Findings","Medium",
             "Run a full assessment scan at least once per day during business hours so that new misconfigurations, ESC vulnerabilities, or compliance drift are detected quickly. " +
             "This is especially important after any Active Directory, Group Policy, or certificate template change.",
             new[]{"Navigate to Assessment → Overview and click 'Run Assessment'.","Review any new Critical or High severity findings compared to the previous run.","Prioritise findings by severity — Critical findings must have a remediation plan within 24 hours.","Check Assessment → ADDS → Certificate Templates for any newly published or modified templates.","Review Assessment → ADDS → NTAuthCertificates for unexpected additions.","Document new findings in the Accepted Risk register if they are known and accepted.","Re-run affected controls after remediation to confirm the finding is resolved."},
             new[]{("SpecterOps — Certified Pre-Owned (ESC techniques)","https://specterops.io/assets/resources/Certified_Pre-Owned.pdf"),("CISA — Detecting and Mitigating AD CS Vulnerabilities","https://media.defense.gov/2023/Nov/20/2003337225/-1/-1/0/DETECTING_AND_MITIGATING_AD_CS.PDF"),("MS Docs — AD CS Security Best Practices","https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/active-directory-certificate-services-overview")}),
        };


            // ── priority colours
            var clrCritical = Color.FromArgb(180, 30, 30);
            // Amber badge colour for "High" tasks.
            var clrHigh = Color.FromArgb(190, 100, 0);
            // Olive badge colour for every priority that is neither "Critical" nor "High".
            var clrMedium = Color.FromArgb(100, 120, 0);

            // Colour of the 1 px card outline drawn in the Paint handler.
            var clrCardBdr = Color.FromArgb(200, 210, 235);
            // Card background, a slightly tinted shade distinct from ClrBackground.
            var clrCardBg = Color.FromArgb(244, 247, 255);

            // Running 1-based card number shown in each card's corner.
            int num = 0;
            foreach (var task in Tasks)
            {
                // Incremented before use, so the first card reads 01.
                num++;

                // ── Card panel (initial width placeholder; resized below)
                var card = new Panel
                {
                    Width = Math.Max(400, scroll.ClientSize.Width - 40),
                    BackColor = clrCardBg,
                    Margin = new Padding(0, 0, 0, 12)
                };
                // Draws the card border on every repaint, because a Panel has no coloured border
                // of its own.
                card.Paint += (s, e) => {
                    var p = s as Panel;
                    // Width - 1 and Height - 1 keep the right and bottom edges of the rectangle
                    // inside the client area, so they are not clipped.
                    e.Graphics.DrawRectangle(new Pen(clrCardBdr), 0, 0, p.Width - 1, p.Height - 1);
                };

                // Exact, case-sensitive match. Any other value, such as "Medium" or a misspelling,
                // falls through to the medium colour.
                var clrPriority = task.Item2 == "Critical" ? clrCritical : task.Item2 == "High" ? clrHigh : clrMedium;

                // D2 pads to two digits, so 1 becomes "01" and 10 stays "10".
                var lblNum = new Label { Text = $"{num:D2}", Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(130, 140, 170), AutoSize = false, Size = new Size(28, 22) };
                // Fixed-size badge with centred text, so badges line up across cards whatever the
                // priority word.
                var lblPriority = new Label { Text = task.Item2, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = Color.White, BackColor = clrPriority, TextAlign = ContentAlignment.MiddleCenter, AutoSize = false, Size = new Size(72, 20) };
                // AutoSize is off so LayoutCard controls the width. The title keeps the default
                // label height and does not wrap.
                var lblTitle = new Label { Text = task.Item1, Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(20, 40, 100), AutoSize = false };
                // AutoSize is off because LayoutCard measures the wrapped height and sets it
                // explicitly.
                var lblDesc = new Label { Text = task.Item3, Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(50, 60, 80), AutoSize = false };

                // The header is AutoSize, so its Height is already valid when LayoutCard reads it
                // to advance y.
                var lblStepsHdr = new Label { Text = "Checklist:", AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(40, 60, 120) };
                // Step labels are kept in a list so LayoutCard can stack them in checklist order.
                var stepControls = new System.Collections.Generic.List<Label>();
                int stepNum = 0;
                foreach (string step in task.Item4)
                {
                    // The step number is baked into the label text, not drawn separately.
                    stepNum++;
                    // Local name s shadows nothing here, because the Paint lambda's s is scoped to
                    // that lambda.
                    var s = new Label { Text = $"  {stepNum}.  {step}", Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(40, 50, 70), AutoSize = false };
                    stepControls.Add(s);
                }

                // Same AutoSize rule as the checklist header, so its height can be read during
                // layout.
                var lblRefsHdr = new Label { Text = "References:", AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(40, 60, 120) };
                var refControls = new System.Collections.Generic.List<LinkLabel>();
                // Deconstructs each (name, url) reference pair.
                foreach (var (name, url) in task.Item5)
                {
                    // The click handler closes over this per-iteration copy, so each link opens
                    // its own URL.
                    var linkUrl = url;
                    // No link areas are set, so the whole label text acts as the link.
                    var lbl = new LinkLabel { Text = $"  ↗  {name}", Font = new Font("Segoe UI", 8f), LinkColor = Color.FromArgb(30, 80, 180), AutoSize = false };
                    // UseShellExecute is set explicitly because its default is false on .NET Core.
                    // There, a URL given as FileName cannot be started as a process, whereas the
                    // shell opens it with the default handler.
                    lbl.LinkClicked += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = linkUrl, UseShellExecute = true });
                    refControls.Add(lbl);
                }

                // Add all controls
                card.Controls.Add(lblNum);
                // Add order sets z-order only; LayoutCard assigns every position itself.
                card.Controls.Add(lblPriority);
                card.Controls.Add(lblTitle);
                card.Controls.Add(lblDesc);
                card.Controls.Add(lblStepsHdr);
                // AddRange takes Control[], hence the Cast before ToArray.
                card.Controls.AddRange(stepControls.Cast<Control>().ToArray());
                card.Controls.Add(lblRefsHdr);
                card.Controls.AddRange(refControls.Cast<Control>().ToArray());

                // — layout routine for this card
                void LayoutCard()
                {
                    // Outer margin around the card content and the extra space below the last
                    // line.
                    const int pad = 14;
                    // Vertical gap between consecutive stacked labels.
                    const int innerPad = 6;
                    // Content width is the card width minus both pads (28), the scrollbar width
                    // and 4. For example, a 939 px card with a 17 px scrollbar gives 939 - 28 - 21
                    // = 890.
                    int cw = card.Width - (pad * 2) - (SystemInformation.VerticalScrollBarWidth + 4);
                    // Floor for very narrow cards; it also changes the card width set at the end
                    // of this routine.
                    if (cw < 200) cw = 200;

                    // Header row: number at x=14 nudged down 2 px, badge at 48, title at 128.
                    lblNum.Location = new Point(pad, pad + 2);
                    lblPriority.Location = new Point(pad + 34, pad);
                    lblTitle.Location = new Point(pad + 34 + 80, pad);
                    // The title takes the rest of the row; with cw 890 that is 890 - 128 = 762.
                    lblTitle.Width = cw - (pad + 34 + 80);

                    // Content starts 32 px below the header row, which clears the 22 px number and
                    // 20 px badge.
                    int y = pad + 32;
                    // wrap long description
                    lblDesc.Width = cw;
                    // A width bound of cw with unbounded height and WordBreak returns the wrapped
                    // text height at that width.
                    var descSize = TextRenderer.MeasureText(lblDesc.Text, lblDesc.Font, new Size(cw, int.MaxValue), TextFormatFlags.WordBreak);
                    // Adds 4 px so the last line is not clipped, with a minimum height of 20.
                    lblDesc.Height = Math.Max(20, descSize.Height + 4);
                    lblDesc.Location = new Point(pad, y);
                    // Each block advances y by its own height plus the gap, so blocks never
                    // overlap.
                    y += lblDesc.Height + innerPad;

                    lblStepsHdr.Location = new Point(pad, y);
                    // Uses the AutoSize height the header already computed.
                    y += lblStepsHdr.Height + innerPad;

                    // Steps are measured and stacked one by one with the same wrap rule as the
                    // description.
                    foreach (var stepLbl in stepControls)
                    {
                        stepLbl.Width = cw;
                        var size = TextRenderer.MeasureText(stepLbl.Text, stepLbl.Font, new Size(cw, int.MaxValue), TextFormatFlags.WordBreak);
                        stepLbl.Height = Math.Max(20, size.Height + 4);
                        stepLbl.Location = new Point(pad, y);
                        y += stepLbl.Height + innerPad;
                    }

                    // The references header sits directly under the last checklist step.
                    lblRefsHdr.Location = new Point(pad, y);
                    y += lblRefsHdr.Height + innerPad;

                    // Reference links follow the same stacking rule as the steps.
                    foreach (var refLbl in refControls)
                    {
                        refLbl.Width = cw;
                        // NoPadding is added here only, so link heights are measured slightly
                        // tighter than steps before the 4 px allowance.
                        var size = TextRenderer.MeasureText(refLbl.Text, refLbl.Font, new Size(cw, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                        refLbl.Height = Math.Max(20, size.Height + 4);
                        refLbl.Location = new Point(pad, y);
                        y += refLbl.Height + innerPad;
                    }

                    // Extra paddings
                    y += pad;

                    // -- Setting size explicitly prevents the partial/broken layout
                    card.Height = y;
                    // Reverses the width formula above, so the width is unchanged unless cw was
                    // clamped. A clamp widens the card to 200 + 28 + 21 = 249 with a 17 px
                    // scrollbar. Changing the size raises Resize and re-enters LayoutCard; the
                    // nested call computes the same sizes, so no further Resize follows.
                    card.Width = cw + (pad * 2) + (SystemInformation.VerticalScrollBarWidth + 4);
                }

                // Initial layout and subsequent re-layouts on resize
                LayoutCard();
                // Any later size change of this card re-wraps its text and recomputes its height.
                card.Resize += (_, _) => LayoutCard();

                // Cards stack top-down, separated by their 12 px bottom margin.
                flow.Controls.Add(card);
            }

            // The footer uses the same build-time width rule as the cards. Its height is set by
            // the measurement below, since Label AutoSize is off by default.
            var footer = new Label
            {
                Text = "These tasks represent industry best-practice recommendations for ADCS environments. Adapt frequency and thresholds to your organisation's risk posture and SLAs. Consult the referenced documentation for authoritative guidance.",
                Width = Math.Max(400, scroll.ClientSize.Width - 40),
                Font = new Font("Segoe UI", 8f, FontStyle.Italic),
                ForeColor = Color.FromArgb(120, 130, 150),
                Margin = new Padding(0, 4, 0, 0)
            };
            {
                // The braces only scope the local size variable. The text is wrapped at the footer
                // width with unbounded height.
                var size = TextRenderer.MeasureText(footer.Text, footer.Font, new Size(footer.Width, int.MaxValue), TextFormatFlags.WordBreak);
                // Unlike the cards there is no 20 px minimum, only the 4 px allowance.
                footer.Height = size.Height + 4;
            }
            // Added after the loop, so it always sits under the last card.
            flow.Controls.Add(footer);

            // Added first, so it docks last and fills the space the top bar leaves.
            tab.Controls.Add(scroll);
            // Added last, so it docks first and claims the top 52 px.
            tab.Controls.Add(topBar);
            // The caller owns the returned panel and decides where it is placed.
            return tab;
        }
    }
}
