/*
 * Part of the main form that manages the list of Group Policy Objects, plus a few helpers used by
 * other tabs. `SaveGpoCache` stores a scan result both in session fields and on disk.
 * `LoadGpoCache` returns the session copy first and otherwise loads the disk copy and stores it
 * back into the session fields. `MergeCollectionGposIntoList` adds PKI-related GPOs from imported
 * collections that are not already listed, updating the caller's GUID set as it goes. The rest
 * shows a full error dialog, looks up a service account's flags and delegation targets over LDAP,
 * turns those flags into text, and renders a help topic into a print preview.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security;
using System.ServiceProcess;
using System.Linq;
using System.Management; // requires: dotnet add package System.Management
using System.Drawing.Printing;
using System.DirectoryServices;

using RegistryHive = Microsoft.Win32.RegistryHive;
using RegistryView = Microsoft.Win32.RegistryView;
using DateTime = System.DateTime;
using Icon = System.Drawing.Icon;
using FileMode = System.IO.FileMode;
using Color = System.Drawing.Color;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;


namespace Lordalin
{
    public partial class MainForm : Form
    {
        /// <summary>Returns the part of a SYSVOL path up to and including \Policies,
        /// or null when the path holds no \Policies segment.</summary>
        private static string? ExtractPoliciesBase(string? sysvolPath)
        {
            // Example: "a\Policies\b" gives an idx of 1, and 1 plus the 9 characters of
            // "\Policies" cuts the result to "a\Policies".
            if (string.IsNullOrEmpty(sysvolPath)) return null;
            int idx = sysvolPath.IndexOf(@"\Policies\", StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                // A path that ends exactly at the segment has no trailing backslash, so the
                // IndexOf search misses it and this check catches it. A segment such as
                // "\PoliciesX" matches neither test and gives null.
                if (sysvolPath.EndsWith(@"\Policies", StringComparison.OrdinalIgnoreCase))
                    return sysvolPath;
                return null;
            }
            return sysvolPath.Substring(0, idx + @"\Policies".Length);
        }

        /// <summary>Directory for cached GPO data pulled from SYSVOL.</summary>
        private string GpoSysvolCacheDir
        {
            get
            {
                // Honour user-set GpoCacheDir; else gpo_cache beside the executable.
                var userCache = AuditService.GetAppKv("GpoCacheDir", "");
                // A blank or whitespace-only setting counts as unset.
                if (!string.IsNullOrWhiteSpace(userCache)) return userCache;
                return System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "gpo_cache");
            }
        }

        /// <summary>Merges GPOs from imported collections that were not found by Active Directory scan.</summary>
        private void MergeCollectionGposIntoList(ListView lsvGpoList, HashSet<string> knownGuids)
        {
            // Only GPOs carrying PKI-related settings are listed; showing every
            // collection-merged GPO (browser security, Windows Update etc.)
            // would bury the cert-related rows.
            static bool HasPkiSettings(AppliedGpoEntry gpo)
            {
                // Matching is a substring test on the lower-cased setting key, so any key segment
                // that merely begins with one of these strings also counts. A GPO with no settings
                // returns false.
                foreach (var k in gpo.Settings)
                {
                    var path = k.Key.ToLowerInvariant();
                    if (path.Contains(@"\cryptography")          ||
                        path.Contains(@"\systemcertificates")    ||
                        path.Contains(@"\smartcardcredential")   ||
                        path.Contains(@"\certprop")              ||
                        path.Contains(@"\tpm")                   ||
                        path.Contains(@"\fve")                   ||
                        path.Contains(@"\certsvc")               ||
                        path.Contains(@"\ocspsvc")               ||
                        path.Contains(@"\mscep")                 ||
                        path.Contains(@"\ces")                   ||
                        path.Contains(@"\policyservers"))
                        return true;
                }
                return false;
            }

            // With no imported collections there is nothing to merge, and the list is left
            // untouched.
            if (_importedCollections.Count == 0) return;

            // Names already in the list view are matched case-insensitively. This stops a GPO with
            // no GUID from being added again when it appears under a differently cased name.
            var existingNames = lsvGpoList.Items.Cast<ListViewItem>()
                .Select(li => li.Text)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // BeginUpdate suspends repainting while many rows are added; EndUpdate below resumes
            // it.
            lsvGpoList.BeginUpdate();
            foreach (var col in _importedCollections.Values)
            {
                foreach (var gpo in col.AppliedGpos)
                {
                    // Entries without a name cannot form a list row and are skipped.
                    if (string.IsNullOrEmpty(gpo.Name)) continue;
                    if (!HasPkiSettings(gpo)) continue;     // PKI-only filter
                    // Skip GPOs already found in AD enumeration
                    if (!string.IsNullOrEmpty(gpo.Guid) && knownGuids.Contains(gpo.Guid)) continue;
                    if (existingNames.Contains(gpo.Name)) continue;

                    // Both sets are updated at once so the same GPO appearing in a second
                    // collection is skipped. knownGuids belongs to the caller, so it sees these
                    // additions; a null GUID is recorded as "".
                    knownGuids.Add(gpo.Guid ?? "");
                    existingNames.Add(gpo.Name);

                    // Values the collection entry does not carry are passed as an empty string and
                    // zero. The info object sits in Tag so later handlers can read it from the
                    // selected row.
                    var info = new GpoService.GpoInfo(gpo.Name, gpo.Guid ?? "", "", gpo.Link ?? "", 0);
                    var item = new ListViewItem(gpo.Name) { Tag = info };
                    lsvGpoList.Items.Add(item);
                }
            }
            lsvGpoList.EndUpdate();
        }

        // ---------------------------------------------------------------------
        // GPO cache helpers
        // ---------------------------------------------------------------------

        /// <summary>Saves the GPO list to the session-only cache variable.</summary>
        private void SaveGpoCache(GpoService.GpoScanResult scanResult)
        {
            // The same list object and timestamp are used for the session copy and the disk copy,
            // so both report the same scan time.
            var freshList = scanResult.Gpos;
            _gpoCacheSession             = freshList;
            _gpoUnreachableDomainsSession = scanResult.UnreachableDomains;
            _gpoCacheTime                = DateTime.Now;
            // Also write to disk so the GPO list survives restarts.
            AuditService.SaveGpoList(freshList, _gpoCacheTime);
        }

        /// <summary>
        /// Returns the GPO list from the session cache, or falls back to the
        /// disk cache if the session cache is empty (e.g. after restart).
        /// </summary>
        private List<GpoService.GpoInfo>? LoadGpoCache(out DateTime scanTime, int maxAgeDays = 7)
        {
            // scanTime stays at DateTime.MinValue whenever null is returned, so callers can tell
            // that no cache was found.
            scanTime = DateTime.MinValue;
            // Session cache takes precedence - it is always the most recent.
            if (_gpoCacheSession != null) { scanTime = _gpoCacheTime; return _gpoCacheSession; }
            // Fall back to disk cache (survives restarts).
            var (disk, t) = AuditService.LoadGpoList(maxAgeDays);
            // The maxAgeDays limit applies only to the disk copy; a session copy is returned
            // whatever its age.
            if (disk == null) return null;
            // Storing the disk result in the session fields means later calls return it without
            // reading the disk again.
            _gpoCacheSession = disk;
            _gpoCacheTime    = t;
            scanTime         = t;
            return disk;
        }


        // -----------------------------------------------------------------
        // Error helper
        // -----------------------------------------------------------------

        /// <summary>
        /// Exception popup without truncation: the full details are shown in a
        /// scrollable read-only RichTextBox. Win32Exception messages are short
        /// and self-explanatory, so only their message is shown; any other
        /// exception is shown in full.
        /// </summary>
        private void ShowError(string context, Exception ex)
        {
            // Only the first line of the message goes to the status bar. Split always returns at
            // least one element, so an empty message yields an empty suffix instead of an error.
            _statusLabel.Text = context + ": "
                              + ex.Message.Split('\n')[0].Trim();
            // Any other exception type uses ToString, which includes the type name, inner
            // exceptions and stack trace.
            string message = ex is System.ComponentModel.Win32Exception must
                ? must.Message
                : ex.ToString();
            using (Form dlg = new Form {
                Text            = "Error — " + context,
                Size            = new Size(620, 400),
                MinimumSize     = new Size(400, 260),
                StartPosition   = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox     = false,
            })
            using (RichTextBox rtb = new RichTextBox {
                Dock       = DockStyle.Fill,
                ReadOnly   = true,
                BackColor  = SystemColors.Window,
                Font       = new Font("Consolas", 8.5f),
                Text       = message,
                ScrollBars = RichTextBoxScrollBars.Vertical,
            })
            using (Button btn = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 80, Dock = DockStyle.Bottom })
            {
                // The text box is added before the button so it fills the space that the
                // bottom-docked button leaves free.
                dlg.Controls.Add(rtb);
                dlg.Controls.Add(btn);
                // AcceptButton lets Enter close the dialog; the button's DialogResult closes it on
                // click.
                dlg.AcceptButton = btn;
                // Dark mode is applied before the dialog is shown, so it never appears with the
                // light theme first.
                if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);
                // The using blocks dispose the dialog and its controls once the modal call
                // returns.
                dlg.ShowDialog(this);
            }
        }

        // AD LDAP lookup for an account name (DOMAIN\user, user@domain, or user). Used by the
        // Service Accounts tab to resolve UAC flags, SPNs, and Kerberos delegation for accounts
        // that aren't defined on this computer (i.e. domain accounts, not local). Returns null on any
        // failure (no domain joined, LDAP unreachable, account not found).
        private static (int uac, string[] allowedToDelegateTo)? TryGetAdServiceAccountInfo(string accountName)
        {
            // Built-in service identities, application pool identities and parenthesised
            // placeholder names are rejected before any directory query.
            if (string.IsNullOrWhiteSpace(accountName)) return null;
            if (accountName.StartsWith(@"NT AUTHORITY\", StringComparison.OrdinalIgnoreCase)) return null;
            if (accountName.StartsWith(@"IIS AppPool\", StringComparison.OrdinalIgnoreCase)) return null;
            if (accountName.StartsWith("(")) return null;

            // Strip DOMAIN\ prefix or user@domain suffix.
            string sam = accountName.Contains('\\') ? accountName[(accountName.IndexOf('\\') + 1)..]
                       : accountName.Contains('@')  ? accountName[..accountName.IndexOf('@')]
                       : accountName;
            if (string.IsNullOrEmpty(sam)) return null;

            // LDAP filter escape: backslash, asterisk, parentheses, NUL per RFC 4515.
            string samEsc = sam.Replace(@"\", @"\5c").Replace("*", @"\2a").Replace("(", @"\28").Replace(")", @"\29").Replace("\0", @"\00");

            try
            {
                // RootDSE supplies the domain's default naming context, which becomes the search
                // base. If it is missing, the method returns null without searching.
                using var root = new DirectoryEntry(@"LDAP://RootDSE");
                string defaultNc = root.Properties["defaultNamingContext"].Value?.ToString() ?? "";
                if (string.IsNullOrEmpty(defaultNc)) return null;

                using var baseEntry = new DirectoryEntry($"LDAP://{defaultNc}");
                // A subtree search from the domain root finds the account in any container; only
                // the first match is used.
                using var searcher = new DirectorySearcher(baseEntry)
                {
                    Filter = $"(sAMAccountName={samEsc})",
                    SizeLimit = 1,
                    SearchScope = SearchScope.Subtree,
                };
                searcher.PropertiesToLoad.Add("userAccountControl");
                searcher.PropertiesToLoad.Add("msDS-AllowedToDelegateTo");
                var res = searcher.FindOne();
                if (res == null) return null;

                // When userAccountControl is absent the value defaults to 0x0200, which
                // DecodeUserAccountControl reports as NORMAL_ACCOUNT.
                int uac = res.Properties.Contains("userAccountControl") ? (int)res.Properties["userAccountControl"][0] : 0x0200;
                var delegates = new System.Collections.Generic.List<string>();
                if (res.Properties.Contains("msDS-AllowedToDelegateTo"))
                {
                    foreach (var v in res.Properties["msDS-AllowedToDelegateTo"])
                    {
                        var s = v?.ToString();
                        // Null and empty delegation targets are dropped, so the array holds only
                        // usable entries and is empty when the attribute is absent.
                        if (s != null && !string.IsNullOrEmpty(s)) delegates.Add(s);
                    }
                }
                return (uac, delegates.ToArray());
            }
            catch
            {
                // Every exception becomes null, including directory errors and failed casts, so
                // callers treat them all as "not found".
                return null;
            }
        }

        // Decode userAccountControl bits into a readable string list.
        private static string DecodeUserAccountControl(int uac)
        {
            // Flags are added in ascending bit order, and bits not tested here are ignored.
            // Example: 0x0202 gives "⚠ ACCOUNTDISABLE, NORMAL_ACCOUNT".
            var flags = new System.Collections.Generic.List<string>();
            if ((uac & 0x0002) != 0) flags.Add("⚠ ACCOUNTDISABLE");
            if ((uac & 0x0008) != 0) flags.Add("HOMEDIR_REQUIRED");
            if ((uac & 0x0010) != 0) flags.Add("LOCKOUT");
            if ((uac & 0x0020) != 0) flags.Add("PASSWD_NOTREQD");
            if ((uac & 0x0040) != 0) flags.Add("PASSWD_CANT_CHANGE");
            if ((uac & 0x0080) != 0) flags.Add("ENCRYPTED_TEXT_PWD_ALLOWED");
            if ((uac & 0x0200) != 0) flags.Add("NORMAL_ACCOUNT");
            if ((uac & 0x0800) != 0) flags.Add("INTERDOMAIN_TRUST_ACCOUNT");
            if ((uac & 0x1000) != 0) flags.Add("WORKSTATION_TRUST_ACCOUNT");
            if ((uac & 0x2000) != 0) flags.Add("SERVER_TRUST_ACCOUNT");
            if ((uac & 0x10000) != 0) flags.Add("DONT_EXPIRE_PASSWORD");
            if ((uac & 0x40000) != 0) flags.Add("SMARTCARD_REQUIRED");
            if ((uac & 0x80000) != 0) flags.Add("⚠ TRUSTED_FOR_DELEGATION (unconstrained)");
            if ((uac & 0x100000) != 0) flags.Add("NOT_DELEGATED");
            if ((uac & 0x200000) != 0) flags.Add("⚠ USE_DES_KEY_ONLY");
            if ((uac & 0x400000) != 0) flags.Add("⚠ DONT_REQ_PREAUTH");
            if ((uac & 0x800000) != 0) flags.Add("PASSWORD_EXPIRED");
            if ((uac & 0x1000000) != 0) flags.Add("TRUSTED_TO_AUTH_FOR_DELEGATION");
            if ((uac & 0x4000000) != 0) flags.Add("PARTIAL_SECRETS_ACCOUNT");
            // When none of the tested bits is set, the raw number is returned instead of an empty
            // string, for example 0 gives "0".
            return flags.Count > 0 ? string.Join(", ", flags) : uac.ToString();
        }

        // -----------------------------------------------------------------
        // Help topic printing
        // -----------------------------------------------------------------

        private void PrintHelpTopic(string topicName)
        {
            if (string.IsNullOrWhiteSpace(topicName)) return;

            // Printing is disabled in evaluation mode.
            if (IsEvaluationMode) { NotifyEgressBlocked(Lang.T("Printing")); return; }

            // French help comes from the Lang helper and English from GetHelpContent. Lines are
            // split on '\n' and any trailing '\r' is removed so CRLF text prints without stray
            // characters.
            string helpText = Lang.IsFrench
                ? Lordalin.Helpers.Lang.GetHelpContentFr(topicName)
                : GetHelpContent(topicName);
            string[] lines = helpText.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

            // Brand palette (dark blue)
            var clrBrand  = Color.FromArgb(25, 70, 155);
            // Dark text, muted grey for meta and footer lines, and a pale tone for the footer
            // rule.
            var clrDark   = Color.FromArgb(40, 40, 60);
            var clrMuted  = Color.FromArgb(110, 110, 130);
            var clrRule   = Color.FromArgb(180, 200, 235);

            using var fntAppName = new Font("Segoe UI", 20f, FontStyle.Bold);
            using var fntTopicH  = new Font("Segoe UI", 13f, FontStyle.Bold);
            using var fntH2      = new Font("Segoe UI", 11f, FontStyle.Bold);
            using var fntH3      = new Font("Segoe UI", 10f, FontStyle.Bold);
            using var fntBody    = new Font("Segoe UI",  9.5f);
            using var fntBullet  = new Font("Segoe UI",  9.5f);
            using var fntCode    = new Font("Courier New", 9f);
            using var fntMeta    = new Font("Segoe UI",  7.5f);

            // Margins are in the hundredths of an inch that PrintDocument uses for page bounds.
            float MarginL = 72, MarginR = 72, MarginT = 54, MarginB = 54;

            // These three values are captured by the handlers below and carry progress from one
            // page to the next.
            int pageNo = 0;
            int lineIdx = 0;
            bool skippedTitle = false;

            PrintDocument doc = new PrintDocument { DocumentName = "Lordalin Help — " + topicName };

            // The preview renders the whole document, and printing from the preview renders it
            // again. Resetting here makes each run start at page 1 and the first line.
            doc.BeginPrint += (_, _) => { pageNo = 0; lineIdx = 0; skippedTitle = false; };

            doc.PrintPage += (_, ev) =>
            {
                pageNo++;
                // The usable page size comes from the printer's page bounds on each page, so it
                // can change between printers.
                Graphics g = ev.Graphics!;
                float pw      = ev.PageBounds.Width;
                float ph      = ev.PageBounds.Height;
                float contentW = pw - MarginL - MarginR;
                float bottom   = ph - MarginB;

                using var bBrush  = new SolidBrush(clrBrand);
                using var dBrush  = new SolidBrush(clrDark);
                using var mBrush  = new SolidBrush(clrMuted);
                using var rPen    = new Pen(clrRule, 1f);
                using var bPen    = new Pen(clrBrand, 2f);

                float y = MarginT;

                // App name
                g.DrawString("BrivaRia  Lordalin", fntAppName, bBrush, MarginL, y);
                y += fntAppName.GetHeight(g) + 2;

                // Topic title
                if (pageNo == 1)
                {
                    g.DrawString(topicName, fntTopicH, bBrush, MarginL, y);
                    y += fntTopicH.GetHeight(g) + 2;
                }
                else
                {
                    g.DrawString(topicName + "  (cont.)", fntMeta, mBrush, MarginL, y);
                    y += fntMeta.GetHeight(g) + 2;
                }

                // Date + page no
                string meta = $"{(Lang.IsFrench ? "Généré le" : "Generated")}: {DateTime.Now:yyyy-MM-dd}     Page {pageNo}";
                g.DrawString(meta, fntMeta, mBrush, MarginL, y);
                y += fntMeta.GetHeight(g) + 4;

                // The brand rule separates the header from the body text.
                g.DrawLine(bPen, MarginL, y, MarginL + contentW, y);
                y += 10;

                // top2 is the lowest point body text may reach, leaving room above the bottom
                // margin for the footer.
                float top2 = bottom - fntMeta.GetHeight(g) - 6;

                while (lineIdx < lines.Length && y < top2)
                {
                    string line = lines[lineIdx];

                    // Skip title markdown on first page (already shown via topicName)
                    if (!skippedTitle && line.StartsWith("# "))
                    {
                        skippedTitle = true;
                        lineIdx++;
                        continue;
                    }

                    float lineH;

                    // "### " lines do not match here because their third character is '#', so each
                    // heading level reaches its own branch.
                    if (line.StartsWith("## "))
                    {
                        string text = line[3..];
                        // Text is measured with the content width as a wrap limit, so lineH is the
                        // height of all wrapped lines.
                        var sz = g.MeasureString(text, fntH2, (int)contentW);
                        lineH = sz.Height;
                        // Breaking without advancing lineIdx leaves this line to be drawn first on
                        // the next page.
                        if (y + lineH + 8 > top2) break;   // won't fit - push to next page
                        y += 6;
                        g.DrawString(text, fntH2, bBrush, MarginL, y);
                        y += lineH + 4;
                    }
                    else if (line.StartsWith("### "))
                    {
                        string text = line[4..];
                        var sz = g.MeasureString(text, fntH3, (int)contentW);
                        lineH = sz.Height;
                        if (y + lineH + 4 > top2) break;
                        y += 4;
                        g.DrawString(text, fntH3, bBrush, MarginL + 8, y);
                        y += lineH + 2;
                    }
                    else if (line.StartsWith("  • ") || line.StartsWith("    • "))
                    {
                        // Leading spaces are removed and the 32-point indent is applied instead,
                        // so both bullet depths line up the same.
                        string text = $"{line.TrimStart()}";
                        float indent = MarginL + 32f;
                        var sz = g.MeasureString(text, fntBullet, (int)(contentW - 32f));
                        lineH = sz.Height;
                        if (y + lineH > top2) break;
                        g.DrawString(text, fntBullet, dBrush, indent, y);
                        y += lineH + 1;
                    }
                    else if (line.StartsWith("• "))
                    {
                        var sz = g.MeasureString(line, fntBullet, (int)(contentW - 16f));
                        lineH = sz.Height;
                        if (y + lineH > top2) break;
                        g.DrawString(line, fntBullet, dBrush, MarginL + 16, y);
                        y += lineH + 1;
                    }
                    else if (line.StartsWith(' '))  // code / indented text
                    {
                        var sz = g.MeasureString(line, fntCode, (int)contentW);
                        lineH = sz.Height;
                        if (y + lineH > top2) break;
                        g.DrawString(line, fntCode, dBrush, MarginL + 8, y);
                        y += lineH + 1;
                    }
                    else if (string.IsNullOrWhiteSpace(line))
                    {
                        // Blank lines only add a small gap. They never force a page break and are
                        // consumed even at the bottom of a page.
                        y += 5;
                    }
                    else
                    {
                        var sz = g.MeasureString(line, fntBody, (int)contentW);
                        lineH = sz.Height;
                        if (y + lineH > top2) break;
                        g.DrawString(line, fntBody, dBrush, MarginL, y);
                        y += lineH + 2;
                    }

                    // Reached only when the line was drawn or skipped; every break above leaves
                    // lineIdx in place.
                    lineIdx++;
                }

                // Footer
                float fy = top2 + 2;
                // The footer rule sits just above top2 and the footer text just below, inside the
                // space kept free for it.
                g.DrawLine(rPen, MarginL, top2 - 2, MarginL + contentW, top2 - 2);
                string info = $"Lordalin  ·  {(Lang.IsFrench ? "À usage interne" : "Internal use")}  ·  © {DateTime.Now.Year} BrivaRia";
                g.DrawString(info, fntMeta, mBrush, MarginL, fy);

                // Another page is requested while lines remain, so a break in the loop carries the
                // rest of the topic forward.
                ev.HasMorePages = lineIdx < lines.Length;
            };
            try
            {
                // The print preview lets the user see the document before it is
                // sent to the printer.
                using PrintPreviewDialog preview = new PrintPreviewDialog
                {
                    Document = doc,
                    Width = 960,
                    Height = 740,
                    Text = "Print Preview — " + topicName,
                };
                // Nothing is printed until the user chooses to print from the preview; the
                // dialog's using disposes it on return.
                preview.ShowDialog(this);
            }
            finally
            {
                // Fonts are released whether the preview closes normally or throws.
                fntAppName.Dispose(); fntTopicH.Dispose(); fntH2.Dispose();
                fntH3.Dispose(); fntBody.Dispose(); fntBullet.Dispose();
                fntCode.Dispose(); fntMeta.Dispose();
            }
        }
    }
}
