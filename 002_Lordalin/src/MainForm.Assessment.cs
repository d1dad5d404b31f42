/*
 * Holds the assessment page's shared state and navigation logic. It keeps the form reference, the
 * highlighted nav panel, the detail panels keyed by name and the expand state of the "Other"
 * group. Severity predicates let an accepted risk override a finding's own severity.
 * ActivateNavButton restyles the old and new nav panels and shows one detail panel.
 * ShowEventLogFor jumps to the event log view, fills its filters from a finding, and then triggers
 * a fetch after the UI has settled.
 */
using Lordalin.Helpers;
using Lordalin.Services;
using System;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinForms = System.Windows.Forms;

namespace Lordalin
{
    public partial class MainForm
    {
        private sealed partial class AssessmentPageScope
        {
            /// <summary>
            /// Every method dereferences this form reference, so it must be assigned before any
            /// member of the scope runs.
            /// </summary>
            public MainForm ffp = null!;
            public Panel? activeNavBtn;
            /// <summary>
            /// Keys are compared ordinally against a nav panel's string Tag, and ActivateNavButton
            /// shows only the panel whose key equals that Tag.
            /// </summary>
            public Dictionary<string, Panel> detailPanels = new(StringComparer.Ordinal);
            public bool _otherExpanded;
            public List<Panel> _otherSubBtns = new();
            public Label btnOtherLbl = null!;
            /// <summary>
            /// Cached on first use so repeated ShowEventLogFor calls queue the same RunEventFetch
            /// delegate instead of allocating a new one each time.
            /// </summary>
            public Action? deferredEventFetch;

            /// <summary>
            /// Colours are read from the dark-mode setting once at creation, so a button made
            /// before a theme change keeps its old colours.
            /// </summary>
            internal System.Windows.Forms.Button MakeToolbarButton(string label, int w)
            {
                var btn = new System.Windows.Forms.Button
                {
                    Text      = label,
                    Size      = new Size(w, 28),
                    Margin    = new Padding(0, 0, 4, 0),
                    FlatStyle = FlatStyle.Flat,
                    Font      = new Font("Segoe UI", 8.5f),
                    ForeColor = ffp._userSettings.DarkMode ? DkFgMuted : Color.FromArgb(40, 60, 120),
                    BackColor = ffp._userSettings.DarkMode ? DkNav : Color.FromArgb(205, 215, 240),
                    Cursor    = System.Windows.Forms.Cursors.Hand
                };
                btn.FlatAppearance.BorderSize  = 0;
                btn.FlatAppearance.BorderColor = Color.FromArgb(160, 180, 225);
                return btn;
            }

            /// <summary>
            /// The lookup key is "OV|server|check" in lower case, so "CA01" with check "CRL"
            /// becomes "OV|ca01|crl" and matches however the stored key was cased. An accepted
            /// entry replaces the finding's severity with "Risk Accepted", so every predicate below
            /// sees the override, and an accepted Critical finding makes IsCritical false.
            /// </summary>
            internal string GetEffectiveSeverity(PkiRiskFinding f)
            {
                string key = "OV|" + f.Server.ToLowerInvariant() + "|" + f.CheckName.ToLowerInvariant();
                if (ffp._acceptedRisks.ContainsKey(key)) return "Risk Accepted";
                return f.Severity;
            }

            /// <summary>
            /// Each predicate is an exact, case-sensitive string comparison, so a severity spelled
            /// any other way matches none of them.
            /// </summary>
            internal bool IsGood(PkiRiskFinding f) => GetEffectiveSeverity(f) == "Good";
            internal bool IsGoodOrInformational(PkiRiskFinding f) { string s = GetEffectiveSeverity(f); return s == "Good" || s == "Informational"; }
            internal bool IsCritical(PkiRiskFinding f) => GetEffectiveSeverity(f) == "Critical";
            internal bool IsHigh(PkiRiskFinding f) => GetEffectiveSeverity(f) == "High";
            internal bool IsModerate(PkiRiskFinding f) => GetEffectiveSeverity(f) == "Moderate";
            internal bool IsLow(PkiRiskFinding f) => GetEffectiveSeverity(f) == "Low";
            internal bool IsInformational(PkiRiskFinding f) => GetEffectiveSeverity(f) == "Informational";
            internal bool IsRiskAccepted(PkiRiskFinding f) => GetEffectiveSeverity(f) == "Risk Accepted";

            /// <summary>
            /// Tag must be a string (or null) on both panels, because it is cast directly. The
            /// previous panel is restored before the new one is highlighted, so the same panel
            /// clicked twice ends up highlighted.
            /// </summary>
            internal void ActivateNavButton(Panel btn)
            {
                // Leaving the Survey page runs the survey lock callback first, if one is set.
                if (activeNavBtn != null && (string)activeNavBtn.Tag == "Survey")
                    ffp._surveyLock?.Invoke();

                if (activeNavBtn != null)
                {
                    activeNavBtn.BackColor = ffp._userSettings.DarkMode ? DkNav : ClrBtnBlue;
                    foreach (Control c in activeNavBtn.Controls) { c.BackColor = Color.Transparent; c.ForeColor = Color.White; }
                }

                btn.BackColor = ffp._userSettings.DarkMode ? DkNavAct : Color.FromArgb(220, 235, 255);
                foreach (Control c in btn.Controls)
                {
                    c.BackColor = Color.Transparent;
                    c.ForeColor = ffp._userSettings.DarkMode ? Color.White : Color.FromArgb(20, 60, 120);
                }

                activeNavBtn = btn;

                // If no key matches the Tag, every detail panel is hidden.
                var target = (string)btn.Tag;
                foreach (var kvp in detailPanels)
                    kvp.Value.Visible = (kvp.Key == target);

                // The overview reloads from the database only after AuditService is initialized,
                // and it does so on every activation of Overview.
                if (target == "Overview" && Services.AuditService.IsInitialized)
                    ffp.LoadAssessmentFromDbAsync();
            }

