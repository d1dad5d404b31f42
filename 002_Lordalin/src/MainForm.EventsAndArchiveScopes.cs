/*
 * Fetches Windows event log records for the Event Logs tab and handles events for several other
 * tabs of the main form. FetchEventsAsync reads the filter controls and builds XPath queries. It
 * queries each selected server on its own background task, then merges, sorts and trims the rows
 * into the form's row list before calling the form's message filter. The scope classes reach the
 * form through flh.fin.ffp or scope.fin.ffp. They remove accepted risks after a PIN check with
 * audit logging, size a split container once and enable archive menu items.
 * MessageExpressionFilter matches '+' alternatives of '&' parts against a message and its Event
 * XML fields.
 */
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.DirectoryServices.ActiveDirectory;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm : Form
{
    private sealed partial class EventsTabScope
    {
        internal async Task FetchEventsAsync()
        {
            // The buttons stay disabled and the spinner stays visible for the whole fetch. The
            // finally block restores them, and so does the early return for an empty server set.
            evtBtnFetch.Enabled = false; evtBtnExport.Enabled = false;
            evtDgv.Rows.Clear();
            evtSpinPanel.Visible = true; evtSpinTimer.Start();
            // With nothing selected this falls back to "All Servers", which means every configured
            // server.
            string selServer   = evtCmbServer.SelectedItem?.ToString() ?? "All Servers";
            // The timeframe item's own Hours: 0 is no time limit, -1 the custom range.
            int tfHours = evtCmbTimeframe.SelectedItem is { } tf ? (int)((dynamic)tf).Hours : 0;
            // Math.Max maps a SelectedIndex of -1 (no selection) to the first entry of
            // EvtLevelNames.
            string selLevel    = EvtLevelNames[Math.Max(0, evtCmbLevel.SelectedIndex)];
            string idText      = evtTxtId.Text.Trim();
            // Empty or non-numeric text gives null, so no EventID clause is added. For example, "
            // 4624 " is trimmed and parses to 4624.
            int? evtIdFilter = int.TryParse(idText, out int parsedId) ? parsedId : null;
            // A hidden log or source box counts as its "All" placeholder, so a leftover selection
            // in it cannot narrow the query.
            string selLog     = (evtCmbLog.Visible ? (evtCmbLog.SelectedItem?.ToString() ?? "— All Logs —") : "— All Logs —");
            string selSource  = (evtCmbSource.Visible ? (evtCmbSource.SelectedItem?.ToString() ?? "— All Sources —") : "— All Sources —");
            bool useCustomLog    = selLog   != "— All Logs —";
            bool useCustomSource = selSource != "— All Sources —";
            bool isCustomTime = tfHours == -1;
            int days = 0, toDays = 0;
            DateTime? customFrom = null, customTo = null;
            if (isCustomTime) { customFrom = evtDtpFrom.Value; customTo = evtDtpTo.Value;
                // The server query counts back from now, so a custom range's window reaches back to
                // From in whole days, plus one so the edge day is covered. For example, From 2.3 days
                // ago becomes ceil(2.3) + 1 = 4. The exact From/To cut is applied to the merged rows
                // later. A From in the future still yields at least 1. The window ends at To in
                // whole days, less one, so the newest-first cap below is not spent on later events.
                days = Math.Max(1, (int)Math.Ceiling((DateTime.Now - customFrom.Value).TotalDays) + 1);
                // For example, To 3.7 days ago gives floor(3.7) - 1 = 2, so events newer than 2
                // days are cut on the server. A To within the last two days gives 0, which means
                // no lower bound.
                toDays = Math.Max(0, (int)Math.Floor((DateTime.Now - customTo.Value).TotalDays) - 1); }
            Dictionary<string,string> pkiServers = AppSettings.LoadPkiServers();
            // The server name is matched case-insensitively. Each entry keeps its role label as
            // the value.
            Dictionary<string,string> servers = selServer == "All Servers"
                ? pkiServers : pkiServers.Where(kv => kv.Key.Equals(selServer, StringComparison.OrdinalIgnoreCase))
                      .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            // The grid was already cleared above, so it stays empty when no server matches.
            if (servers.Count == 0) { evtLblStatus.Text = Lang.T("No servers configured."); evtSpinTimer.Stop(); evtSpinPanel.Visible = false; evtBtnFetch.Enabled = true; evtBtnExport.Enabled = true; return; }
            evtLblStatus.Text = Lang.T("Fetching from {0} server(s)…", servers.Count);
            // The server-side filter takes milliseconds, e.g. 8 hours = 8 * 3600 * 1000 =
            // 28,800,000. The long cast keeps a large custom range from overflowing int. No time
            // limit leaves the TimeCreated clause out.
            long msWindow = (isCustomTime ? (long)days * 24 : tfHours) * 3600L * 1000;
            // The clause starts with "and" because it is appended after the other conditions. The
            // lower bound is in milliseconds too: toDays 2 becomes 172,800,000, and the 3600L
            // keeps the product in long.
            string timeXPath = msWindow > 0 ? $"and TimeCreated[timediff(@SystemTime) <= {msWindow}{(toDays > 0 ? $" and timediff(@SystemTime) >= {toDays * 24 * 3600L * 1000}" : "")}]" : "";
            // Level 1 is Critical, 2 Error, 3 Warning, 4 Information and 0 LogAlways. Any other
            // choice, including the logon choices, falls to levels 1–4.
            string lvlXPath = selLevel switch { "Error + Critical" => "(Level=1 or Level=2)", "Warning+" => "(Level=1 or Level=2 or Level=3)", "Info" => "(Level=4 or Level=0)", _ => "(Level=1 or Level=2 or Level=3 or Level=4)" };
            // Logon / Logon Fail / Logoff are Security-Auditing events: only the Security log is read for them.
            string? secIdLevel = selLevel switch { "Logon" => "EventID=4624", "Logon Fail" => "EventID=4625", "Logoff" => "(EventID=4634 or EventID=4647)", _ => null };
            // The leading " and " joins this clause onto the level clause.
            string idXPath  = evtIdFilter.HasValue ? $" and EventID={evtIdFilter.Value}" : "";
            // The tuple holds time, server, role, log, provider, id, level label, short message,
            // full message and XML fields.
            var allRows = new List<(DateTime, string, string, string, string, int, string, string, string, List<(string, string)>)>();
            // Each server task may add errors from its own thread, so a concurrent bag is used.
            var fetchErrors = new System.Collections.Concurrent.ConcurrentBag<string>();
            try {
                // One Task.Run per server lets servers be queried in parallel. Each task fills and
                // returns its own batch, so fetchErrors is the only collection the tasks share.
                var tasks = servers.Select(kv => Task.Run(() => {
                    string serverAddr = kv.Key, roleLabel = kv.Value;
                    var batch = new List<(DateTime, string, string, string, string, int, string, string, string, List<(string, string)>)>();
                    string[] logsToQuery; string[] sources;
                    // A chosen log is the only log read, and a chosen source narrows it only if
                    // one is set. Otherwise the role's logs and services are used. For a logon
                    // level the log list is empty, so only the Security query below runs.
                    if (useCustomLog) { logsToQuery = [selLog]; sources = useCustomSource ? [selSource] : []; }
                    else { var l = RoleEventLogSources(roleLabel); logsToQuery = secIdLevel == null ? l.Logs : []; sources = l.Services; }
                    foreach (string logName in logsToQuery) {
                        try {
                            // Providers are filtered only when there are sources and no explicit
                            // event ID. Sources A and B give "(Provider[@Name='A'] or
                            // Provider[@Name='B']) and ". Escaping apostrophes as &apos; keeps
                            // each quoted name intact.
                            string providerXPath = sources.Length > 0 && !evtIdFilter.HasValue ? "(" + string.Join(" or ", sources.Select(p => $"Provider[@Name='{p.Replace("'", "&apos;")}']")) + ") and " : "";
                            string xpath = $"*[System[{providerXPath}{lvlXPath}{idXPath} " +
                                           $"and (EventID != 7036 or Level <= 3) " +
                                           $"{timeXPath}]]";
                            // At most 500 records are read per log per server. ReverseDirection
                            // reads newest first, so the cap keeps the most recent ones.
                            const int evtCap = 500; int evtN = 0;
                            using (var session = new EventLogSession(serverAddr)) {
                                var eq = new EventLogQuery(logName, PathType.LogName, xpath) { Session = session, ReverseDirection = true };
                                using var er = new EventLogReader(eq);
                                // Each record is disposed after use. The loop stops at the cap or
                                // when ReadEvent returns null.
                                for (EventRecord? ev; evtN < evtCap && (ev = er.ReadEvent()) != null; evtN++) using (ev) {
                                    string lvl = ev.Level switch { 1 => "Critical", 2 => "Error", 3 => "Warning", _ => ev.LevelDisplayName ?? "Info" };
                                    // A throw while formatting is caught and replaced by a
                                    // placeholder, so one record cannot fail the whole log.
                                    string fullMsg = ""; try { fullMsg = ev.FormatDescription() ?? ""; }
                                    catch { fullMsg = "(message not available)"; }
                                    string shortMsg = fullMsg.Replace('\r', ' ').Replace('\n', ' ');
                                    // Newlines are flattened for a one-line cell. A 620-character
                                    // message keeps its first 500 characters plus "…", while the
                                    // full text is kept separately.
                                    if (shortMsg.Length > 500) shortMsg = shortMsg[..500] + "…";
                                    // A record with no TimeCreated gets DateTime.MinValue. It
                                    // sorts last and falls outside any custom range.
                                    batch.Add((ev.TimeCreated?.ToLocalTime() ?? DateTime.MinValue, serverAddr, roleLabel, logName, ev.ProviderName ?? "", ev.Id, lvl, shortMsg, fullMsg, GetEventXmlFields(ev)));
                                }
                            }
                        } catch (Exception ex) { fetchErrors.Add($"{serverAddr}/{logName}: {ex.Message}"); }
                    }
                    // Also query Security Auditing for logon/logoff events (skip if a specific Log is selected).
                    bool showSecurity = !useCustomLog && (selLevel == "All" || selLevel == "Info" || secIdLevel != null);
                    // Security logon/logoff events are added only when no specific log is chosen
                    // and the level is All, Info or one of Logon / Logon Fail / Logoff.
                    if (showSecurity) {
                        try {
                            // A typed event ID replaces the level-based ID set. For example, 4625
                            // with level All queries only 4625 in Security. The level clause is
                            // not applied to this query.
                            string secIdClause = evtIdFilter.HasValue ? $"EventID={evtIdFilter.Value}" : secIdLevel ?? "(EventID=4624 or EventID=4625 or EventID=4634 or EventID=4647)";
                            string secXpath = $"*[System[Provider[@Name='Microsoft-Windows-Security-Auditing'] and {secIdClause} {timeXPath}]]";
                            using var session2 = new EventLogSession(serverAddr);
                            var eq2 = new EventLogQuery("Security", PathType.LogName, secXpath) { Session = session2, ReverseDirection = true };
                            using var er2 = new EventLogReader(eq2);
                            const int evtCap2 = 500; int evtN2 = 0;
                            for (EventRecord? ev2; evtN2 < evtCap2 && (ev2 = er2.ReadEvent()) != null; evtN2++) using (ev2) {
                                // The level column shows the logon category, not the numeric
                                // level.
                                string lvl = ev2.Id switch { 4624 => "Logon", 4625 => "Logon Fail", 4634 or 4647 => "Logoff", _ => "Audit" };
                                string full2 = ""; try { full2 = ev2.FormatDescription() ?? ""; } catch { full2 = "(message not available)"; }
                                string short2 = full2.Replace('\r', ' ').Replace('\n', ' ');
                                if (short2.Length > 500) short2 = short2[..500] + "…";
                                batch.Add((ev2.TimeCreated?.ToLocalTime() ?? DateTime.MinValue, serverAddr, roleLabel, "Security", ev2.ProviderName ?? "", ev2.Id, lvl, short2, full2, GetEventXmlFields(ev2)));
                            }
                        } catch (Exception ex) { fetchErrors.Add(serverAddr + "/Security: " + ex.Message); }
                    }
                    // The batch is merged on the UI side after the await.
                    return batch;
                })).ToList();
                // Hard overall timeout so a single unreachable server can't hang the whole fetch.
                const int fetchTimeoutMs = 45000;
                // If the delay finishes first, timedOut is true. Tasks still running are not
                // cancelled, and their results are dropped.
                var whenAll = Task.WhenAll(tasks);
                bool timedOut = await Task.WhenAny(whenAll, Task.Delay(fetchTimeoutMs)) != whenAll;
                foreach (var t in tasks) {
                    // Only finished tasks contribute rows. Each task still running adds one
                    // timeout message, and a faulted task adds nothing.
                    if (t.Status == TaskStatus.RanToCompletion) allRows.AddRange(t.Result);
                    else if (!t.IsCompleted) fetchErrors.Add(Lang.T("One server did not respond within 45 s — check the Windows Event Log service and firewall rules (port 135 + dynamic RPC)."));
                }
                // The generic timeout message is added only when no other error was recorded.
                if (timedOut && fetchErrors.IsEmpty) fetchErrors.Add(Lang.T("Fetch timed out after 45 s."));
                // Rows from all servers are sorted newest first by time.
                allRows.Sort((a, b) => b.Item1.CompareTo(a.Item1));
                if (customFrom.HasValue && customTo.HasValue) {
                    var cf = customFrom.Value; var ct = customTo.Value;
                    // The exact custom cut keeps rows from From to To, both ends included.
                    allRows = allRows.Where(r => r.Item1 >= cf && r.Item1 <= ct).ToList();
                }
                // The form's list is refilled in place rather than replaced, and the message
                // filter then rebuilds the grid from it.
                evtAllRows.Clear(); evtAllRows.AddRange(allRows);
                evtApplyFilter();
                // The count is the number of entries in the bag, and it includes the timeout
                // messages.
                string errNote = fetchErrors.IsEmpty ? "" : Lang.T("  ⚠ {0} log(s) inaccessible.", fetchErrors.Count);
                string rangeNote = isCustomTime ? $"{customFrom:yyyy-MM-dd HH:mm} → {customTo:yyyy-MM-dd HH:mm}" : evtCmbTimeframe.Text;
                evtLblStatus.Text = evtAllRows.Count == 0 ? Lang.T("No matching events found.") + errNote : Lang.T("{0} event(s) — {1}, {2}.{3}  Double-click a row to copy the message.", evtAllRows.Count, selServer, rangeNote, errNote);
                // The status turns orange in either theme when any error was recorded. Otherwise
                // it uses the theme's muted color.
                evtLblStatus.ForeColor = !fetchErrors.IsEmpty ? (evtDark ? Color.FromArgb(255,200,100) : Color.FromArgb(180,80,0)) : (evtDark ? DkFgMuted : Color.FromArgb(100,100,120));
            } catch (Exception ex) { evtLblStatus.Text = Lang.T("Fetch error: {0}", ex.Message); evtLblStatus.ForeColor = Color.FromArgb(180,40,40); }
            finally { evtSpinTimer.Stop(); evtSpinPanel.Visible = false; evtBtnFetch.Enabled = true; evtBtnExport.Enabled = true; }
        }
        internal async void OnFetchClick(object? sender, EventArgs e)
        {
            // Under a trial license, nothing is fetched when ConsumeTrialRefresh returns false.
            if (flh.fin.ffp._licenseStatus == AppSettings.LicenseStatus.Trial && !flh.fin.ffp.ConsumeTrialRefresh(evtBtnFetch)) return;
            await FetchEventsAsync();
        }
        internal void OnLevelChanged(object? sender, EventArgs e)
        {
            // This reapplies the form's message filter to the loaded rows without fetching again.
            evtApplyFilter();
        }
        internal void OnIdKeyDown(object? sender, KeyEventArgs e)
        {
            // SuppressKeyPress keeps the Enter key from reaching the text box.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; evtApplyFilter(); }
        }
        internal void OnExportClick(object? sender, EventArgs e)
        {
            flh.fin.ffp.ExportEventLogGrid(evtDgv);
        }
    }
    /// <summary>
    /// Matches a filter expression in which '+' separates alternatives and '&amp;' joins parts that
    /// must all be found.
    /// </summary>
    private sealed class MessageExpressionFilter
    {
        /// <summary>
        /// The filter expression; its '+' separates alternatives.
        /// </summary>
        public string expr;
        internal bool MatchesAnyTerm(string message)
        {
            // For example, "disk&full+timeout" matches a message containing both disk and full, or
            // one containing timeout. An empty expression yields no terms and returns false.
            foreach (var term in expr.Split('+', StringSplitOptions.RemoveEmptyEntries))
                if (MessageMatchesTerm(message, term)) return true;
            return false;
        }
        internal bool MatchesRow((DateTime Date, string Server, string RoleComputer, string LogName, string Provider, int EventId, string Level, string ShortMsg, string FullMsg, List<(string Name, string Value)> XmlFields) r)
        {
            // The searched text is the full message plus every Name=Value XML field, so field
            // values can match too.
            return MatchesAnyTerm(BuildMessageCorpus(r.FullMsg, r.XmlFields));
        }
    }
    /// <summary>
    /// Sets the configuration split's initial layout once, on the first layout where the container
    /// is wide enough.
    /// </summary>
    private sealed class ConfigSplitScope
    {
        public bool cfgSplitReady;
        public SplitContainer cfgSplit;
        internal void OnCfgSplitLayout(object? sender, LayoutEventArgs e)
        {
            // Nothing happens until the width reaches 390, so the 180 and 200 minimum panel sizes
            // both fit. After the first run the flag makes this a no-op.
            if (cfgSplitReady || cfgSplit.Width < 390) return;
            cfgSplitReady = true;
            // A width of 450 gives 450 - 204 = 246, which lies within 180–280. A width of 600
            // gives 396, which is clamped to 280.
            cfgSplit.SplitterDistance = Math.Max(180, Math.Min(280, cfgSplit.Width - 204));
            cfgSplit.Panel1MinSize = 180;
            cfgSplit.Panel2MinSize = 200;
        }
    }
    /// <summary>
    /// Handles removing accepted-risk entries and refreshes the accepted-risks list when the detail
    /// view shows.
    /// </summary>
    private sealed class AcceptedRiskScope
    {
        public Label lblArStatus;
        public bool _arShown;
        public hg scope;
        internal void OnRemoveClick(object? sender, EventArgs e)
        {
            var form = scope.fin.ffp;
            // The item texts are the template IDs that are deleted below.
            var selected = form._lstAcceptedRisks.SelectedItems
                .Cast<ListViewItem>()
                .Select(i => i.Text)
                .ToList();
            if (selected.Count == 0) {
                MessageBox.Show("Select one or more entries to remove.", "Nothing Selected",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var confirm = MessageBox.Show(
                $"Remove {selected.Count} accepted-risk entry/entries?\n" +
                "Those findings will show security warnings again.",
                "Confirm Removal", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes) return;
            bool totpOk;
            string? authUser = null;
            // The bypass setting skips the PIN and logs that it did. Otherwise VerifyTotp returns
            // the authorizing user, or null on failure.
            if (form._settings.BypassPinRequirement) { totpOk = true; AuditService.Log("PINBypassed", "RemoveAcceptedRisk", "PIN bypass active — remove accepted risk(s) authorized"); }
            else { authUser = form.VerifyTotp(Lang.T("Remove accepted risk(s)"), "RemoveAcceptedRisk"); totpOk = authUser != null; }
            if (!totpOk)
            {
                MessageBox.Show("Incorrect PIN — risk acceptance not removed.",
                    "Access Denied", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var failures = new List<string>();
            foreach (var templateId in selected)
            {
                try
                {
                    // Grab details before deletion so the detail log is meaningful
                    string priorDetail = "";
                    // Details are read before the delete. Item1 is logged as approver, Item3 as
                    // reason and Item4 as acceptance date.
                    if (form._acceptedRisks.TryGetValue(templateId, out var prevEntry))
                        priorDetail = $"PriorApprover={prevEntry.Item1}; PriorReason={prevEntry.Item3}; AcceptedOn={prevEntry.Item4}";
                    string removeDetail = string.IsNullOrEmpty(priorDetail) ? "Risk acceptance removed" : priorDetail;
                    if (!string.IsNullOrEmpty(authUser))         removeDetail += $"; AuthUser={authUser}";
                    // A throw from the delete or the audit log sends the entry to failures, and a
                    // failed audit entry is logged.
                    AppSettings.DeleteAcceptedRisk(templateId);
                    AuditService.Log("RemoveAcceptedRisk", $"Template={templateId}", removeDetail);
                }
                catch (Exception ex)
                {
                    failures.Add($"{templateId}: {ex.Message}");
                    AuditService.Log("RemoveAcceptedRisk", $"Template={templateId}", ex.Message, false);
                }
            }
            if (failures.Count > 0)
                MessageBox.Show($"Some entries could not be removed:\n\n{string.Join("\n", failures)}",
                    "Partial Failure", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The list is reloaded from storage, so entries that failed to delete still show.
            form._acceptedRisks = AppSettings.LoadAcceptedRisks();
            form.RefreshAcceptedRisksList();
            // For example, 3 selected with 1 failure shows "2 entry/entries removed."
            lblArStatus.Text      = $"{selected.Count - failures.Count} entry/entries removed.";
            lblArStatus.ForeColor = failures.Count > 0 ? Color.FromArgb(160, 80, 0) : Color.FromArgb(20, 110, 30);
        }
        internal void OnDetailVisibleChanged(object? sender, EventArgs e)
        {
            // Both branches refresh the list each time the detail becomes visible. The first
            // showing also sets _arShown, and hiding the detail does nothing.
            if (scope.detail.Visible && !_arShown) { _arShown = true; scope.fin.ffp.RefreshAcceptedRisksList(); }
            else if (scope.detail.Visible) scope.fin.ffp.RefreshAcceptedRisksList();
        }
    }
    private sealed partial class ArchiveTabScope
    {
        /// <summary>
        /// The archive list whose selection drives the context menu state.
        /// </summary>
        public ListView lvArch2;
        public ToolStripMenuItem mnuArchCopy2;
        public ToolStripMenuItem mnuArchCopyRow2;
        public ToolStripMenuItem mnuArchUndo;
        public TextBox txtActor2;
        public DateTimePicker dtpFrom2;
        public DateTimePicker dtpTo2;
        public Label lblArchStatus2;
        public bool _arch2Shown;
        public hg scope;
        public Func<ListViewItem.ListViewSubItem, int, string> cellFormatter;
        public Func<ListViewItem.ListViewSubItem, int, string> rowCellFormatter;
        internal void OnArchiveMenuOpening(object? sender, CancelEventArgs e)
        {
            // Copy, copy-row and undo are enabled only while at least one archive row is selected.
            bool any = lvArch2.SelectedItems.Count > 0;
            mnuArchCopy2.Enabled = any;
            mnuArchCopyRow2.Enabled = any;
            mnuArchUndo.Enabled = any;
        }
    }
}

public partial class MainForm
{
    /// <summary>
    /// The fetch closure of the Event Logs tab works on the form's own controls and rows, so each
    /// name here reads the form's field of the same name.
    /// </summary>
    private sealed partial class EventsTabScope
    {
        public hg flh;
        /// <summary>
        /// Every accessor below reads through Form on each use, so it always sees the form's
        /// current control or value.
        /// </summary>
        private MainForm Form => flh.fin.ffp;
        private Button evtBtnFetch => Form._evtBtnFetch;
        private Button evtBtnExport => Form.evtBtnExport;
        private DataGridView evtDgv => Form.evtDgv;
        private Panel evtSpinPanel => Form.evtSpinPanel;
        private System.Windows.Forms.Timer evtSpinTimer => Form.evtSpinTimer;
        private ComboBox evtCmbServer => Form._evtCmbServer;
        private ComboBox evtCmbTimeframe => Form._evtCmbTimeframe;
        private ComboBox evtCmbLevel => Form._evtCmbLevel;
        private ComboBox evtCmbLog => Form.evtCmbLog;
        private ComboBox evtCmbSource => Form.evtCmbSource;
        private TextBox evtTxtId => Form._evtTxtId;
        private DateTimePicker evtDtpFrom => Form.evtDtpFrom;
        private DateTimePicker evtDtpTo => Form.evtDtpTo;
        private Label evtLblStatus => Form.evtLblStatus;
        private bool evtDark => Form.evtDark;
        /// <summary>
        /// The element names differ from the fetch tuple's, but the positional types match, so rows
        /// copy straight across.
        /// </summary>
        private List<(DateTime time, string server, string role, string log, string source, int id, string level,
            string msg, string observed, List<(string key, string val)> rawData)> evtAllRows => Form.evtAllRows;

        /// <summary>
        /// Filtering is done by the form.
        /// </summary>
        private void evtApplyFilter() => Form.ApplyMsgFilter();

        /// <summary>The named Data fields of the event's EventData / UserData, in document order.</summary>
        private static List<(string, string)> GetEventXmlFields(EventRecord ev)
        {
            var fields = new List<(string, string)>();
            try
            {
                // Every element named Data anywhere in the record XML is taken, so EventData and
                // UserData fields are both included. A Data element with no Name attribute is
                // listed as "Data".
                var doc = System.Xml.Linq.XDocument.Parse(ev.ToXml());
                foreach (var el in doc.Descendants().Where(e => e.Name.LocalName == "Data"))
                {
                    string name = (string?)el.Attribute("Name") ?? "Data";
                    fields.Add((name, el.Value));
                }
            }
            catch { }
            // If parsing fails, the fields read so far are returned, which may be none.
            return fields;
        }
    }

    /// <summary>One '+' alternative: all of its '&amp;' parts must be found (wildcards allowed).</summary>
    private static bool MessageMatchesTerm(string message, string term) =>
        term.Split('&', StringSplitOptions.RemoveEmptyEntries).All(t => WildcardContains(message, t.Trim()));

    /// <summary>The text a message filter searches: the full message and every Event XML field.</summary>
    private static string BuildMessageCorpus(string fullMsg, List<(string Name, string Value)> xmlFields) =>
        (fullMsg ?? "") + "\n" + string.Join("\n", (xmlFields ?? new List<(string Name, string Value)>()).Select(f => f.Name + "=" + f.Value));
}
