/*
 * Builds and saves the event-logging settings and lays out the tile navigation of the settings
 * view. BuildSiemForm rebuilds the provider input panel from the settings object reached through
 * gjy.gcc.fzg._settings. OnSiemProviderChanged calls it whenever the provider combo changes.
 * OnSaveEventLogging later reads back only the input fields that the last build created, because
 * each build first nulls all of them. OnBetaSearchChanged filters the top-level cards and adds
 * temporary child tiles, and BuildHubCards lays out one hub's child tiles; both read the
 * innerSections and sectionParent tables, while RefreshPrimaryDbSelection syncs the primary
 * database checkboxes and migrate buttons with the saved settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Lordalin.Services;
using Lordalin.Helpers;
using Lordalin.Models;

namespace Lordalin
{
    public partial class MainForm : Form
    {
    private sealed partial class AppSettingsSectionScope
    {
        /// <summary>
        /// Replaces everything in pnlSiemForm with the rows for one provider, prefilled from the
        /// saved settings. Only the fields that provider uses are recreated. The rest stay null,
        /// and OnSaveEventLogging relies on that null to leave the matching settings untouched.
        /// Names are matched exactly and case-sensitively, so an unknown name falls to default and
        /// leaves the panel empty.
        /// </summary>
        internal void BuildSiemForm(string provider)
        {
            this.pnlSiemForm.Controls.Clear();
            // Every input reference is reset here; otherwise, after switching from QRadar to
            // Splunk, a save would still read the discarded port, protocol and format controls.
            this.txtSiemIndex = null;
            this.txtSiemLogType = null;
            this.txtSiemToken = null;
            this.txtSiemSecondary = null;
            this.txtSiemEndpoint = null;
            this.nudSiemPort = null;
            this.cmbSiemProto = null;
            this.cmbSiemFormat = null;
            // num is the y offset of the current row, and each row advances it by 60, so Splunk's
            // four rows sit at 0, 60, 120 and 180.
            int num = 0;
            switch (provider)
            {
                // Only a notice label is added, so every input field stays null and a save writes
                // no SIEM connection values.
                case "None":
                    this.pnlSiemForm.Controls.Add(new Label
                    {
                        Text = "SIEM forwarding is disabled. The Lordalin audit DB and (if enabled above) the Windows Event Log remain unaffected.",
                        AutoSize = false,
                        Size = new Size(700, 40),
                        Location = new Point(0, 0),
                        Font = new Font("Segoe UI", 9f, FontStyle.Italic),
                        ForeColor = Color.FromArgb(110, 110, 130)
                    });
                    return;

                case "Splunk":
                    this.pnlSiemForm.Controls.Add(MainForm.MakeFieldLabel("HEC URL:", num));
                    // The final argument is true only for the token and key boxes in this method;
                    // widths are 460 for URLs, 320 or 380 for secrets and 240 for short names.
                    this.txtSiemEndpoint = MainForm.MakeFieldTextBox(this.gjy.gcc.fzg._settings.SiemEndpoint, num, 460, false);
                    this.pnlSiemForm.Controls.Add(this.txtSiemEndpoint);
                    this.pnlSiemForm.Controls.Add(MainForm.MakeHintLabel("Full HEC URL, e.g. https://splunk.example.com:8088/services/collector", num));
                    num += 60;
                    this.pnlSiemForm.Controls.Add(MainForm.MakeFieldLabel("HEC Token:", num));
                    this.txtSiemToken = MainForm.MakeFieldTextBox(this.gjy.gcc.fzg._settings.SiemToken, num, 320, true);
                    this.pnlSiemForm.Controls.Add(this.txtSiemToken);
                    this.pnlSiemForm.Controls.Add(MainForm.MakeHintLabel("The HEC token issued by Splunk. Stored DPAPI-encrypted under HKLM.", num));
                    num += 60;
                    this.pnlSiemForm.Controls.Add(MainForm.MakeFieldLabel("Sourcetype:", num));
                    this.txtSiemLogType = MainForm.MakeFieldTextBox(this.gjy.gcc.fzg._settings.SiemLogType, num, 240, false);
                    this.pnlSiemForm.Controls.Add(this.txtSiemLogType);
                    this.pnlSiemForm.Controls.Add(MainForm.MakeHintLabel("Splunk sourcetype tag (default 'Lordalin' — common: 'lordalin:audit').", num));
                    num += 60;
                    this.pnlSiemForm.Controls.Add(MainForm.MakeFieldLabel("Index:", num));
                    // Splunk is the only provider that builds txtSiemIndex, so only a Splunk save
                    // can change SiemIndex.
                    this.txtSiemIndex = MainForm.MakeFieldTextBox(this.gjy.gcc.fzg._settings.SiemIndex, num, 240, false);
                    this.pnlSiemForm.Controls.Add(this.txtSiemIndex);
                    this.pnlSiemForm.Controls.Add(MainForm.MakeHintLabel("Target index. Leave blank to use the HEC token's default index.", num));
                    return;

                case "Sentinel":
                    this.pnlSiemForm.Controls.Add(MainForm.MakeFieldLabel("Workspace ID:", num));
                    // Sentinel reuses SiemEndpoint to hold the workspace ID.
                    this.txtSiemEndpoint = MainForm.MakeFieldTextBox(this.gjy.gcc.fzg._settings.SiemEndpoint, num, 380, false);
                    this.pnlSiemForm.Controls.Add(this.txtSiemEndpoint);
                    this.pnlSiemForm.Controls.Add(MainForm.MakeHintLabel("The Log Analytics workspace ID (GUID) — found on the workspace's Agents page.", num));
                    num += 60;
                    this.pnlSiemForm.Controls.Add(MainForm.MakeFieldLabel("Shared Key:", num));
                    // The shared key box is bound to SiemSecondaryEndpoint, not SiemToken, so
                    // txtSiemToken stays null and a Sentinel save keeps the stored SiemToken as it
                    // was.
                    this.txtSiemSecondary = MainForm.MakeFieldTextBox(this.gjy.gcc.fzg._settings.SiemSecondaryEndpoint, num, 380, true);
                    this.pnlSiemForm.Controls.Add(this.txtSiemSecondary);
                    this.pnlSiemForm.Controls.Add(MainForm.MakeHintLabel("Primary or secondary key (base64). DPAPI-encrypted at rest.", num));
                    num += 60;
                    this.pnlSiemForm.Controls.Add(MainForm.MakeFieldLabel("Log Type:", num));
                    this.txtSiemLogType = MainForm.MakeFieldTextBox(this.gjy.gcc.fzg._settings.SiemLogType, num, 240, false);
                    this.pnlSiemForm.Controls.Add(this.txtSiemLogType);
                    this.pnlSiemForm.Controls.Add(MainForm.MakeHintLabel("Log Analytics table name — appears as <LogType>_CL in Sentinel queries.", num));
                    return;

                case "QRadar":
                    this.pnlSiemForm.Controls.Add(MainForm.MakeFieldLabel("Syslog Host:", num));
                    this.txtSiemEndpoint = MainForm.MakeFieldTextBox(this.gjy.gcc.fzg._settings.SiemEndpoint, num, 320, false);
                    this.pnlSiemForm.Controls.Add(this.txtSiemEndpoint);
                    this.pnlSiemForm.Controls.Add(MainForm.MakeHintLabel("Hostname or IP of the QRadar event collector / event processor.", num));
                    num += 60;
                    this.pnlSiemForm.Controls.Add(MainForm.MakeFieldLabel("Port:", num));
                    // A saved port of 0 or below is shown as 514, and the control limits entry to
                    // 1 through 65535.
                    this.nudSiemPort = new NumericUpDown
                    {
                        Minimum = 1m,
                        Maximum = 65535m,
                        Value = (this.gjy.gcc.fzg._settings.SiemPort > 0 ? this.gjy.gcc.fzg._settings.SiemPort : 514),
                        Location = new Point(160, num),
                        Width = 100,
                        Font = new Font("Segoe UI", 9f)
                    };
                    this.pnlSiemForm.Controls.Add(this.nudSiemPort);
                    this.pnlSiemForm.Controls.Add(MainForm.MakeHintLabel("Default 514 (UDP); 6514 for TLS-secured TCP.", num));
                    num += 60;
                    this.pnlSiemForm.Controls.Add(MainForm.MakeFieldLabel("Protocol:", num));
                    this.cmbSiemProto = new ComboBox
                    {
                        DropDownStyle = ComboBoxStyle.DropDownList,
                        Location = new Point(160, num),
                        Width = 120,
                        Font = new Font("Segoe UI", 9f)
                    };
                    this.cmbSiemProto.Items.AddRange(new object[]
                    {
                        "UDP",
                        "TCP"
                    });
                    // Only the exact, case-sensitive value "TCP" selects TCP; null, empty, "tcp"
                    // or any other value shows UDP.
                    this.cmbSiemProto.SelectedItem = ((this.gjy.gcc.fzg._settings.SiemProtocol == "TCP") ? "TCP" : "UDP");
                    this.pnlSiemForm.Controls.Add(this.cmbSiemProto);
                    // Format shares the protocol row's 60-pixel slot, 30 pixels lower: with the
                    // protocol row at y 120, format sits at 150.
                    this.pnlSiemForm.Controls.Add(MainForm.MakeFieldLabel("Format:", num + 30));
                    this.cmbSiemFormat = new ComboBox
                    {
                        DropDownStyle = ComboBoxStyle.DropDownList,
                        Location = new Point(160, num + 30),
                        Width = 120,
                        Font = new Font("Segoe UI", 9f)
                    };
                    this.cmbSiemFormat.Items.AddRange(new object[]
                    {
                        "LEEF",
                        "CEF"
                    });
                    // Unlike the protocol check, this one ignores case, so a saved "cef" selects
                    // CEF and any other value, null included, selects LEEF.
                    this.cmbSiemFormat.SelectedItem = (string.Equals(this.gjy.gcc.fzg._settings.SiemFormat, "CEF", StringComparison.OrdinalIgnoreCase) ? "CEF" : "LEEF");
                    this.pnlSiemForm.Controls.Add(this.cmbSiemFormat);
                    return;

                case "Elastic":
                    this.pnlSiemForm.Controls.Add(MainForm.MakeFieldLabel("Ingest URL:", num));
                    this.txtSiemEndpoint = MainForm.MakeFieldTextBox(this.gjy.gcc.fzg._settings.SiemEndpoint, num, 460, false);
                    this.pnlSiemForm.Controls.Add(this.txtSiemEndpoint);
                    this.pnlSiemForm.Controls.Add(MainForm.MakeHintLabel("Full URL — '/_bulk' triggers NDJSON bulk; otherwise treated as a /<index>/_doc URL.", num));
                    num += 60;
                    this.pnlSiemForm.Controls.Add(MainForm.MakeFieldLabel("API Key:", num));
                    // Elastic, like Splunk and Securonix, binds its secret to SiemToken, so the
                    // same settings slot holds whichever provider's key was saved last.
                    this.txtSiemToken = MainForm.MakeFieldTextBox(this.gjy.gcc.fzg._settings.SiemToken, num, 380, true);
                    this.pnlSiemForm.Controls.Add(this.txtSiemToken);
                    this.pnlSiemForm.Controls.Add(MainForm.MakeHintLabel("Base64-encoded API key (the same form Kibana shows after key creation).", num));
                    num += 60;
                    this.pnlSiemForm.Controls.Add(MainForm.MakeFieldLabel("Index name:", num));
                    this.txtSiemLogType = MainForm.MakeFieldTextBox(this.gjy.gcc.fzg._settings.SiemLogType, num, 240, false);
                    this.pnlSiemForm.Controls.Add(this.txtSiemLogType);
                    this.pnlSiemForm.Controls.Add(MainForm.MakeHintLabel("Used for /_bulk requests as the index header (default 'lordalin-audit').", num));
                    return;

                case "Securonix":
                    this.pnlSiemForm.Controls.Add(MainForm.MakeFieldLabel("Ingest URL:", num));
                    this.txtSiemEndpoint = MainForm.MakeFieldTextBox(this.gjy.gcc.fzg._settings.SiemEndpoint, num, 460, false);
                    this.pnlSiemForm.Controls.Add(this.txtSiemEndpoint);
                    this.pnlSiemForm.Controls.Add(MainForm.MakeHintLabel("Securonix REST API endpoint that accepts JSON event payloads.", num));
                    num += 60;
                    this.pnlSiemForm.Controls.Add(MainForm.MakeFieldLabel("API Key:", num));
                    this.txtSiemToken = MainForm.MakeFieldTextBox(this.gjy.gcc.fzg._settings.SiemToken, num, 380, true);
                    this.pnlSiemForm.Controls.Add(this.txtSiemToken);
                    this.pnlSiemForm.Controls.Add(MainForm.MakeHintLabel("Sent as the X-API-Key header. DPAPI-encrypted at rest.", num));
                    return;

                // An unknown provider gets an empty panel after the clear above, and every input
                // field stays null.
                default:
                    return;
            }
        }

        /// <summary>
        /// A null selection is treated as "None", which builds only the disabled-notice label.
        /// </summary>
        internal void OnSiemProviderChanged(object sender, EventArgs e)
        {
            this.BuildSiemForm(this.cmbSiem.SelectedItem?.ToString() ?? "None");
        }

        /// <summary>
        /// Copies the checkbox, the provider choice and whichever SIEM inputs the last
        /// BuildSiemForm created into the settings object. It then persists them and reports the
        /// outcome in lblEvtSaveStatus.
        /// </summary>
        internal void OnSaveEventLogging(object sender, EventArgs e)
        {
            this.gjy.gcc.fzg._settings.LogToWindowsEventLog = this.chkWinEvtLog.Checked;
            this.gjy.gcc.fzg._settings.SiemType = (this.cmbSiem.SelectedItem?.ToString() ?? "None");
            // Each null check skips a field the current provider does not show, so values saved
            // earlier for another provider remain in the settings object instead of being cleared.
            if (this.txtSiemEndpoint != null)
            {
                this.gjy.gcc.fzg._settings.SiemEndpoint = this.txtSiemEndpoint.Text.Trim();
            }
            if (this.txtSiemSecondary != null)
            {
                this.gjy.gcc.fzg._settings.SiemSecondaryEndpoint = this.txtSiemSecondary.Text.Trim();
            }
            if (this.txtSiemToken != null)
            {
                // The token is stored exactly as typed, without the Trim applied to the other text
                // fields.
                this.gjy.gcc.fzg._settings.SiemToken = this.txtSiemToken.Text;
            }
            if (this.nudSiemPort != null)
            {
                this.gjy.gcc.fzg._settings.SiemPort = (int)this.nudSiemPort.Value;
            }
            if (this.cmbSiemProto != null)
            {
                // Both combos are drop-down lists built with a selection, so the fallbacks apply
                // only if SelectedItem is somehow null.
                this.gjy.gcc.fzg._settings.SiemProtocol = (this.cmbSiemProto.SelectedItem?.ToString() ?? "UDP");
            }
            if (this.cmbSiemFormat != null)
            {
                this.gjy.gcc.fzg._settings.SiemFormat = (this.cmbSiemFormat.SelectedItem?.ToString() ?? "LEEF");
            }
            if (this.txtSiemLogType != null)
            {
                this.gjy.gcc.fzg._settings.SiemLogType = this.txtSiemLogType.Text.Trim();
            }
            if (this.txtSiemIndex != null)
            {
                this.gjy.gcc.fzg._settings.SiemIndex = this.txtSiemIndex.Text.Trim();
            }
            // Save runs first, then AppSettings.SaveSiemToken, then event source registration when
            // Windows logging is on. An exception from any step jumps to the catch. Steps already
            // finished stay done, and the audit entry is skipped.
            try
            {
                this.gjy.gcc.fzg._settings.Save();
                AppSettings.SaveSiemToken(this.gjy.gcc.fzg._settings.SiemToken);
                if (this.gjy.gcc.fzg._settings.LogToWindowsEventLog)
                {
                    WindowsEventLogService.EnsureRegistered();
                }
                this.lblEvtSaveStatus.ForeColor = Color.FromArgb(20, 100, 20);
                this.lblEvtSaveStatus.Text = "✔ Saved";
                // This audit entry is written only after every step above succeeded; it records
                // the Windows flag and provider, e.g. "WinEvent=True; SIEM=Splunk".
                AuditService.Log("SettingsSaved", "EventLogging", $"WinEvent={this.gjy.gcc.fzg._settings.LogToWindowsEventLog}; SIEM={this.gjy.gcc.fzg._settings.SiemType}", true);
            }
            catch (Exception ex)
            {
                this.lblEvtSaveStatus.ForeColor = Color.FromArgb(160, 30, 30);
                // On failure the status label shows the exception message in red in place of the
                // green check.
                this.lblEvtSaveStatus.Text = "✗ " + ex.Message;
            }
        }

        internal void OnTemplateSettingsLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.NavigateToSection("Template Settings", false);
        }

        /// <summary>
        /// Looks only among scSecurity's direct children, because Find is called with
        /// searchAllChildren false. It returns the first control with that name, or null when there
        /// is none.
        /// </summary>
        internal Control FindSecurityControl(string n)
        {
            Control[] array = this.scSecurity.Controls.Find(n, false);
            if (array.Length == 0)
            {
                return null;
            }
            return array[0];
        }

        internal void OnBetaResized(object sender, EventArgs e)
        {
            // Keeps betaFlow 40 pixels narrower and 60 shorter than scBeta's client area, never
            // below 200 either way. A 1000x700 client gives 960x640, and a 220x240 client gives
            // 200x200.
            this.betaFlow.Size = new Size(Math.Max(200, this.scBeta.ClientSize.Width - 40), Math.Max(200, this.scBeta.ClientSize.Height - 60));
        }

        /// <summary>
        /// Filters the settings tiles by the search box. The box text is split on '+' into
        /// alternative groups held in the OrGroupsMatcher matcher, which MainForm.MatchesOrGroups tests against. An empty or
        /// whitespace-only query clears all search tiles and shows every top-level card again.
        /// </summary>
        internal void OnBetaSearchChanged(object sender, EventArgs e)
        {
            MainForm.OrGroupsMatcher matcher = default;
            string text = this.txtBetaSearch.Text.Trim();
            // Tiles from the previous search are removed on every change, before the empty check.
            // The loop runs backwards so RemoveAt does not shift indices still to be visited.
            for (int i = this.betaFlow.Controls.Count - 1; i >= 0; i--)
            {
                string childTag = this.betaFlow.Controls[i].Tag as string;
                if (childTag != null && childTag == "_searchChild")
                {
                    this.betaFlow.Controls.RemoveAt(i);
                }
            }
            if (string.IsNullOrEmpty(text))
            {
                foreach ((string, Panel) betaCard in this.betaCards)
                {
                    betaCard.Item2.Visible = true;
                }
                return;
            }
            // RemoveEmptyEntries drops blanks from doubled or trailing '+', so "audit++siem+"
            // yields the two groups "audit" and "siem".
            matcher.orGroups = text.Split('+', StringSplitOptions.RemoveEmptyEntries);
            foreach ((string, Panel) betaCard in this.betaCards)
            {
                string cardText = betaCard.Item1;
                Panel item = betaCard.Item2;
                // A card's match text is its title plus each child whose parent equals that title,
                // ignoring case. A card "Parent" with children "A" and "B" is tested as "Parent A
                // B", so it stays visible when only a child matches.
                string searchText = cardText;
                foreach (KeyValuePair<string, string> keyValuePair in this.sectionParent)
                {
                    string child;
                    string parentName;
                    keyValuePair.Deconstruct(out child, out parentName);
                    if (string.Equals(parentName, cardText, StringComparison.OrdinalIgnoreCase))
                    {
                        searchText = searchText + " " + child;
                    }
                }
                item.Visible = MainForm.MatchesOrGroups(searchText, ref matcher);
            }
            (string, string, Panel)[] array = this.innerSections;
            // Each inner section that has a parent and matches on its own name gets an extra tile
            // after the cards. Its "_searchChild" tag marks it for removal on the next search.
            for (int j = 0; j < array.Length; j++)
            {
                var (key, emoji, _) = array[j];
                // A ChildCard is created for every section, but only a matching one is given a
                // name, a panel and handlers.
                MainForm.ChildCard pr = new MainForm.ChildCard();
                pr.scope = this;
                if (this.sectionParent.ContainsKey(key) && MainForm.MatchesOrGroups(key, ref matcher))
                {
                    string parent = this.sectionParent[key];
                    pr.childName = key;
                    Panel panel = new Panel();
                    panel.Width = 220;
                    panel.Height = 140;
                    panel.Margin = new Padding(10);
                    panel.BackColor = Color.FromArgb(240, 245, 255);
                    panel.BorderStyle = BorderStyle.FixedSingle;
                    panel.Cursor = Cursors.Hand;
                    panel.Tag = "_searchChild";
                    pr.card = panel;
                    Label label = new Label
                    {
                        Text = emoji,
                        Location = new Point(0, 14),
                        Size = new Size(220, 56),
                        Font = new Font("Segoe UI Emoji", 28f),
                        TextAlign = ContentAlignment.MiddleCenter,
                        ForeColor = Color.FromArgb(40, 80, 150),
                        Cursor = Cursors.Hand
                    };
                    Label label2 = new Label
                    {
                        Text = Lang.T(pr.childName),
                        Location = new Point(0, 80),
                        Size = new Size(220, 24),
                        Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                        TextAlign = ContentAlignment.MiddleCenter,
                        ForeColor = Color.FromArgb(30, 60, 120),
                        Cursor = Cursors.Hand
                    };
                    // The third line names the translated parent section, so the user can see
                    // where a matching child lives.
                    Label label3 = new Label
                    {
                        Text = Lang.T("in {0}  ·  Open →", Lang.T(parent)),
                        Location = new Point(0, 108),
                        Size = new Size(220, 20),
                        Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                        TextAlign = ContentAlignment.MiddleCenter,
                        ForeColor = Color.FromArgb(120, 140, 170),
                        Cursor = Cursors.Hand
                    };
                    pr.card.Controls.AddRange(new Control[]
                    {
                        label,
                        label2,
                        label3
                    });
                    // The click and hover handlers go on the panel and on all three labels,
                    // because events over a label are raised on the label, not on the panel
                    // beneath it.
                    EventHandler value2 = new EventHandler(pr.OnClick);
                    pr.card.Click += value2;
                    label.Click += value2;
                    label2.Click += value2;
                    label3.Click += value2;
                    // The starting colour is kept on the ChildCard beside the hover colour for its
                    // enter and leave handlers.
                    pr.baseBg2 = pr.card.BackColor;
                    pr.hoverBg2 = Color.FromArgb(225, 235, 252);
                    pr.card.MouseEnter += new EventHandler(pr.OnMouseEnter);
                    pr.card.MouseLeave += new EventHandler(pr.OnMouseLeave);
                    label.MouseEnter += new EventHandler(pr.OnMouseEnter);
                    label.MouseLeave += new EventHandler(pr.OnMouseLeave);
                    label2.MouseEnter += new EventHandler(pr.OnMouseEnter);
                    label2.MouseLeave += new EventHandler(pr.OnMouseLeave);
                    label3.MouseEnter += new EventHandler(pr.OnMouseEnter);
                    label3.MouseLeave += new EventHandler(pr.OnMouseLeave);
                    this.betaFlow.Controls.Add(pr.card);
                }
            }
        }

        /// <summary>
        /// Lays out in hubPanel one tile for each inner section whose parent is hubName. The
        /// HubLayout holds the panel and its flow, and both the resize handler and each tile's
        /// HubChildCard reach them through it.
        /// </summary>
        internal void BuildHubCards(Panel hubPanel, string hubName, bool suppressHeader = false)
        {
            MainForm.HubLayout ps = new MainForm.HubLayout();
            ps.scope = this;
            ps.hubPanel = hubPanel;
            // With suppressHeader true, the translated title is omitted, but the tile flow still
            // starts at y 84.
            if (!suppressHeader)
            {
                ps.hubPanel.Controls.Add(new Label
                {
                    Text = Lang.T(hubName),
                    Location = new Point(20, 44),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(30, 60, 120)
                });
            }
            FlowLayoutPanel flowLayoutPanel = new FlowLayoutPanel();
            flowLayoutPanel.Location = new Point(20, 84);
            flowLayoutPanel.Size = new Size(900, 600);
            // Anchoring all four sides lets the 900x600 flow grow and shrink with hubPanel, and
            // the HubLayout's SizeChanged handler is attached as well.
            flowLayoutPanel.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom);
            flowLayoutPanel.AutoScroll = true;
            flowLayoutPanel.FlowDirection = FlowDirection.LeftToRight;
            flowLayoutPanel.WrapContents = true;
            flowLayoutPanel.BackColor = MainForm.ClrBackground;
            ps.hubFlow = flowLayoutPanel;
            ps.hubPanel.Controls.Add(ps.hubFlow);
            ps.hubPanel.SizeChanged += new EventHandler(ps.OnHubPanelResize);
            (string, string, Panel)[] array = this.innerSections;
            for (int i = 0; i < array.Length; i++)
            {
                var (key, emoji, _) = array[i];
                MainForm.HubChildCard pt = new MainForm.HubChildCard();
                pt.hub = ps;
                string text;
                // The parent must equal hubName exactly and case-sensitively, unlike the
                // case-insensitive card match in OnBetaSearchChanged; sections missing from
                // sectionParent get no tile.
                if (this.sectionParent.TryGetValue(key, out text) && !(text != hubName))
                {
                    pt.childName = key;
                    Panel panel = new Panel();
                    panel.Width = 220;
                    panel.Height = 140;
                    panel.Margin = new Padding(10);
                    // Hub tiles carry no tag, so the search cleanup never removes them, and they
                    // use a slightly different base and hover colour from search tiles.
                    panel.BackColor = Color.FromArgb(245, 248, 254);
                    panel.BorderStyle = BorderStyle.FixedSingle;
                    panel.Cursor = Cursors.Hand;
                    pt.card = panel;
                    Label label = new Label
                    {
                        Text = emoji,
                        Location = new Point(0, 14),
                        Size = new Size(220, 56),
                        Font = new Font("Segoe UI Emoji", 28f),
                        TextAlign = ContentAlignment.MiddleCenter,
                        ForeColor = Color.FromArgb(40, 80, 150),
                        Cursor = Cursors.Hand
                    };
                    Label label2 = new Label
                    {
                        Text = Lang.T(pt.childName),
                        Location = new Point(0, 80),
                        Size = new Size(220, 24),
                        Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                        TextAlign = ContentAlignment.MiddleCenter,
                        ForeColor = Color.FromArgb(30, 60, 120),
                        Cursor = Cursors.Hand
                    };
                    Label label3 = new Label
                    {
                        Text = Lang.T("Open →"),
                        Location = new Point(0, 108),
                        Size = new Size(220, 20),
                        Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                        TextAlign = ContentAlignment.MiddleCenter,
                        ForeColor = Color.FromArgb(120, 140, 170),
                        Cursor = Cursors.Hand
                    };
                    pt.card.Controls.AddRange(new Control[]
                    {
                        label,
                        label2,
                        label3
                    });
                    // As with search tiles, the panel and each label share one click handler and
                    // one enter/leave pair, so the whole tile reacts the same way.
                    EventHandler value = new EventHandler(pt.OnClick);
                    pt.card.Click += value;
                    label.Click += value;
                    label2.Click += value;
                    label3.Click += value;
                    pt.baseBg = pt.card.BackColor;
                    pt.hoverBg = Color.FromArgb(230, 240, 252);
                    pt.card.MouseEnter += new EventHandler(pt.OnMouseEnter);
                    pt.card.MouseLeave += new EventHandler(pt.OnMouseLeave);
                    label.MouseEnter += new EventHandler(pt.OnMouseEnter);
                    label.MouseLeave += new EventHandler(pt.OnMouseLeave);
                    label2.MouseEnter += new EventHandler(pt.OnMouseEnter);
                    label2.MouseLeave += new EventHandler(pt.OnMouseLeave);
                    label3.MouseEnter += new EventHandler(pt.OnMouseEnter);
                    label3.MouseLeave += new EventHandler(pt.OnMouseLeave);
                    pt.hub.hubFlow.Controls.Add(pt.card);
                }
            }
        }

        /// <summary>
        /// Ticks exactly one primary-database checkbox to match the saved live type, then shows the
        /// migrate buttons only when MainForm.AreMigrationsCompleted() returns false. A null or empty AuditLiveDbType
        /// is treated as "SQLite", so an unset value still marks one box.
        /// </summary>
        internal void RefreshPrimaryDbSelection()
        {
            // The ?? covers null and the check below covers empty, so both fall back to "SQLite".
            string text = this.gjy.gcc.fzg._settings.AuditLiveDbType ?? "SQLite";
            if (string.IsNullOrEmpty(text))
            {
                text = "SQLite";
            }
            // The earlier flag value is saved and restored in finally. A call made while
            // suppression is already on therefore does not switch it off, and an exception from a
            // Checked setter still restores it.
            bool suppressDbPrimaryChanged = this._suppressDbPrimaryChanged;
            this._suppressDbPrimaryChanged = true;
            bool result;
            try
            {
                foreach ((string, CheckBox) primaryCheckbox in this.primaryCheckboxes)
                {
                    string item = primaryCheckbox.Item1;
                    // Names compare case-insensitively, so a saved "sqlite" ticks the "SQLite"
                    // box; all other boxes are unticked, and if no name matches, none is ticked.
                    primaryCheckbox.Item2.Checked = string.Equals(item, text, StringComparison.OrdinalIgnoreCase);
                }
            }
            finally
            {
                this._suppressDbPrimaryChanged = suppressDbPrimaryChanged;
            }
            // Migration state is read once, after the flag is restored, and every migrate button
            // is hidden when it reports completion.
            result = MainForm.AreMigrationsCompleted();
            foreach (Button button in this.migrateButtons)
            {
                button.Visible = !result;
            }
        }
    }
    }
}