            internal void ShowEventLogFor(string server, string level, string eventId)
            {
                var otherLbl    = ffp._asmntBtnOtherLbl;
                var otherBtns   = ffp._asmntOtherSubBtns;
                var evtSubBtn   = ffp._asmntEvtSubBtn;
                var activateBtn = ffp._asmntActivate;

                // Both the event sub-button and the activation delegate are required, and the
                // method returns before touching any UI if either is missing.
                if (evtSubBtn == null || activateBtn == null) return;

                // This path only ever expands the "Other" group and never collapses it. It updates
                // the form-level label and sub-buttons and sets the same flag that ToggleOther
                // flips.
                if (!_otherExpanded)
                {
                    _otherExpanded = true;
                    if (otherLbl != null)
                        otherLbl.Text = Lang.T("   ▼   Other");
                    if (otherBtns != null)
                        foreach (var sb in otherBtns) sb.Visible = true;
                }

                ffp._tabs.SelectedIndex = 1;
                activateBtn(evtSubBtn);

                if (ffp._evtCmbServer != null)
                {
                    // An exact match is tried first, then the host part before the first dot is
                    // compared case-insensitively, so "ca01.corp.local" finds an item "CA01". If
                    // nothing matches, the first item is selected.
                    int idx = ffp._evtCmbServer.FindStringExact(server);
                    if (idx < 0 && !string.IsNullOrEmpty(server))
                    {
                        string shortName = server.Contains('.') ? server.Split('.')[0] : server;
                        for (int i = 0; i < ffp._evtCmbServer.Items.Count; i++)
                        {
                            string item = ffp._evtCmbServer.Items[i]?.ToString() ?? "";
                            string itemShort = item.Contains('.') ? item.Split('.')[0] : item;
                            if (itemShort.Equals(shortName, StringComparison.OrdinalIgnoreCase))
                            { idx = i; break; }
                        }
                    }
                    if (ffp._evtCmbServer.Items.Count > 0)
                        ffp._evtCmbServer.SelectedIndex = idx >= 0 ? Math.Min(idx, ffp._evtCmbServer.Items.Count - 1) : 0;
                }

                if (ffp._evtCmbLevel != null)
                {
                    // Finding levels map onto filter labels, for example "Task Err" to "Error +
                    // Critical" and "Task Warn" to "Warning+", with any other level becoming
                    // "All". A label absent from EvtLevelNames leaves the level combo unchanged.
                    string lvlTarget = level switch
                    {
                        "Error" or "Critical" or "Task Err" => "Error + Critical",
                        "Warning" or "Task Warn"            => "Warning+",
                        _                                   => "All",
                    };
                    int li = Array.IndexOf(EvtLevelNames, lvlTarget);
                    if (li >= 0) ffp._evtCmbLevel.SelectedIndex = li;
                }

                if (ffp._evtTxtId != null)
                    ffp._evtTxtId.Text = eventId;

                if (ffp._evtCmbTimeframe != null)
                {
                    // The list's own "Last 7d" item (168 hours).
                    int ti = ffp._evtCmbTimeframe.Items.Cast<dynamic>().ToList().FindIndex(i => (int)i.Hours == 168);
                    // Each item must expose an Hours member, because it is read dynamically. If no
                    // 168-hour entry exists, the timeframe stays as it was.
                    if (ti >= 0) ffp._evtCmbTimeframe.SelectedIndex = ti;
                }

                // The fetch is deferred through BeginInvoke so it runs after the combo and text
                // changes above are processed; the delegate is cached in deferredEventFetch.
                ffp.BeginInvoke(deferredEventFetch ?? (deferredEventFetch = RunEventFetch));
            }

            /// <summary>
            /// Does nothing when the fetch button has not been created.
            /// </summary>
            internal void RunEventFetch() => ffp._evtBtnFetch?.PerformClick();

            /// <summary>
            /// Flips the shared expand flag and applies it to this scope's label and sub-buttons,
            /// so the arrow glyph and their visibility always agree.
            /// </summary>
            internal void ToggleOther()
            {
                _otherExpanded = !_otherExpanded;
                btnOtherLbl.Text = _otherExpanded ? Lang.T("   ▼   Other") : Lang.T("   ▶   Other");
                foreach (var sb in _otherSubBtns)
                    sb.Visible = _otherExpanded;
            }

            /// <summary>
            /// Both the label and its panel are wired to the toggle so that a click anywhere on the
            /// "Other" row expands or collapses it.
            /// </summary>
            internal void OnOtherLabelClick(object sender, System.EventArgs e) => ToggleOther();
            internal void OnOtherPanelClick(object sender, System.EventArgs e) => ToggleOther();

            /// <summary>
            /// A null node is ignored; otherwise the values for the selected registry node are
            /// loaded asynchronously.
            /// </summary>
            internal async void OnRegistryNodeSelected(object sender, TreeViewEventArgs e)
            {
                if (e.Node == null) return;
                await ffp.LoadRegistryValuesAsync(e.Node);
            }

            internal async void OnExportPdfClick(object sender, System.EventArgs e)
            {
                await ffp.ExportOverviewToPdfAsync();
            }
        }
    }
}
