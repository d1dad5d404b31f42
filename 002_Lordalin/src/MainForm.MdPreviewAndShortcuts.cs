/*
 * Turns a Markdown file into styled text in a RichTextBox, checks a Word document for keywords
 * from the nine RFC 3647 topics, and builds the Shortcuts tab of launch tiles. Each tile is a
 * panel whose click, and its child labels' clicks, run one action: LaunchMsc, LaunchIisManager or
 * ShowCaLaunchDialog. The launch helpers report success or failure on _statusLabel and do not
 * throw. The CA dialog reads _caList, so it only offers CAs once the initial data load has filled
 * that list. Tiles for optional consoles appear only when their files exist in the system folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Lordalin.Models;
using Lordalin.Services;
using Word = DocumentFormat.OpenXml.Wordprocessing;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ── Preview Populator ──────────────────────────────────────────────────

        private static void PopulateMdPreview(RichTextBox rtf, string filePath)
        {
            // Clears first so a repeated preview replaces the earlier text instead of appending to
            // it.
            rtf.Clear();
            try
            {
                // The whole file is read before anything is styled, so a missing or locked file
                // goes straight to the catch block with an empty box.
                var lines = File.ReadAllLines(filePath);
                bool inCodeBlock = false;

                foreach (var rawLine in lines)
                {
                    // Only trailing carriage returns are stripped; leading spaces are kept because
                    // the nested-bullet test below depends on them.
                    var line = rawLine.TrimEnd('\r');

                    // A fence line only flips the mode and is not shown, so any language tag after
                    // the backticks is dropped; an unclosed fence renders the rest of the file as
                    // code.
                    if (line.StartsWith("```"))
                    { inCodeBlock = !inCodeBlock; continue; }

                    // Inside a fence no other rule runs, so headings and bullets there show their
                    // raw markers.
                    if (inCodeBlock)
                    {
                        // The Selection properties style the text appended next, so they are set
                        // before each AppendText.
                        rtf.SelectionFont = new Font("Courier New", 8.5f);
                        rtf.SelectionColor = Color.FromArgb(30, 100, 60);
                        rtf.SelectionIndent = 24;
                        rtf.AppendText(line + "\n");
                        // Resets the indent so the next line does not inherit the code indent.
                        rtf.SelectionIndent = 0;
                        continue;
                    }

                    // Each heading test needs a space after its hashes, so "# " never matches "##
                    // x" (its second character is '#') and "#tag" falls through to body text; "#
                    // Intro" renders as "Intro".
                    if (line.StartsWith("# "))
                    {
                        rtf.SelectionFont = new Font("Segoe UI", 13f, FontStyle.Bold);
                        rtf.SelectionColor = Color.FromArgb(25, 70, 155);
                        rtf.AppendText(line[2..] + "\n");
                        // The 3-point font makes the 72-character rule a thin separator under the
                        // top heading.
                        rtf.SelectionFont = new Font("Segoe UI", 3f);
                        rtf.SelectionColor = Color.FromArgb(180, 200, 230);
                        rtf.AppendText(new string('─', 72) + "\n");
                        continue;
                    }
                    if (line.StartsWith("## "))
                    {
                        rtf.SelectionFont = new Font("Segoe UI", 10f, FontStyle.Bold);
                        rtf.SelectionColor = Color.FromArgb(45, 95, 175);
                        // The leading newline puts an extra gap above each second-level heading.
                        rtf.AppendText("\n" + line[3..] + "\n");
                        continue;
                    }
                    if (line.StartsWith("### "))
                    {
                        rtf.SelectionFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);
                        rtf.SelectionColor = Color.FromArgb(60, 80, 140);
                        rtf.AppendText(line[4..] + "\n");
                        continue;
                    }
                    if (line.StartsWith("#### "))
                    {
                        rtf.SelectionFont = new Font("Segoe UI", 9f, FontStyle.Bold);
                        rtf.SelectionColor = Color.FromArgb(80, 100, 160);
                        rtf.AppendText(line[5..] + "\n");
                        continue;
                    }
                    // Only a marker at column 0 counts as a top-level bullet; line[2..] drops it,
                    // so "- item" becomes "• item" with wrapped lines hanging 18 pixels in.
                    if (line.StartsWith("- ") || line.StartsWith("* "))
                    {
                        rtf.SelectionFont = new Font("Segoe UI", 9.5f); rtf.SelectionColor = Color.FromArgb(40, 40, 60);
                        rtf.SelectionIndent = 0; rtf.SelectionHangingIndent = 18;
                        rtf.AppendText("• " + line[2..] + "\n");
                        rtf.SelectionIndent = 0; rtf.SelectionHangingIndent = 0;
                        continue;
                    }
                    // Nested bullets need exactly two leading spaces; line[4..] drops the spaces
                    // and marker, so "  * sub" becomes "  • sub" indented 32 pixels.
                    if (line.StartsWith("  - ") || line.StartsWith("  * "))
                    {
                        rtf.SelectionFont = new Font("Segoe UI", 9.5f); rtf.SelectionColor = Color.FromArgb(50, 50, 70);
                        rtf.SelectionIndent = 32; rtf.SelectionHangingIndent = -16;
                        rtf.AppendText("  • " + line[4..] + "\n");
                        rtf.SelectionIndent = 0; rtf.SelectionHangingIndent = 0;
                        continue;
                    }
                    // Block quotes lose their "> " and render italic, indented 16 pixels.
                    if (line.StartsWith("> "))
                    {
                        rtf.SelectionFont = new Font("Segoe UI", 9.5f, FontStyle.Italic);
                        rtf.SelectionColor = Color.FromArgb(90, 100, 120);
                        rtf.SelectionIndent = 16;
                        rtf.AppendText(line[2..] + "\n");
                        rtf.SelectionIndent = 0;
                        continue;
                    }
                    // Lines that are empty or only whitespace become one blank line, which keeps
                    // the paragraph breaks.
                    if (string.IsNullOrWhiteSpace(line)) { rtf.AppendText("\n"); continue; }

                    // Everything else is body text; inline markup such as bold, links or backtick
                    // spans is shown literally.
                    rtf.SelectionFont = new Font("Segoe UI", 9.5f);
                    rtf.SelectionColor = Color.FromArgb(40, 40, 60);
                    rtf.AppendText(line + "\n");
                }
            }
            catch (Exception ex)
            {
                // Clears any partly rendered output so only the error message remains, in dark
                // red.
                rtf.Clear();
                rtf.SelectionFont = new Font("Segoe UI", 9.5f, FontStyle.Italic);
                rtf.SelectionColor = Color.FromArgb(140, 40, 40);
                rtf.AppendText("Preview error: " + ex.Message);
            }
        }

        // ── Document Validators ────────────────────────────────────────────────

        private static string DocValidateRfc3647(string filePath, bool isCps)
        {
            // Reports its outcome as a user-facing message string; exceptions are turned into text
            // as well, so callers never get a throw.
            try
            {
                // Opens the package read-only, so the check cannot change the file.
                using var doc = WordprocessingDocument.Open(filePath, false);
                var body = doc.MainDocumentPart?.Document?.Body;
                // A package without a main part or body yields a message instead of a null
                // dereference.
                if (body == null) return "Cannot read document structure.";
                // Text from every paragraph, tables included, is joined with spaces so words from
                // adjacent paragraphs do not run together and form false matches.
                var allText = string.Join(" ", body.Descendants<Word.Paragraph>().Select(p => p.InnerText));
                // A topic counts as present when any one of its keywords appears anywhere in the
                // text; headings and section order are not checked.
                var required = new (string Label, string[] Keywords)[] {
                    ("1. Introduction",            new[]{"introduction","overview"}),
                    ("2. Publication & Repository", new[]{"publication","repository"}),
                    ("3. Identification & Authentication", new[]{"identification","authentication"}),
                    ("4. Certificate Life-Cycle",  new[]{"life-cycle","lifecycle","certificate life","operational requirement"}),
                    ("5. Facility & Management Controls", new[]{"facility","physical","management control","personnel"}),
                    ("6. Technical Security Controls", new[]{"technical security","key management","cryptographic"}),
                    ("7. Certificate Profiles",     new[]{"certificate profile","crl profile","certificate format"}),
                    ("8. Compliance Audit",          new[]{"compliance","audit","assessment"}),
                    ("9. Other Business & Legal",   new[]{"business","legal","liability"}),
                };
                // Matching is a case-insensitive substring test, so "Audit" or "noncompliance"
                // satisfies topic 8 and "physically" satisfies topic 5.
                var missing = required.Where(r => !r.Keywords.Any(kw => allText.Contains(kw, StringComparison.OrdinalIgnoreCase))).Select(r => r.Label).ToList();
                // isCps changes only the wording of the result; CP and CPS use the same keyword
                // list.
                var docType = isCps ? "CPS" : "CP";
                if (missing.Count == 0) return $"✅ This {docType} document appears to contain all 9 RFC 3647 section topics.";
                return $"⚠ The following RFC 3647 sections were not detected:\n\n" + string.Join("\n", missing) +
                       "\n\nNote: Section titles may use alternate terminology. Review manually to confirm compliance.";
            }
            catch (Exception ex) { return "Cannot validate document: " + ex.Message; }
        }

        // ── Tab 4: Shortcuts ───────────────────────────────────────────────────

        private TabPage BuildTabShortcuts()
        {
            // The tab holds a fixed title strip and a wrapping, scrolling area of 230×130 tiles.
            var tab = new TabPage("  ↻  Shortcuts  ");
            tab.BackColor = ClrBackground;
            tab.Padding = new Padding(0);

            var titlePanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 48,
                BackColor = Color.FromArgb(230, 236, 248)
            };
            var titleLbl = new Label
            {
                Text = "PKI Tools",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 10f, FontStyle.Regular),
                ForeColor = Color.FromArgb(80, 100, 140),
                Padding = new Padding(8, 0, 0, 0)
            };
            titlePanel.Controls.Add(titleLbl);

            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24),
                AutoScroll = true,
                BackColor = ClrBackground
            };

            // ── MSC tiles ──────────────────────────────────────────────────
            flow.Controls.Add(MakeShortcutTile("🖥", "Local Computer Cert Store", "certlm.msc",
                () => LaunchMsc("certlm.msc")));

            flow.Controls.Add(MakeShortcutTile("👤", "Local User Cert Store", "certmgr.msc",
                () => LaunchMsc("certmgr.msc")));

            // This tile opens a CA picker instead of launching a console straight away.
            flow.Controls.Add(MakeShortcutTile("🏛", "Certification Authority", "certsrv.msc — choose a CA",
                ShowCaLaunchDialog));

            // Optional consoles get a tile only when their .msc file is in the system folder;
            // certlm, certmgr and pkiview are added unconditionally.
            if (MscExists("certtmpl.msc"))
                flow.Controls.Add(MakeShortcutTile("📋", "Template Manager", "certtmpl.msc",
                    () => LaunchMsc("certtmpl.msc")));

            flow.Controls.Add(MakeShortcutTile("🌐", "PKI View", "pkiview.msc",
                () => LaunchMsc("pkiview.msc")));

            if (MscExists("gpmc.msc"))
                flow.Controls.Add(MakeShortcutTile("🗂", "Group Policy Management", "gpmc.msc",
                    () => LaunchMsc("gpmc.msc")));

            // ── Other — only when applicable ───────────────────────────────
            if (IisManagerExists())
                flow.Controls.Add(MakeShortcutTile("🌍", "IIS Manager", "inetmgr.exe",
                    () => LaunchIisManager()));

            // The Fill panel is added before the Top panel so the title docks first and the flow
            // area takes the remaining space instead of lying under the title.
            tab.Controls.Add(flow);
            tab.Controls.Add(titlePanel);
            return tab;
        }

        /// <summary>
        /// Builds one clickable tile: icon, bold title and grey description on a white panel with
        /// hover and press colours, running action on click.
        /// </summary>
        private Panel MakeShortcutTile(string icon, string title, string description, Action action)
        {
            var tile = new Panel
            {
                Size = new Size(230, 130),
                Margin = new Padding(10),
                BackColor = Color.White,
                Cursor = Cursors.Hand
            };
            // The border is drawn in Paint because a Panel has no coloured border setting.
            tile.Paint += (s, e) => ControlPaint.DrawBorder(e.Graphics, tile.ClientRectangle,
                Color.FromArgb(180, 195, 225), ButtonBorderStyle.Solid);

            var iconLbl = new Label
            {
                Text = icon,
                Font = new Font("Segoe UI", 20f),
                Location = new Point(14, 12),
                AutoSize = true,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            var titleLbl = new Label
            {
                Text = title,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 60, 120),
                Location = new Point(14, 64),
                Size = new Size(202, 22),
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            var descLbl = new Label
            {
                Text = description,
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.Gray,
                Location = new Point(14, 88),
                Size = new Size(202, 32),
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };

            tile.Controls.AddRange(new Control[] { iconLbl, titleLbl, descLbl });

            var normal = Color.White;
            var hover = Color.FromArgb(235, 242, 255);
            var press = Color.FromArgb(210, 225, 250);

            // Moving from the tile onto a label fires the tile's MouseLeave and then the label's
            // MouseEnter, which restores the hover colour.
            tile.MouseEnter += (_, _) => tile.BackColor = hover;
            tile.MouseLeave += (_, _) => tile.BackColor = normal;
            tile.MouseDown += (_, _) => tile.BackColor = press;
            tile.MouseUp += (_, _) => tile.BackColor = hover;
            // Any exception from action is raised inside this handler, which is why the launch
            // helpers catch their own.
            tile.Click += (_, _) => action();

            // The labels cover most of the tile and receive mouse events themselves, so they get
            // the same handlers; without these, clicking the icon or text would do nothing.
            foreach (Control child in tile.Controls)
            {
                child.MouseEnter += (_, _) => tile.BackColor = hover;
                child.MouseLeave += (_, _) => tile.BackColor = normal;
                child.MouseDown += (_, _) => tile.BackColor = press;
                child.MouseUp += (_, _) => tile.BackColor = hover;
                child.Click += (_, _) => action();
            }

            return tile;
        }

        /// <summary>
        /// Returns true while _healthData is empty, and otherwise when any CA lists an http or
        /// https URL among its CDP or stamped CDP URLs. For example, a CA with only LDAP URLs gives
        /// false unless another CA has an http one.
        /// </summary>
        private bool HasHttpCdpUrls() =>
            _healthData.Count == 0 ||
            _healthData.Any(h =>
                h.CDPUrls.Concat(h.StampedCDPUrls)
                         .Any(u => u.Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                                   u.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)));

        // ── Running-platform helpers ──────────────────────────────────────────
        private static bool MscExists(string mscName) =>
            File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), mscName));

        /// <summary>
        /// Checks the same System32\inetsrv path that LaunchIisManager starts, so the IIS tile
        /// appears only when its target is present.
        /// </summary>
        private static bool IisManagerExists() =>
            File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                                     "inetsrv", "InetMgr.exe"));

        /// <summary>
        /// UseShellExecute lets the shell resolve a bare .msc name through its file association; a
        /// failure is written to the status label instead of being thrown.
        /// </summary>
        private void LaunchMsc(string msc)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = msc, UseShellExecute = true });
                _statusLabel.Text = $"Launched {msc}.";
            }
            catch (Exception ex) { _statusLabel.Text = $"Failed to launch {msc}: {ex.Message}"; }
        }

        private void LaunchIisManager()
        {
            try
            {
                // Builds the same path that IisManagerExists checked when the tab was built.
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                                        "inetsrv", "InetMgr.exe");
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                _statusLabel.Text = "Launched IIS Manager.";
            }
            catch (Exception ex) { _statusLabel.Text = $"Failed to launch IIS Manager: {ex.Message}"; }
        }

        private void ShowCaLaunchDialog()
        {
            // Only CAs with a non-blank CAConfig are offered; list entry i maps to this filtered
            // list, not to _caList.
            var activeCAs = _caList.Where(ca => !string.IsNullOrWhiteSpace(ca.CAConfig)).ToList();

            // With nothing loaded yet the user gets a notice and no dialog is built.
            if (activeCAs.Count == 0)
            {
                MessageBox.Show("No active CA information available yet — please wait for the initial data load to complete.",
                    "No CAs Found", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var dlg = new Form
            {
                Text = "Launch Certification Authority",
                Size = new Size(420, 330),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                Font = new Font("Segoe UI", 9f),
                BackColor = ClrBackground
            };

            var lbl = new Label
            {
                Text = "Select a CA to connect to:",
                Location = new Point(16, 16),
                Size = new Size(376, 20),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 60, 120)
            };

            var lst = new ListBox
            {
                Location = new Point(16, 44),
                Size = new Size(376, 196),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9.5f)
            };
            // "All CAs" sits at index 0, which shifts each CA entry up by one: entry 2 is
            // activeCAs[1].
            lst.Items.Add("All CAs");
            foreach (var ca in activeCAs)
                lst.Items.Add($"{ca.CAName}  ({ca.ServerName})");
            // Preselecting "All CAs" means Launch works without the user choosing an entry.
            lst.SelectedIndex = 0;

            var btnLaunch = new Button
            {
                Text = "Launch",
                Location = new Point(236, 256),
                Size = new Size(72, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = ClrBtnGreen,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            btnLaunch.FlatAppearance.BorderSize = 0;
            btnLaunch.Click += (_, _) =>
            {
                int idx = lst.SelectedIndex;
                // An index of -1 (no selection) is treated the same as "All CAs".
                if (idx <= 0)
                {
                    // All CAs — launch one instance per active CA
                    int launched = 0;
                    foreach (var ca in activeCAs)
                    {
                        // Uri.CheckHostName returns Unknown for names that are not DNS names or IP
                        // addresses, such as ones with spaces or quotes, so those CAs are skipped
                        // before reaching the mmc argument string.
                        if (Uri.CheckHostName(ca.ServerName) == UriHostNameType.Unknown)
                        {
                            _statusLabel.Text = $"Launch failed for {ca.ServerName}: invalid server name.";
                            continue;
                        }
                        try
                        {
                            // The /computer switch makes the certsrv console connect to that
                            // server instead of the local machine.
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = "mmc.exe",
                                Arguments = $"certsrv.msc /computer:{ca.ServerName}",
                                UseShellExecute = true
                            });
                            launched++;
                        }
                        catch (Exception ex)
                        {
                            // Each failure overwrites the status label, so only the last one stays
                            // visible unless the summary below replaces it.
                            _statusLabel.Text = $"Launch failed for {ca.ServerName}: {ex.Message}";
                        }
                    }

                    // A summary replaces any earlier failure text once at least one launch
                    // succeeded: with three CAs and one failure it reads "Launched certsrv.msc for
                    // 2 CAs."
                    if (launched > 0)
                        _statusLabel.Text = $"Launched certsrv.msc for {launched} CA{(launched == 1 ? "" : "s")}.";
                }
                else
                {
                    // Subtracts one to skip the "All CAs" row.
                    var ca = activeCAs[idx - 1];
                    // The else covers the whole try block, so an invalid name never attempts a
                    // launch.
                    if (Uri.CheckHostName(ca.ServerName) == UriHostNameType.Unknown)
                        _statusLabel.Text = "Launch failed: invalid server name.";
                    else
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "mmc.exe",
                            Arguments = $"certsrv.msc /computer:{ca.ServerName}",
                            UseShellExecute = true
                        });
                        _statusLabel.Text = $"Launched certsrv.msc connected to {ca.ServerName}.";
                    }
                    catch (Exception ex) { _statusLabel.Text = $"Launch failed: {ex.Message}"; }
                }
                // The dialog closes after every Launch click, whatever the result; the outcome is
                // left on the status label.
                dlg.Close();
            };

            var btnCancel = new Button
            {
                Text = "Cancel",
                Location = new Point(316, 256),
                Size = new Size(76, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(160, 160, 160),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f)
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Click += (_, _) => dlg.Close();

            // A double-click launches the entry under the cursor, just as the Launch button does.
            lst.DoubleClick += (_, _) => btnLaunch.PerformClick();

            dlg.Controls.AddRange(new Control[] { lbl, lst, btnLaunch, btnCancel });
            // The dialog is built after the main form was themed, so dark mode has to be applied
            // to it separately.
            if (_userSettings.DarkMode) ApplyDarkModeWalk(dlg);
            // Modal with this form as owner, which CenterParent needs to centre it over the main
            // window.
            dlg.ShowDialog(this);
        }
    }
}
