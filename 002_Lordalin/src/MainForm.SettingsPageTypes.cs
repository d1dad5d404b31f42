/*
 * Event-handler and layout helper objects for MainForm's settings pages. Each one keeps the
 * controls it needs, and usually the shared AppSettingsSectionScope, and its methods are wired as
 * event handlers. EventTrackingPage builds checkboxes from EventTrackingCatalog, sizes the event
 * tabs and the logon-type panel side by side inside scEventsToTrack, and writes the whole
 * selection back on every check change or Save. DocTemplateInfoPanel and TemplateSettingsFields
 * both read the staged .docx path from the scope: the first describes the template and the second
 * fills and stores TplSet_ values. The card and link classes pass clicks to NavigateToSection,
 * while TotpLayout, HubLayout and EngineTileLayout recompute bounds on resize.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DocumentFormat.OpenXml.Packaging;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        private sealed partial class EventTrackingPage
        {
            /// <summary>
            /// Stores the checkbox state as "1" or "0" under ShowLordalinEvents, then rebuilds the
            /// events grid so the change shows at once. An exception from the rebuild is caught and
            /// ignored, and the value has already been stored by then.
            /// </summary>
            internal void OnShowLordalinEventsChanged(object sender, EventArgs e)
            {
                AuditService.SetAppKv("ShowLordalinEvents", chkShowLordalinEvents.Checked ? "1" : "0");
                try
                {
                    appSettingsSection.gjy.gcc.fzg.PopulateCaEventsGrid();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Paints each tabEvt header itself, so it only runs when the tab control's DrawMode is
            /// owner-draw. The tab whose index equals SelectedIndex gets a light blue fill, a dark
            /// 2-pixel border and bold text. Every other tab gets a paler fill, a 1-pixel border
            /// and regular text.
            /// </summary>
            internal void OnEventTabDrawItem(object sender, DrawItemEventArgs e)
            {
                bool isSelected = e.Index == tabEvt.SelectedIndex;
                Rectangle rect = tabEvt.GetTabRect(e.Index);
                Color back = isSelected ? Color.FromArgb(235, 242, 255) : Color.FromArgb(248, 250, 254);
                Color border = isSelected ? Color.FromArgb(26, 46, 90) : Color.FromArgb(160, 185, 220);
                using (SolidBrush backBrush = new SolidBrush(back))
                {
                    e.Graphics.FillRectangle(backBrush, rect);
                    using (Pen pen = new Pen(border, isSelected ? 2f : 1f))
                    {
                        e.Graphics.DrawRectangle(pen, rect);
                        // Centres the caption horizontally and vertically inside the tab rectangle
                        // from GetTabRect.
                        StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                        using (SolidBrush textBrush = new SolidBrush(isSelected ? Color.FromArgb(26, 46, 90) : Color.FromArgb(60, 80, 120)))
                        {
                            Font font = isSelected ? new Font("Segoe UI", 9f, FontStyle.Bold) : new Font("Segoe UI", 9f);
                            e.Graphics.DrawString(tabEvt.TabPages[e.Index].Text, font, textBrush, rect, format);
                        }
                    }
                }
            }

            /// <summary>
            /// Adds one checkbox per catalog event in the given category, in a single column
            /// starting at y 8 and spaced 24 pixels apart, so the third box sits at y 56. A
            /// category with no events adds nothing. Each pair is recorded in checkboxes so that
            /// SaveEventSelection can rebuild the key list later.
            /// </summary>
            internal void AddEventCheckboxes(TabPage tab, string category)
            {
                int y = 8;
                foreach (EventTrackingCatalog.EventDef def in EventTrackingCatalog.All.Where(ev => ev.Category == category))
                {
                    // The key is built with the same Key call that SaveEventSelection uses, so a
                    // stored selection matches these boxes on the next load.
                    string key = EventTrackingCatalog.Key(def.LogName, def.EventId);
                    CheckBox box = new CheckBox
                    {
                        Text = $"  {def.EventId}    {def.Description}    [{def.LogName}]",
                        Checked = selected.Contains(key),
                        Location = new Point(10, y),
                        AutoSize = true,
                        Font = new Font("Segoe UI", 9f),
                        ForeColor = Color.FromArgb(40, 60, 100)
                    };
                    tab.Controls.Add(box);
                    checkboxes.Add((def, box));
                    y += 24;
                }
            }

            /// <summary>
            /// Sizes tabEvt to about the left half of scEventsToTrack, below the ey offset, with at
            /// least 300 in each dimension. A 1000x700 client area with ey 40 gives 470 x 644. A
            /// zero or negative client size leaves the size unchanged.
            /// </summary>
            internal void LayoutEventTabs()
            {
                int width = appSettingsSection.scEventsToTrack.ClientSize.Width;
                int height = appSettingsSection.scEventsToTrack.ClientSize.Height;
                if (width <= 0 || height <= 0)
                {
                    return;
                }
                tabEvt.Size = new Size(Math.Max(300, width / 2 - 30), Math.Max(300, height - ey - 16));
            }

            internal void OnEventTabsResize(object sender, EventArgs e)
            {
                LayoutEventTabs();
            }

            internal void OnEventTabsLayoutChanged(object sender, EventArgs e)
            {
                LayoutEventTabs();
            }

            /// <summary>
            /// Places pnlLogonTypes at the horizontal midpoint, at top ey, beside tabEvt, with at
            /// least 280 in each dimension. For a 1000x700 area with ey 40 the panel sits at (500,
            /// 40) with size 484 x 644. A zero or negative client size is skipped, as in
            /// LayoutEventTabs.
            /// </summary>
            internal void LayoutLogonTypesPanel()
            {
                int width = appSettingsSection.scEventsToTrack.ClientSize.Width;
                int height = appSettingsSection.scEventsToTrack.ClientSize.Height;
                if (width <= 0 || height <= 0)
                {
                    return;
                }
                int left = width / 2;
                int panelWidth = Math.Max(280, width - left - 16);
                int panelHeight = Math.Max(280, height - ey - 16);
                pnlLogonTypes.Location = new Point(left, ey);
                pnlLogonTypes.Size = new Size(panelWidth, panelHeight);
            }

            internal void OnLogonTypesResize(object sender, EventArgs e)
            {
                LayoutLogonTypesPanel();
            }

            internal void OnLogonTypesLayoutChanged(object sender, EventArgs e)
            {
                LayoutLogonTypesPanel();
            }

            /// <summary>
            /// The logon-type panel is visible only while tabLogon is the selected tab.
            /// </summary>
            internal void OnEventTabSelected(object sender, EventArgs e)
            {
                pnlLogonTypes.Visible = tabEvt.SelectedTab == tabLogon;
            }

            /// <summary>
            /// Persists both selections at once. The catalog keys of checked event boxes go through
            /// SaveSelection. The ints of checked logon-type entries are joined with commas under
            /// TrackedLogonTypes, so checked entries 2 and 10 give "2,10" and none checked stores
            /// an empty string. The saved label then shows the current time.
            /// </summary>
            internal void SaveEventSelection()
            {
                EventTrackingCatalog.SaveSelection(checkboxes
                    .Where(p => p.Item2.Checked)
                    .Select(p => EventTrackingCatalog.Key(p.Item1.LogName, p.Item1.EventId)));
                IEnumerable<string> logonTypes = lgnCheckboxes
                    .Where(p => p.Item2.Checked)
                    .Select(p => p.Item1.ToString());
                AuditService.SetAppKv("TrackedLogonTypes", string.Join(",", logonTypes));
                lblEventsSaved.Text = $"✔ Saved at {DateTime.Now:HH:mm:ss}.";
                lblEventsSaved.ForeColor = Color.FromArgb(30, 110, 40);
            }

            internal void OnSaveClicked(object sender, EventArgs e)
            {
                SaveEventSelection();
            }

            /// <summary>
            /// Each toggle rewrites the full selection, not only the box that changed.
            /// </summary>
            internal void OnEventCheckChanged(object sender, EventArgs e)
            {
                SaveEventSelection();
            }

            internal void OnLogonTypeCheckChanged(object sender, EventArgs e)
            {
                SaveEventSelection();
            }
        }

        /// <summary>
        /// Holds a hub section name and navigates back to it. It passes false as the second
        /// NavigateToSection argument, whereas the card classes pass true.
        /// </summary>
        private sealed class ParentHubLink
        {
            public string parentHub;
            public AppSettingsSectionScope scope;

            internal void Navigate()
            {
                scope.NavigateToSection(parentHub, false);
            }
        }

        /// <summary>
        /// Keeps the template description panel on the Organisation page on the right side and
        /// keeps its text in step with the staged template file.
        /// </summary>
        private sealed class DocTemplateInfoPanel
        {
            public Panel pnlDocIcon;
            public Label lblDocInfoBody;
            public Label lblDocInfoStatus;
            public Control dtClear;
            public Control dtBrowse;
            public LinkLabel lnkTemplateSettings;
            public AppSettingsSectionScope scope;

            /// <summary>
            /// Bounds change only when scOrg is wider than 600 pixels; narrower, the panel keeps
            /// its previous bounds. At 1200x800 the panel width is 576, left is 608, top is 60,
            /// height is 724 and the body label width is 544. BringToFront runs in both cases so
            /// the panel stays above sibling controls.
            /// </summary>
            internal void LayoutDocInfoPanel()
            {
                int width = scope.scOrg.ClientSize.Width;
                int height = scope.scOrg.ClientSize.Height;
                if (width > 600)
                {
                    int panelWidth = Math.Max(280, width / 2 - 24);
                    int left = Math.Max(20, width - panelWidth - 16);
                    int top = 60;
                    int panelHeight = Math.Max(300, height - top - 16);
                    pnlDocIcon.Location = new Point(left, top);
                    pnlDocIcon.Size = new Size(panelWidth, panelHeight);
                    lblDocInfoBody.Width = Math.Max(200, panelWidth - 32);
                }
                pnlDocIcon.BringToFront();
            }

            /// <summary>
            /// A null staged path becomes empty, which fails the existence check and falls into the
            /// no-template text. When the file exists, it is opened with Open XML. A tick is
            /// appended to the header, style and image bullets when a header part, a style
            /// definitions part or any image (in the main part or a header) is found. A read
            /// failure replaces the description with the error message, while the status line still
            /// reports the template as loaded.
            /// </summary>
            internal void RefreshDocTemplateInfo()
            {
                string path = scope.docTemplateStaged ?? "";
                bool exists = !string.IsNullOrEmpty(path) && File.Exists(path);
                string fileName = exists ? Path.GetFileName(path) : "";
                if (exists)
                {
                    lblDocInfoStatus.Text = "✔  Template loaded: " + fileName;
                    lblDocInfoStatus.ForeColor = Color.FromArgb(30, 110, 40);
                    string body = "";
                    try
                    {
                        // Opened read-only, and the using block releases the file when it ends.
                        using (WordprocessingDocument doc = WordprocessingDocument.Open(path, false))
                        {
                            MainDocumentPart main = doc.MainDocumentPart;
                            // The null-conditional chain treats a missing main part as having no
                            // headers or images instead of throwing.
                            bool hasHeaders = main?.HeaderParts?.Any() ?? false;
                            bool hasImages = (main?.ImageParts?.Any() ?? false)
                                || (main?.HeaderParts?.Any(h => h.ImageParts?.Any() ?? false) ?? false);
                            bool hasStyles = main?.StyleDefinitionsPart != null;
                            body = "When this template is used, Lordalin will:\n\n  •  Preserve ALL template pages (cover page, branding, layout)\n  •  Keep all headers"
                                + (hasHeaders ? " ✔" : "")
                                + " (including watermarks and logos)\n  •  Apply template styles"
                                + (hasStyles ? " ✔" : "")
                                + " (fonts, colours, headings)\n  •  Retain all template images"
                                + (hasImages ? " ✔" : "")
                                + "\n  •  Insert Lordalin assessment content AFTER the template pages\n  •  Replace ONLY the document footer with:\n"
                                + $"       \"Generated by Lordalin - {DateTime.Now.Year} BrivaRia Inc. Confidential\"\n\n"
                                + "The generated document will fully reflect your\norganisation’s branding, watermarks, fonts, and styles.";
                        }
                    }
                    catch (Exception ex)
                    {
                        body = "Could not read template: " + ex.Message;
                    }
                    lblDocInfoBody.Text = body;
                    return;
                }
                // Shown when no path is staged or the staged file no longer exists.
                lblDocInfoStatus.Text = "No template — Lordalin default layout";
                lblDocInfoStatus.ForeColor = Color.FromArgb(120, 100, 40);
                lblDocInfoBody.Text = "Without a customer template, Lordalin generates\ndocuments using its built-in layout:\n\n  •  Cover page with org name and logo (if uploaded)\n  •  Table of Contents (auto-updated on open)\n  •  Introduction, Executive Summary, Statistics\n  •  Per-role Health and Security chapters\n  •  Footer: Lordalin logo + caption + page number\n\nTo use your organisation’s branding, upload\na .docx template using the Browse button.";
            }

            internal void OnOrgResize(object sender, EventArgs e)
            {
                LayoutDocInfoPanel();
            }

            /// <summary>
            /// Layout and template text are both redone whenever the page is shown, so a template
            /// staged elsewhere is reflected on return.
            /// </summary>
            internal void OnOrgShown(object sender, EventArgs e)
            {
                LayoutDocInfoPanel();
                RefreshDocTemplateInfo();
            }

            /// <summary>
            /// Only the transition to visible triggers work; hiding the page does nothing.
            /// </summary>
            internal void OnOrgVisibleChanged(object sender, EventArgs e)
            {
                if (scope.scOrg.Visible)
                {
                    LayoutDocInfoPanel();
                    RefreshDocTemplateInfo();
                }
            }

            /// <summary>
            /// Places the link 16 pixels right of dtClear, or of dtBrowse when dtClear is null,
            /// vertically centred on that control. An anchor at top 100 with height 30 and a link
            /// height of 20 gives y 105. With neither control set, the link stays where it is.
            /// </summary>
            internal void PositionTemplateSettingsLink()
            {
                Control anchor = dtClear ?? dtBrowse;
                if (anchor == null)
                {
                    return;
                }
                int x = anchor.Right + 16;
                int y = anchor.Top + (anchor.Height - lnkTemplateSettings.Height) / 2;
                lnkTemplateSettings.Location = new Point(x, y);
                lnkTemplateSettings.BringToFront();
            }

            internal void OnLinkAnchorResize(object sender, EventArgs e)
            {
                PositionTemplateSettingsLink();
            }

            internal void OnLinkAnchorShown(object sender, EventArgs e)
            {
                PositionTemplateSettingsLink();
            }

            /// <summary>
            /// Repositions only while scOrg is visible.
            /// </summary>
            internal void OnLinkAnchorVisibleChanged(object sender, EventArgs e)
            {
                if (scope.scOrg.Visible)
                {
                    PositionTemplateSettingsLink();
                }
            }
        }

        /// <summary>
        /// The fields list holds the settings key, label text and text box for each field. AddField
        /// fills it, SetField and ApplyDetected write into its boxes, and OnSave reads all of them.
        /// </summary>
        private sealed class TemplateSettingsFields
        {
            public List<(string, string, TextBox)> fields;
            public Label lblTplStatus;
            public AppSettingsSectionScope scope;

            /// <summary>
            /// The label goes at x 20 and a 180-wide text box at x 220 on the same row. The box
            /// starts with GetTemplateSetting(key, defaultVal). The field is also recorded so that SetField and
            /// OnSave can find it by key.
            /// </summary>
            internal void AddField(string key, string label, int rowY, string defaultVal)
            {
                scope.scTemplateSettings.Controls.Add(MainForm.MakeLabelAt(label, 20, rowY));
                TextBox box = MainForm.MakeTextBoxAt(220, rowY, 180, MainForm.GetTemplateSetting(key, defaultVal));
                scope.scTemplateSettings.Controls.Add(box);
                fields.Add((key, label, box));
            }

            /// <summary>
            /// Copies the inspector's detected values into the matching boxes. Point sizes use
            /// plain ToString, and margins use two decimals, so 1 becomes 1.00 in a culture with a
            /// dot separator. Null results become null strings, which SetField skips, so undetected
            /// settings keep whatever the box already held.
            /// </summary>
            internal void ApplyDetected(DocxTemplateInspector.Result res)
            {
                SetField("BodyFont", res.BodyFont);
                SetField("BodyPointSize", res.BodyPointSize?.ToString());
                SetField("Heading1Font", res.Heading1Font);
                SetField("Heading1PointSize", res.Heading1PointSize?.ToString());
                SetField("Heading1ColorHex", res.Heading1ColorHex);
                SetField("Heading2Font", res.Heading2Font);
                SetField("Heading2PointSize", res.Heading2PointSize?.ToString());
                SetField("Heading2ColorHex", res.Heading2ColorHex);
                SetField("Heading3Font", res.Heading3Font);
                SetField("Heading3PointSize", res.Heading3PointSize?.ToString());
                SetField("Heading3ColorHex", res.Heading3ColorHex);
                SetField("PageMarginTopIn", res.PageMarginTopIn?.ToString("F2"));
                SetField("PageMarginBottomIn", res.PageMarginBottomIn?.ToString("F2"));
                SetField("PageMarginLeftIn", res.PageMarginLeftIn?.ToString("F2"));
                SetField("PageMarginRightIn", res.PageMarginRightIn?.ToString("F2"));
            }

            /// <summary>
            /// Null or empty values are ignored. When no field has the key, FirstOrDefault returns
            /// a default tuple whose TextBox is null, so nothing is written.
            /// </summary>
            internal void SetField(string key, string val)
            {
                if (string.IsNullOrEmpty(val))
                {
                    return;
                }
                (string, string, TextBox) field = fields.FirstOrDefault(x => x.Item1 == key);
                if (field.Item3 != null)
                {
                    field.Item3.Text = val;
                }
            }

            /// <summary>
            /// Needs the template staged on the Organisation page to exist on disk; otherwise it
            /// reports that and stops. An inspector error is shown, and no box is changed. A
            /// successful detection only fills the boxes, and nothing is stored until OnSave.
            /// </summary>
            internal void OnAutoDetect(object sender, EventArgs e)
            {
                string path = scope.docTemplateStaged ?? "";
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    lblTplStatus.Text = "No template selected on Organisation page.";
                    lblTplStatus.ForeColor = Color.FromArgb(160, 80, 0);
                    return;
                }
                DocxTemplateInspector.Result result = DocxTemplateInspector.Inspect(path);
                if (!string.IsNullOrEmpty(result.Error))
                {
                    lblTplStatus.Text = "⚠ " + result.Error;
                    lblTplStatus.ForeColor = Color.FromArgb(160, 30, 30);
                    return;
                }
                ApplyDetected(result);
                lblTplStatus.Text = $"✔ Auto-detected at {DateTime.Now:HH:mm:ss}.";
                lblTplStatus.ForeColor = Color.FromArgb(30, 110, 40);
            }

            internal void OnSave(object sender, EventArgs e)
            {
                // Stores each field's trimmed text under TplSet_ plus its key, for example
                // BodyFont under TplSet_BodyFont. An empty box stores an empty string.
                foreach ((string key, string _, TextBox box) in fields)
                {
                    AuditService.SetAppKv("TplSet_" + key, box.Text.Trim());
                }
                lblTplStatus.Text = $"✔ Saved at {DateTime.Now:HH:mm:ss}.";
                lblTplStatus.ForeColor = Color.FromArgb(30, 110, 40);
            }
        }

        private sealed class TotpLayout
        {
            public Control totpHdr;
            public Control totpList;
            public Control totpBtn;
            public AppSettingsSectionScope scope;

            /// <summary>
            /// Pins the 320-wide list to the right edge of scSecurity with a 16-pixel margin, but
            /// never left of x 380: a width of 1000 gives left 664, and a width of 600 clamps to
            /// 380. The list height is the client height minus 88, with a minimum of 120. The
            /// button is right-aligned with the list, 8 pixels below it.
            /// </summary>
            internal void Arrange()
            {
                int left = Math.Max(380, scope.scSecurity.ClientSize.Width - 320 - 16);
                totpHdr.Location = new Point(left, 16);
                totpList.Location = new Point(left, 38);
                totpList.Size = new Size(320, Math.Max(120, scope.scSecurity.ClientSize.Height - 38 - 50));
                totpBtn.Location = new Point(left + 320 - totpBtn.Width, totpList.Bottom + 8);
            }

            internal void OnSecurityResize(object sender, EventArgs e)
            {
                Arrange();
            }
        }

        /// <summary>
        /// Click and activate both navigate to the captured section with false, like ParentHubLink.
        /// </summary>
        private sealed class SectionLink
        {
            public string snCaptured;
            public AppSettingsSectionScope scope;

            internal void OnClick(object sender, EventArgs e)
            {
                scope.NavigateToSection(snCaptured, false);
            }

            internal void OnActivate(object sender, EventArgs e)
            {
                scope.NavigateToSection(snCaptured, false);
            }
        }

        /// <summary>
        /// A clickable card that navigates with true; mouse enter and leave swap its background
        /// between hoverBg and baseBg.
        /// </summary>
        private sealed class SectionCard
        {
            public string sectionName;
            public Panel card;
            public Color hoverBg;
            public Color baseBg;
            public AppSettingsSectionScope scope;

            internal void OnClick(object sender, EventArgs e)
            {
                scope.NavigateToSection(sectionName, true);
            }

            internal void OnMouseEnter(object sender, EventArgs e)
            {
                card.BackColor = hoverBg;
            }

            internal void OnMouseLeave(object sender, EventArgs e)
            {
                card.BackColor = baseBg;
            }
        }

        private sealed class ConnectionTest
        {
            public string selType;
            public string connStr;
            public AppSettingsSectionScope scope;

            /// <summary>
            /// Runs the connection test on the calling thread. Invoke then posts the label update
            /// to the thread that owns that control, so Run can be called from a worker thread. An
            /// empty or null error string counts as success.
            /// </summary>
            internal void Run()
            {
                string err = AuditService.TestExternalConnection(selType, connStr);
                scope.gjy.gcc.fzg.Invoke(new Action(() =>
                {
                    scope.lblArcTestResult.Text = string.IsNullOrEmpty(err) ? "✔ Connected successfully" : "✘ " + err;
                    scope.lblArcTestResult.ForeColor = string.IsNullOrEmpty(err) ? Color.FromArgb(20, 100, 20) : Color.FromArgb(160, 30, 30);
                }));
            }
        }

        /// <summary>
        /// Same click and hover behaviour as SectionCard, with its own colour fields.
        /// </summary>
        private sealed class ChildCard
        {
            public string childName;
            public Panel card;
            public Color hoverBg2;
            public Color baseBg2;
            public AppSettingsSectionScope scope;

            internal void OnClick(object sender, EventArgs e)
            {
                scope.NavigateToSection(childName, true);
            }

            internal void OnMouseEnter(object sender, EventArgs e)
            {
                card.BackColor = hoverBg2;
            }

            internal void OnMouseLeave(object sender, EventArgs e)
            {
                card.BackColor = baseBg2;
            }
        }

        private sealed class HubLayout
        {
            public FlowLayoutPanel hubFlow;
            public Panel hubPanel;
            public AppSettingsSectionScope scope;

            /// <summary>
            /// Keeps hubFlow 40 narrower and 70 shorter than hubPanel, each at least 200, so a
            /// 600x400 panel gives a 560 x 330 flow.
            /// </summary>
            internal void OnHubPanelResize(object sender, EventArgs e)
            {
                hubFlow.Size = new Size(Math.Max(200, hubPanel.ClientSize.Width - 40), Math.Max(200, hubPanel.ClientSize.Height - 70));
            }
        }

        /// <summary>
        /// Same behaviour as ChildCard, but it reaches the scope through the hub's layout object.
        /// </summary>
        private sealed class HubChildCard
        {
            public string childName;
            public Panel card;
            public Color hoverBg;
            public Color baseBg;
            public HubLayout hub;

            internal void OnClick(object sender, EventArgs e)
            {
                hub.scope.NavigateToSection(childName, true);
            }

            internal void OnMouseEnter(object sender, EventArgs e)
            {
                card.BackColor = hoverBg;
            }

            internal void OnMouseLeave(object sender, EventArgs e)
            {
                card.BackColor = baseBg;
            }
        }

        private sealed class EngineTileLayout
        {
            public Panel engineTile;
            public FlowLayoutPanel flow;

            /// <summary>
            /// Puts the flow in the right half of the tile, starting at y 240 with 20-pixel
            /// margins. An 800x600 tile gives location (400, 240) and size 380 x 340. A zero or
            /// negative client size is skipped. The anchor is set to all four edges, so the flow
            /// also stretches between Arrange calls.
            /// </summary>
            internal void Arrange()
            {
                int width = engineTile.ClientSize.Width;
                int height = engineTile.ClientSize.Height;
                if (width <= 0 || height <= 0)
                {
                    return;
                }
                int left = width / 2;
                flow.Location = new Point(left, 240);
                flow.Size = new Size(Math.Max(240, width - left - 20), Math.Max(160, height - 240 - 20));
                flow.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            }

            internal void OnTileResize(object sender, EventArgs e)
            {
                Arrange();
            }

            internal void OnTileLayoutChanged(object sender, EventArgs e)
            {
                Arrange();
            }
        }

        private sealed partial class EngineMigrationItem
        {
            public CheckBox cb;
            public string engineKey;
            public string displayName;
            public TextBox lblMigrateStatus;
            public AppSettingsSectionScope scope;
            public Action<(int, int)> progressCallback;
        }
    }

    public partial class MainForm
    {
        private sealed partial class EventTrackingPage
        {
            public CheckBox chkShowLordalinEvents;
            public Label lblEventsSaved;
            public Panel pnlLogonTypes;
            public TabControl tabEvt;
            /// <summary>
            /// tabLogon is compared with tabEvt.SelectedTab to decide whether pnlLogonTypes is
            /// shown.
            /// </summary>
            public TabPage tabLogon;
        }
    }

    public partial class MainForm
    {
        private sealed partial class EventTrackingPage
        {
            public AppSettingsSectionScope appSettingsSection;
            /// <summary>
            /// Shared top offset used both for sizing tabEvt and for placing pnlLogonTypes.
            /// </summary>
            public int ey;
            /// <summary>
            /// Loaded once when the page object is created, so boxes built later start from the
            /// selection stored at that moment.
            /// </summary>
            public HashSet<string> selected = EventTrackingCatalog.LoadSelection();
            public List<(EventTrackingCatalog.EventDef, CheckBox)> checkboxes = new();
            /// <summary>
            /// Pairs an int with its checkbox; SaveEventSelection writes out the ints of the
            /// checked ones.
            /// </summary>
            public List<(int, CheckBox)> lgnCheckboxes = new();
        }
    }
}
