/*
 * Drives help navigation across three stacked panels: a hub of group tiles, a category panel of
 * topic tiles, and a topic content panel. Only one of them is visible at a time. Each navigation
 * call swaps visibility, fills content and rebuilds the breadcrumb, whose links navigate back
 * through the showHubRef, showCategoryRef and showTopicRef delegates. Event IDs, Operational
 * Tasks, Controls and Certificate Issuance & Governance each get their own panel, and the last two
 * have sub-page hubs. Search rebuilds the hub flow with matching topic tiles, and TileCardScope
 * gives each tile its click and hover behaviour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lordalin.Helpers;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        private sealed class HelpSectionScope
        {
            /// <summary>
            /// A one-element array holding the name of the topic last shown. ShowTopicContent
            /// writes it and PrintActiveTopic reads it.
            /// </summary>
            public string[] activeTopic;

            public List<Label> navLabels;

            public Panel pnlDailyTasksHelp;

            public RichTextBox rtfOpHelp;

            public Panel pnlOpSubHub;

            public Panel pnlOpSubContent;

            public RichTextBox rtfCtrlHelp;

            public Panel pnlCtrlSubHub;

            public Panel pnlCtrlSubContent;

            public RichTextBox rtfHelp;

            public Panel pnlEventIds;

            public Panel pnlOpTasks;

            public Panel pnlControls;

            public Panel pnlCmSwim;

            public Label lblEvtTitle;

            public Label lblEvtDesc;

            public Panel pnlSwimCanvas;

            public Panel pnlHelpCrumb;

            /// <summary>
            /// Navigation callbacks invoked by breadcrumb links and tiles. They must be assigned
            /// before any link or tile is clicked, otherwise invoking them throws.
            /// </summary>
            public Action showHubRef;

            public Action<string> showCategoryRef;

            public Action<string> showTopicRef;

            public Panel pnlHelpCategory;

            public Panel pnlHelpCont;

            public Panel pnlHelpHub;

            public FlowLayoutPanel categoryFlow;

            /// <summary>
            /// Groups with descriptions and (Topic, Short) entries. Navigation and search look
            /// groups and topics up by name, ignoring case.
            /// </summary>
            public (string Group, string Desc, (string Topic, string Short)[] Topics)[] helpGroups;

            public FlowLayoutPanel hubFlow;

            public TextBox txtHelpSearch;

            public MainForm.SettingsDetailScope settingsSection;

            internal void PrintActiveTopic(object a, EventArgs b)
            {
                this.settingsSection.gcc.fzg.PrintHelpTopic(this.activeTopic[0]);
            }

            /// <summary>
            /// Rebuilds the nav bar as Help › category › topic › sub-topic. The deepest level given
            /// is a bold label and the earlier ones are links. For example, ("Operations",
            /// "Operational Tasks", "Daily Tasks") gives three links followed by a bold "Daily
            /// Tasks".
            /// </summary>
            internal void UpdateBreadcrumb(string currentCategory, string currentTopic, string currentSubTopic = null)
            {
                // Suspending layout while clearing and re-adding crumbs avoids a relayout after
                // each added control.
                this.pnlHelpCrumb.SuspendLayout();
                this.pnlHelpCrumb.Controls.Clear();

                var linkColor   = Color.FromArgb(30, 90, 180);
                var activeColor = Color.FromArgb(40, 60, 100);   // dark text for current (non-clickable)
                var sepColor    = Color.FromArgb(140, 150, 170);
                var crumbFont   = new Font("Segoe UI", 10.0f);

                // x is the running left offset. Each helper places its control at x and advances
                // it by the control's preferred width plus a 6 px gap.
                int x = 0;

                // Help is the current crumb only when neither a category nor a topic is given. A
                // topic with a null category yields Help › topic.
                bool helpIsCurrent = (currentCategory == null && currentTopic == null);
                AddCrumb(Lang.T("Help"), helpIsCurrent,
                         () => showHubRef(), ref x);

                if (currentCategory != null)
                {
                    AddSep(ref x);
                    // Copied to a local so the click lambda keeps this value.
                    string cat = currentCategory;
                    bool catIsCurrent = (currentTopic == null);
                    AddCrumb(Lang.T(cat), catIsCurrent,
                             () => showCategoryRef(cat), ref x);
                }

                if (currentTopic != null)
                {
                    AddSep(ref x);
                    string top = currentTopic;
                    bool topicIsCurrent = (currentSubTopic == null);
                    AddCrumb(Lang.T(top), topicIsCurrent,
                             () => showTopicRef(top), ref x);
                }

                if (currentSubTopic != null)
                {
                    AddSep(ref x);
                    // The last crumb is always bold. Its click action is empty because a bold
                    // crumb is a Label and cannot be clicked.
                    AddCrumb(Lang.T(currentSubTopic), true,
                             () => { /* no-op: already showing this sub-topic */ }, ref x);
                }

                this.pnlHelpCrumb.ResumeLayout();

                // Helper: add a crumb to the nav bar at position x and advance x by its width + gap.
                void AddCrumb(string text, bool isActive, Action onClick, ref int x)
                {
                    if (isActive)
                    {
                        var crumb = new Label
                        {
                            Text      = text,
                            AutoSize  = true,
                            Location  = new Point(x, 4),
                            Font      = new Font(crumbFont, FontStyle.Bold),
                            ForeColor = activeColor
                        };
                        this.pnlHelpCrumb.Controls.Add(crumb);
                        x += crumb.PreferredWidth + 6;
                    }
                    else
                    {
                        var link = new LinkLabel
                        {
                            Text            = text,
                            AutoSize        = true,
                            Location        = new Point(x, 4),
                            Font            = crumbFont,
                            LinkColor       = linkColor,
                            ActiveLinkColor = linkColor,
                            Cursor          = Cursors.Hand
                        };
                        // Sender and arguments are ignored, and the click just runs the captured
                        // navigation action.
                        link.LinkClicked += (_, _) => onClick();
                        this.pnlHelpCrumb.Controls.Add(link);
                        x += link.PreferredWidth + 6;
                    }
                }

                // Helper: add a "›" separator to the nav bar at position x and advance x.
                void AddSep(ref int x)
                {
                    var sep = new Label
                    {
                        Text      = "›",
                        AutoSize  = true,
                        Location  = new Point(x, 4),
                        Font      = new Font(crumbFont, FontStyle.Bold),
                        ForeColor = sepColor
                    };
                    this.pnlHelpCrumb.Controls.Add(sep);
                    x += sep.PreferredWidth + 6;
                }
            }

            // Help navigation functions — panel switching only, no window resize
            internal void ShowHubPanel()
            {
                // Shows the hub alone, and the breadcrumb shows only Help.
                this.pnlHelpCategory.Visible = false;
                this.pnlHelpCont.Visible     = false;
                this.pnlHelpHub.Visible      = true;
                this.pnlHelpHub.BringToFront();
                UpdateBreadcrumb(null, null);
            }

            internal void ShowCategoryPanel(string groupName)
            {
                // Clearing first makes each visit replace the previous tiles instead of appending
                // to them.
                categoryFlow.Controls.Clear();

                // FirstOrDefault on a tuple array returns a default tuple whose Topics is null, so
                // an unknown group name falls back to the hub.
                var grp = helpGroups.FirstOrDefault(g =>
                    string.Equals(g.Group, groupName, StringComparison.OrdinalIgnoreCase));
                if (grp.Topics == null) { ShowHubPanel(); return; }

                foreach (var t in grp.Topics)
                {
                    // Each card is a plain single-level topic — clicking it goes
                    // straight to the topic content panel, no intermediate stop.
                    string topicCopy = t.Topic;
                    // topicCopy is captured per iteration, so each tile opens its own topic.
                    categoryFlow.Controls.Add(
                        MainForm.CreateTileCard(t.Topic, t.Short, null,
                            () => showTopicRef(topicCopy)));
                }

                this.pnlHelpHub.Visible      = false;
                this.pnlHelpCont.Visible     = false;
                this.pnlHelpCategory.Visible = true;
                this.pnlHelpCategory.BringToFront();
                // The breadcrumb uses the stored group casing, not the casing of the argument.
                UpdateBreadcrumb(grp.Group, null);
            }

            // Shows a single topic; the breadcrumb reflects the group it belongs to.
            internal void ShowTopicPanel(string topicName)
            {
                // Find which category this topic belongs to, for the breadcrumb.
                string currentCategory = null;
                // The first group that lists the topic wins. If no group does, currentCategory
                // stays null and the breadcrumb reads Help › topic.
                foreach (var g in helpGroups)
                {
                    if (g.Topics.Any(t => string.Equals(t.Topic, topicName, StringComparison.OrdinalIgnoreCase)))
                    { currentCategory = g.Group; break; }
                }

                this.pnlHelpHub.Visible      = false;
                this.pnlHelpCategory.Visible = false;
                this.pnlHelpCont.Visible     = true;
                this.pnlHelpCont.BringToFront();
                // Content is filled before the breadcrumb is rebuilt.
                ShowTopicContent(topicName);
                UpdateBreadcrumb(currentCategory, topicName);
            }

            // Sub-topic switching for Operational Tasks and Controls
            internal void ShowOpSub(string sub)
            {
                // "Daily Tasks" has its own panel. Every other sub-topic is rendered into
                // rtfOpHelp.
                bool isDaily = string.Equals(sub, "Daily Tasks", StringComparison.OrdinalIgnoreCase);
                this.pnlDailyTasksHelp.Visible = isDaily;
                this.rtfOpHelp.Visible         = !isDaily;
                if (!isDaily) MainForm.PopulateHelpTopic(this.rtfOpHelp, sub);
                this.pnlOpSubHub.Visible       = false;
                this.pnlOpSubContent.Visible   = true;
                this.pnlOpSubContent.BringToFront();
                // The group in the breadcrumb is fixed as "Operations" regardless of which group
                // lists Operational Tasks.
                UpdateBreadcrumb("Operations", "Operational Tasks", sub);
            }

            internal void ShowCtrlSub(string sub)
            {
                MainForm.PopulateHelpTopic(this.rtfCtrlHelp, sub);
                this.pnlCtrlSubHub.Visible      = false;
                this.pnlCtrlSubContent.Visible   = true;
                this.pnlCtrlSubContent.BringToFront();
                UpdateBreadcrumb("Assessment", "Controls", sub);
            }

            /// <summary>
            /// Shows only the grid at idx and highlights the nav label at the same index, so the
            /// grids and labels must share order. For example, idx 2 shows grid 2 and makes label 2
            /// bold on a light blue background. An out-of-range idx hides every grid.
            /// </summary>
            internal void ShowOperationsSubTab(int idx)
            {
                for (int i = 0; i < this.settingsSection.gcc.fzg._eventIdGrids.Count; i++)
                    this.settingsSection.gcc.fzg._eventIdGrids[i].Visible = (i == idx);
                for (int i = 0; i < this.navLabels.Count; i++)
                {
                    bool sel = (i == idx);
                    this.navLabels[i].BackColor = sel
                        ? Color.FromArgb(225, 235, 250)
                        : Color.Transparent;
                    // A new Font is built for each label on every call.
                    this.navLabels[i].Font = new Font("Segoe UI", 10f, sel ? FontStyle.Bold : FontStyle.Regular);
                    this.navLabels[i].ForeColor = sel
                        ? Color.FromArgb(25, 70, 155)
                        : Color.FromArgb(40, 60, 100);
                }
            }

            /// <summary>
            /// Each of these four handlers is bound to a fixed sub-tab index from 0 to 3.
            /// </summary>
            internal void OnEventTab0Click(object a, EventArgs b) => ShowOperationsSubTab(0);

            internal void OnEventTab1Click(object a, EventArgs b) => ShowOperationsSubTab(1);

            internal void OnEventTab2Click(object a, EventArgs b) => ShowOperationsSubTab(2);

            internal void OnEventTab3Click(object a, EventArgs b) => ShowOperationsSubTab(3);

            /// <summary>
            /// Records the topic for printing and picks its panel: Event IDs, Operational Tasks and
            /// Controls have their own panels and every other topic uses rtfHelp. The swimlane
            /// panel is hidden here and shown again only for Certificate Issuance &amp; Governance.
            /// </summary>
            internal void ShowTopicContent(string topicName)
            {
                this.activeTopic[0] = topicName;
                bool isEvt  = topicName == "Event IDs";
                bool isOps  = topicName == "Operational Tasks";
                bool isCtrl = topicName == "Controls";

                bool isCM = topicName == "Certificate Issuance & Governance";
                this.rtfHelp.Visible        = !isEvt && !isOps && !isCtrl;
                this.pnlEventIds.Visible    = isEvt;
                this.pnlOpTasks.Visible     = isOps;
                this.pnlControls.Visible    = isCtrl;
                this.pnlCmSwim.Visible      = false;
                // Operational Tasks defaults to its sub-page hub.
                if (isOps)
                {
                    // Opening Operational Tasks always returns to its sub-page hub and hides
                    // whichever sub-page was open before.
                    this.pnlOpSubContent.Visible  = false;
                    this.pnlDailyTasksHelp.Visible = false;
                    this.rtfOpHelp.Visible         = false;
                    this.pnlOpSubHub.Visible       = true;
                    this.pnlOpSubHub.BringToFront();
                }
                // Same default for Controls — defaults to the control-group
                // hub instead of whatever sub-topic rtfCtrlHelp last held.
                if (isCtrl)
                {
                    this.pnlCtrlSubContent.Visible  = false;
                    this.pnlCtrlSubHub.Visible       = true;
                    this.pnlCtrlSubHub.BringToFront();
                }

                if (isEvt)
                {
                    // The title, description, grid headers and nav labels are translated on every
                    // visit, so a language switch shows up the next time the topic opens.
                    this.lblEvtTitle.Text = Lang.T("Event IDs");
                    this.lblEvtDesc.Text  = Lang.T("Windows event IDs relevant to ADCS administration, certificate enrollment, and PKI infrastructure monitoring, plus the Lordalin audit-log catalog.");
                    // Translate sub-tab headers/nav and grid column headers
                    if (this.settingsSection.gcc.fzg._eventIdGrids != null)
                    {
                        foreach (var g in this.settingsSection.gcc.fzg._eventIdGrids)
                        {
                            g.Columns["EvtID"].HeaderText      = Lang.T("Event ID");
                            g.Columns["Log"].HeaderText        = Lang.T("Log");
                            g.Columns["Target"].HeaderText     = Lang.T("Target");
                            g.Columns["ReportsOn"].HeaderText  = Lang.T("Reports On");
                            g.Columns["Ref"].HeaderText        = Lang.T("Reference");
                        }
                    }
                    if (this.settingsSection.gcc.fzg._eventIdNavLabels != null)
                    {
                        foreach (var lbl in this.settingsSection.gcc.fzg._eventIdNavLabels)
                        {
                            // The Tag holds the untranslated key. The translated text gets a
                            // four-space indent prefix added to it.
                            var tag = lbl.Tag as string;
                            if (tag != null)
                                lbl.Text = "    " + Lang.T(tag);
                        }
                    }
                }
                else if (!isOps)
                {
                    // Controls also reaches this branch, so rtfHelp is filled even though it stays
                    // hidden for that topic.
                    MainForm.PopulateHelpTopic(this.rtfHelp, topicName);

                    // Certificate Issuance & Governance gets swimlane visualization + richtextbox
                    if (isCM)
                    {
                        // For this topic, rtfHelp is hidden and its content is moved into
                        // pnlCmSwim. Clearing the panel keeps repeated visits from stacking
                        // duplicate controls.
                        this.rtfHelp.Visible        = false;
                        this.pnlCmSwim.Visible      = true;
                        this.pnlCmSwim.Controls.Clear();

                        // RichTextBox for descriptions, notes, and summary
                        var cmRich = new RichTextBox
                        {
                            Dock        = DockStyle.Top,
                            Height      = 2800,
                            ReadOnly    = true,
                            BackColor   = Color.White,
                            BorderStyle = BorderStyle.None,
                            ScrollBars  = RichTextBoxScrollBars.None,
                            Font        = new Font("Segoe UI", 9.5f)
                        };
                        // Copying the Rtf keeps the formatting that PopulateHelpTopic applied to
                        // rtfHelp.
                        cmRich.Rtf = this.rtfHelp.Rtf;

                        // Label for swimlane header
                        var swimLbl = new Label
                        {
                            Text      = "Swimlane — Certificate Request and Approval Process",
                            Location  = new Point(10, 2810),
                            AutoSize  = true,
                            Font      = new Font("Segoe UI", 12f, FontStyle.Bold),
                            ForeColor = Color.FromArgb(25, 70, 155)
                        };

                        // Stack: cmRich → swimLbl → pnlSwimCanvas
                        this.pnlSwimCanvas.Location = new Point(0, 2850);
                        // The positions are fixed: the docked text box is 2800 px tall with no
                        // scroll bars, the header sits at y = 2810 and the canvas at y = 2850.
                        this.pnlCmSwim.Controls.Add(cmRich);
                        this.pnlCmSwim.Controls.Add(swimLbl);
                        this.pnlCmSwim.Controls.Add(this.pnlSwimCanvas);
                    }
                }
            }

            /// <summary>
            /// Whitespace-only or empty input restores the full group tiles. Any other text scans
            /// every topic of every group and adds a tile for each match, labelled "in Group · Open
            /// →".
            /// </summary>
            internal void RunHelpSearch(string searchText)
            {
                this.hubFlow.Controls.Clear();

                if (string.IsNullOrWhiteSpace(searchText))
                {
                    foreach (var g in this.helpGroups)
                    {
                        string groupCopy = g.Group;
                        this.hubFlow.Controls.Add(
                            MainForm.CreateTileCard(groupCopy, g.Desc, null,
                                () => showCategoryRef(groupCopy)));
                    }
                    return;
                }

                int matches = 0;
                foreach (var g in this.helpGroups)
                {
                    string groupName = g.Group;
                    foreach (var t in g.Topics)
                    {
                        string content;
                        try
                        {
                            // French help text is searched when French is active. If loading
                            // fails, the content is treated as empty, so a topic can still match
                            // on its title or group.
                            content = Lang.IsFrench ? Lang.GetHelpContentFr(t.Topic) : MainForm.GetHelpContent(t.Topic);
                        }
                        catch { content = ""; }

                        if (MainForm.MatchesTopicExpression(t.Topic, groupName, content ?? "", searchText))
                        {
                            string topicCopy = t.Topic;
                            this.hubFlow.Controls.Add(
                                MainForm.CreateTileCard(topicCopy, t.Short, "in " + groupName + "  ·  Open →",
                                    () => showTopicRef(topicCopy)));
                            matches++;
                        }
                    }
                }

                // With no hits, the query is echoed in an italic message.
                if (matches == 0)
                {
                    this.hubFlow.Controls.Add(new Label
                    {
                        Text      = "No help topics match \"" + searchText + "\".",
                        AutoSize  = true,
                        Margin    = new Padding(10),
                        Font      = new Font("Segoe UI", 9.5f, FontStyle.Italic),
                        ForeColor = Color.FromArgb(120, 80, 40)
                    });
                }
            }

            internal void OnHelpSearchClick(object a, EventArgs b)
            {
                RunHelpSearch(this.txtHelpSearch.Text);
            }

            /// <summary>
            /// Routes a name from a link. The four operational task names open Operational Tasks
            /// and then that sub-page. Otherwise a topic name is checked before a group name, and
            /// anything unknown falls back to the hub.
            /// </summary>
            internal void HandleClick(string topicName)
            {
                string[] opSubs = { "Daily Tasks", "Weekly Tasks", "Monthly Tasks", "Other Tasks" };
                if (opSubs.Contains(topicName, StringComparer.OrdinalIgnoreCase))
                {
                    ShowTopicPanel("Operational Tasks");
                    // ShowTopicPanel first resets to the Operational Tasks hub, then ShowOpSub
                    // replaces it with the sub-page and its longer breadcrumb.
                    ShowOpSub(topicName);
                    return;
                }
                if (this.helpGroups.Any(g => g.Topics.Any(t =>
                        string.Equals(t.Topic, topicName, StringComparison.OrdinalIgnoreCase))))
                    ShowTopicPanel(topicName);
                else if (this.helpGroups.Any(g => string.Equals(g.Group, topicName, StringComparison.OrdinalIgnoreCase)))
                    ShowCategoryPanel(topicName);
                else
                    ShowHubPanel();
            }
        }

        /// <summary>
        /// Per-tile state: a click runs onClick, hover sets hoverBg, and leaving restores baseBg.
        /// </summary>
        private sealed class TileCardScope
        {
            public Action onClick;

            public Panel card;

            public Color hoverBg;

            public Color baseBg;

            internal void OnCardClick(object a, EventArgs b)
            {
                this.onClick();
            }

            internal void OnCardHover(object a, System.EventArgs _)
            {
                this.card.BackColor = hoverBg;
            }

            internal void OnCardLeave(object a, System.EventArgs _)
            {
                this.card.BackColor = baseBg;
            }
        }
    }
}
