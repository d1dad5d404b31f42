using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Security.Principal;
using Lordalin.Models;
using Lordalin.Helpers;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        private void Grid2_SelectionChanged(object sender, EventArgs e)
        {
            if (_grid2.SelectedRows.Count == 0 || _healthData.Count == 0)
            {
                _pnlUrlFlyout.Visible = false;
                return;
            }
            int idx;
            var selTag = _grid2.SelectedRows[0].Tag;
            // The row Tag holds the index into _healthData. Rows without an int Tag hide the
            // flyout rather than guessing a row.
            if (selTag is int selIdx) idx = selIdx;
            else { _pnlUrlFlyout.Visible = false; return; }
            // This guard matters because the grid can still hold rows from an earlier _healthData
            // that has since shrunk.
            if (idx < 0 || idx >= _healthData.Count) { _pnlUrlFlyout.Visible = false; return; }
            var h = _healthData[idx];
            _gridUrls.Rows.Clear();

            // Derive targets: root CA uses its sub-CAs' cert URLs; sub CA uses its own stamped URLs
            IEnumerable<UrlTestResult> targetUrls;
            string title;
            if (h.IsRootCA)
            {
                // A root CA's own URLs are read from the first sub-CA whose issuer DN matches the
                // root's subject, compared after normalisation. If the root subject is empty, it
                // never matches.
                var subCa = _healthData.FirstOrDefault(x =>
                    !x.IsRootCA && !string.IsNullOrEmpty(h.CACertSubject) &&
                    NormalizeDN(x.CACertIssuer) == NormalizeDN(h.CACertSubject));
                targetUrls  = subCa == null ? Enumerable.Empty<UrlTestResult>()
                              : subCa.AIAUrls.Concat(subCa.CDPUrls);
                title = subCa != null
                    ? $"  URLs {h.CAName} stamps on sub-CA certificates  (derived from {subCa.CAName} cert)"
                    : $"  {h.CAName} (Root) — no sub-CA cert data found";
            }
            else
            {
                targetUrls = h.StampedAIAUrls.Concat(h.StampedCDPUrls);
                title = h.StampedAIAUrls.Count + h.StampedCDPUrls.Count > 0
                    ? $"  URLs {h.CAName} stamps on issued certificates"
                    : $"  {h.CAName} — {(string.IsNullOrEmpty(h.StampedNote) ? "no URL data" : h.StampedNote)}";
            }
            _lblUrlTitle.Text = title;

            foreach (var u in targetUrls)
            {
                // Download-based status: green if HTTP 2xx, red if TCP unreachable or HTTP 4xx/5xx
                bool _urlGood = !string.IsNullOrEmpty(u.HTTPStatus) &&
                    int.TryParse(u.HTTPStatus, out int _hc) && _hc >= 200 && _hc < 300;
                // This reads u.HTTPStatus without a null check, so it relies on TCPReachable being
                // false whenever HTTPStatus is null; the || then short-circuits before the read.
                bool _urlBad  = !u.TCPReachable ||
                    u.HTTPStatus.StartsWith("ERR", StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrEmpty(u.HTTPStatus) && int.TryParse(u.HTTPStatus, out int _he) && _he >= 400);
                // Good wins over Bad. A 3xx status, or an empty status on a reachable host, leaves
                // the cell blank and uncoloured.
                string downloadStatus = _urlGood ? "Good" : _urlBad ? "Bad" : "";
                string crlValid  = !u.CRLValid.HasValue ? "" : u.CRLValid.Value ? "True" : "False";
                // CRL Fresh = validity period in days (thisUpdate → nextUpdate), else days left
                string crlFresh  = "";
                if (u.CRLExpiry.HasValue)
                {
                    // Example: thisUpdate on day 1 and nextUpdate on day 8 shows 7. Without
                    // thisUpdate, the remaining days are shown instead, so the column mixes two
                    // meanings.
                    double days = u.CRLThisUpdate.HasValue
                        ? Math.Round((u.CRLExpiry.Value - u.CRLThisUpdate.Value).TotalDays, 1)
                        : Math.Round(u.CRLDaysLeft, 1);
                    crlFresh = days.ToString();
                }
                int i = _gridUrls.Rows.Add(u.Type, u.Url,
                    u.TCPReachable ? "✔" : "✘",
                    downloadStatus, u.HTTPMs, crlValid, crlFresh, u.Error);
                var row = _gridUrls.Rows[i];
                // TCP only — ✔ green / ✘ red
                row.Cells["TCP"].Style.BackColor = u.TCPReachable
                    ? Color.FromArgb(40, 160, 60)
                    : Color.FromArgb(220, 53, 53);
                row.Cells["TCP"].Style.ForeColor = Color.White;
                // Download-based Status: Good = HTTP 2xx, Bad = TCP/HTTP failure
                if (!string.IsNullOrEmpty(downloadStatus))
                {
                    row.Cells["Download"].Style.BackColor = _urlGood
                        ? Color.FromArgb(40, 160, 60)
                        : Color.FromArgb(220, 53, 53);
                    row.Cells["Download"].Style.ForeColor = Color.White;
                }
                if (u.CRLValid.HasValue)
                {
                    row.Cells["CRLValid"].Style.BackColor = u.CRLValid.Value
                        ? Color.FromArgb(40, 160, 60) : Color.FromArgb(220, 53, 53);
                    row.Cells["CRLValid"].Style.ForeColor = Color.White;
                }
            }

            var p = _pnlUrlFlyout.Parent;
            // The flyout is pinned to the right edge at 840 px wide. Max(0, …) keeps it on-screen
            // when the parent is narrower than that.
            if (p != null) _pnlUrlFlyout.SetBounds(Math.Max(0, p.ClientSize.Width - 840), 0, 840, p.ClientSize.Height);
            _pnlUrlFlyout.BringToFront();
            _pnlUrlFlyout.Visible = true;
        }

        /// <summary>
        /// Fills the Disk Space grid from the aggregated disk data. Rows are deduplicated by
        /// (host prefix + drive) so a server registered both by simple name (NODE3) and by FQDN
        /// (NODE3.LAB.local) only appears once.
        /// </summary>
        private void PopulateDiskGrid()
        {
            // Canonical host-prefix key: strip the DNS domain so NODE4.LAB.local == NODE4.
            string HostPrefix(string name)
            {
                int dot = name.IndexOf('.');
                // A leading dot (dot == 0) leaves the name unchanged rather than producing an
                // empty prefix.
                return (dot > 0 ? name.Substring(0, dot) : name).ToUpperInvariant();
            }

            _diskGrid.Rows.Clear();

            // 1) Deduplicate + merge: keep at most one DiskSpaceInfo per (host, drive), preferring
            //    the FQDN entry over the simple name. The CA Role can live on either registry
            //    entry, so we promote the role onto the surviving entry.
            var unique = new Dictionary<string, DiskSpaceInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in _diskData)
            {
                // The key is host prefix plus drive. NODE3 and NODE3.LAB.local on C: both map to
                // "NODE3|C:", so only one of them survives.
                string key = HostPrefix(d.ServerName) + "|" + d.Drive.ToUpperInvariant();
                if (unique.TryGetValue(key, out var existing))
                {
                    bool existingHasDot = existing.ServerName.Contains('.');
                    bool incomingHasDot = d.ServerName.Contains('.');
                    // Order matters here. If the FQDN comes second it replaces the stored entry;
                    // if it comes first it stays. Either way the surviving object carries a Role
                    // from whichever entry had one.
                    if (incomingHasDot && !existingHasDot)
                    {
                        // Incoming entry is the FQDN — it replaces the simple-name entry.
                        // Merge in any Role the old entry had (e.g. from Addendum annotation)
                        if (string.IsNullOrEmpty(d.Role) && !string.IsNullOrEmpty(existing.Role))
                            d.Role = existing.Role;
                        // The new object is the one stored, and any later CA-log or DB lookups key
                        // by its ServerName, the FQDN. They therefore have to be keyed by that
                        // same name to match.
                        unique[key] = d;
                    }
                    // Stored entry is the FQDN: promote any Role from the incoming entry
                    else if (!incomingHasDot && existingHasDot &&
                             string.IsNullOrEmpty(existing.Role) && !string.IsNullOrEmpty(d.Role))
                    {
                        existing.Role = d.Role;
                    }
                    // Otherwise keep whichever is already stored
                }
                else
                {
                    unique[key] = d;
                }
            }

            // 2) CA LogFile presence per CA host. Only rows on the configured log drive get the
            //    badge, other volumes stay blank. If an older cached setting has no recorded drive
            //    we fall back to a "first volume wins" behaviour for that single host.
            var caLogPresenceDone = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int caLogThreshold = AppSettings.CaLogWarnThreshold;

            // CA database file/folder size per CA host. Only rows on the configured DB drive get
            // the badge, other volumes stay blank. If the cached row has no recorded drive
            // (legacy/unknown DB path), fall back to "first volume wins" for that host so
            // existing CaDbSize cache rows still render on at least one disk row.
            var caDbPresenceDone = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Snapshot the external-DB info for this render pass.
            var extDb = _externalDbInfo;

            foreach (var d in unique.Values)
            {
                // Dividing by 1,073,741,824 gives GiB. For example, 536,870,912,000 bytes shows as
                // 500.0 GB.
                string spaceStr = d.TotalBytes > 0 ? $"{d.TotalBytes / 1_073_741_824.0:F1} GB" : "N/A";
                string freeStr  = d.TotalBytes > 0
                    ? $"{d.FreeBytes / 1_073_741_824.0:F1}GB/{(int)Math.Round(d.FreePct)}%"
                    : "N/A";
                // A total of zero means no size data was collected. Such rows show N/A and are
                // never flagged Low Space, even though FreePct is then meaningless.
                bool isLow      = d.FreePct < 20 && d.TotalBytes > 0;
                string dkStatus = isLow ? "Low Space" : "OK";

                // CA Log Files — show only on the configured log drive, and only once per CA host
                string logFileStr = "";
                bool logFileAlert = false;
                // Role is dereferenced directly, so every DiskSpaceInfo must carry a non-null
                // Role.
                bool isCaRole = d.Role.Equals("CA", StringComparison.OrdinalIgnoreCase)
                             || d.Role.Equals("Issuing CA", StringComparison.OrdinalIgnoreCase)
                             || d.Role.Equals("Root CA", StringComparison.OrdinalIgnoreCase);
                if (isCaRole && _caLogCounts.TryGetValue(d.ServerName, out int cnt))
                {
                    bool hasDriveRecord = _caLogDrives.TryGetValue(d.ServerName, out var recDrive)
                                          && !string.IsNullOrEmpty(recDrive);
                    // Render only on the recorded drive if we have one; otherwise the first row
                    // of the host wins (legacy path before drive detection existed).
                    bool onTargetDrive = hasDriveRecord
                        ? d.Drive.Equals(recDrive, StringComparison.OrdinalIgnoreCase)
                        : caLogPresenceDone.Add(d.ServerName);

                    if (onTargetDrive)
                    {
                        // This Add matters when a drive record exists. A repeat Add from the
                        // fallback branch is harmless because HashSet ignores duplicates.
                        caLogPresenceDone.Add(d.ServerName);
                        logFileStr = cnt.ToString();
                        logFileAlert = cnt > caLogThreshold;
                    }
                }

                // CA Database / RDB size — show only on the configured DB drive (or first
                // drive row of the host if no drive is recorded yet).
                string dbSizeStr = "";
                if (isCaRole && _caDbSizes.TryGetValue(d.ServerName, out var dbInfo))
                {
                    bool hasDriveRecord = !string.IsNullOrEmpty(dbInfo.dbDrive);
                    bool onTargetDrive  = hasDriveRecord
                        ? d.Drive.Equals(dbInfo.dbDrive, StringComparison.OrdinalIgnoreCase)
                        : caDbPresenceDone.Add(d.ServerName + "_db");
                    if (onTargetDrive && !string.IsNullOrEmpty(dbInfo.dbSize))
                        dbSizeStr = dbInfo.dbSize;
                }

                // ── External CA database (SQL Server / MySQL / PostgreSQL) size + SQL Express ceiling ──
                // The external database is rendered once under the row whose (host, drive) matches
                // the recorded database-file location. Two warning tiers for SQL Express:
                //   • size ≥ 9 GB → RED    (hard limit between 9 and 10 GB — migrate immediately)
                //   • size ≥ 8 GB → YELLOW (per-database soft 10 GB cap — plan to migrate)
                bool onExtDbRow = extDb != null && !string.IsNullOrWhiteSpace(extDb.MachineName)
                    && HostPrefix(d.ServerName) == HostPrefix(extDb.MachineName)
                    && !string.IsNullOrEmpty(extDb.Drive)
                    && d.Drive.Equals(extDb.Drive, StringComparison.OrdinalIgnoreCase);
                bool dbYellow = false, dbRed = false;
                if (onExtDbRow)
                {
                    double sizeGb = extDb.SizeBytes / 1_073_741_824.0;
                    // A database under 1 GiB is shown in MB. For example, 524,288,000 bytes is 500
                    // MB, while 2,147,483,648 bytes is 2.00 GB.
                    string sizeStr = sizeGb >= 1.0
                        ? $"{sizeGb:F2} GB"
                        : $"{extDb.SizeBytes / 1_048_576.0:F0} MB";

                    if (extDb.IsExpress)
                    {
                        // The red check is done first so a 9.4 GB Express database is red, not
                        // yellow. Non-Express databases are never coloured whatever their size.
                        if (sizeGb >= 9.0)       dbRed = true;
                        else if (sizeGb >= 8.0)  dbYellow = true;
                    }

                    // Append the external DB size after any CA DB size
                    dbSizeStr = string.IsNullOrEmpty(dbSizeStr)
                        ? sizeStr
                        : dbSizeStr + " · " + sizeStr;
                }

                // Append DB engine + edition to the server name on the external DB row.
                // SQL Server: engine type only (Standard | Enterprise | Express | Developer) — no build numbers
                // MySQL/MariaDB:  engine type + version information
                string serverDisplayName = d.ServerName;
                if (onExtDbRow)
                {
                    string engLabel = extDb.Engine switch
                    {
                        "SqlServer" => extDb.IsExpress ? "SQL Server · Express" : "SQL Server",
                        "MySQL"     => "MySQL",
                        "PostgreSQL" => "PostgreSQL",
                        _            => extDb.Engine
                    };
                    string edition = (extDb.Edition ?? "").Trim();
                    if (extDb.Engine == "SqlServer")
                    {
                        // Strip the parenthesised build string e.g. "Enterprise Edition (64-bit)" -> "Enterprise Edition"
                        int p = edition.IndexOf(" (", StringComparison.Ordinal);
                        if (p > 0) edition = edition.Substring(0, p).Trim();
                        // Express is already named in engLabel, so its edition is not appended
                        // twice. Editions of 40 characters or more are skipped to keep the column
                        // narrow.
                        if (!extDb.IsExpress && !string.IsNullOrEmpty(edition) && edition.Length < 40)
                            engLabel += " · " + edition.Replace(" Edition", "");
                    }
                    else if (!string.IsNullOrEmpty(edition))
                    {
                        // MySQL / MariaDB / PostgreSQL: show engine + version directly
                        string ver = edition.Split(' ').FirstOrDefault(s => s.Any(char.IsDigit)) ?? "";
                        if (!string.IsNullOrEmpty(ver) && ver.Length < 40)
                            engLabel += " " + ver;
                    }
                    serverDisplayName = $"{d.ServerName} ({engLabel})";
                }

                int i = _diskGrid.Rows.Add(serverDisplayName, d.Role, d.Drive, spaceStr, freeStr, dkStatus, logFileStr, dbSizeStr);
                var row = _diskGrid.Rows[i];
                if (isLow)
                {
                    row.DefaultCellStyle.Font      = new Font("Segoe UI", 9, FontStyle.Bold);
                    row.DefaultCellStyle.ForeColor = Color.FromArgb(180, 0, 0);
                    row.Cells["DkStatus"].Style.BackColor   = Color.FromArgb(220, 53, 53);
                    row.Cells["DkStatus"].Style.ForeColor   = Color.White;
                    row.Cells["DkFreeCombo"].Style.BackColor = Color.FromArgb(255, 191, 191);
                    row.Cells["DkFreeCombo"].Style.ForeColor = Color.FromArgb(140, 0, 0);
                }
                else
                {
                    row.Cells["DkStatus"].Style.BackColor = Color.FromArgb(40, 160, 60);
                    row.Cells["DkStatus"].Style.ForeColor = Color.White;
                }
                if (logFileAlert)
                {
                    row.Cells["DkLogFiles"].Style.BackColor = Color.FromArgb(220, 53, 53);
                    row.Cells["DkLogFiles"].Style.ForeColor = Color.White;
                    row.Cells["DkLogFiles"].Style.Font      = new Font("Segoe UI", 9, FontStyle.Bold);
                }

                // Colour the DbSize cell for the SQL Express tiers of the external DB.
                // The CA DB folder is not subject to a size cap, so it is never coloured.
                if (dbRed)
                {
                    row.Cells["DkDbSize"].Style.BackColor = Color.FromArgb(220, 53, 53);
                    row.Cells["DkDbSize"].Style.ForeColor = Color.White;
                    row.Cells["DkDbSize"].Style.Font      = new Font("Segoe UI", 9, FontStyle.Bold);
                    row.Cells["DkDbSize"].ToolTipText =
                        "SQL Express database is within ~1 GB of its 10 GB ceiling. New inserts " +
                        "will start failing once the cap is reached. Migrate to SQL Server " +
                        "Standard / Enterprise without delay.";
                }
                else if (dbYellow)
                {
                    row.Cells["DkDbSize"].Style.BackColor = Color.FromArgb(255, 193, 7);
                    row.Cells["DkDbSize"].Style.ForeColor = Color.FromArgb(80, 60, 0);
                    row.Cells["DkDbSize"].Style.Font      = new Font("Segoe UI", 9, FontStyle.Bold);
                    row.Cells["DkDbSize"].ToolTipText =
                        "SQL Express database has exceeded 8 GB of its 10 GB per-database cap. " +
                        "Plan migration to a non-Express SQL edition before the 10 GB ceiling is reached.";
                }
            }

            // Keep the Server column compact so it doesn't push Free Space off-screen.
            ResizeDiskColumns();
        }

        /// <summary>
        /// Sizes disk-grid columns to their content/headers instead of stretching them to fill the
        /// grid width, capping the Server column width.
        /// </summary>
        private void ResizeDiskColumns()
        {
            // Let WinForms compute each column's natural width from header + content.
            _diskGrid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);

            // Cap the Server column so long SQL edition strings don't push everything else off-screen.
            var serverCol = _diskGrid.Columns["DkServer"];
            // AutoResize runs first, so this cap only shrinks a column that grew wide; narrow
            // columns keep their natural width.
            if (serverCol != null && serverCol.Width > 280) serverCol.Width = 280;
        }

        /// <summary>
        /// Populates the CA Events grid from the collected event list.
        /// </summary>
        private void PopulateCaEventsGrid()
        {
            // Update section header to reflect the current configured window
            if (_lblCaEventsTitle != null)
                _lblCaEventsTitle.Text = "  \U0001f514  " + Lang.T("CA Events — Last {0} Days", HealthEventsDays);

            _caEventsGrid.Rows.Clear();
            bool showLordalin = AuditService.GetAppKv("ShowLordalinEvents", "0") == "1";

            // Correlate each event against the timestamps of recent Lordalin audit rows.
            // Both lists come from the same server, so we compare UTC instants directly.
            // A ±15 s window covers the lag between invoking a tool and the event being logged.
            // O(log n) binary search per event over a local snapshot of the array.
            var auditUtc = _lordalinAuditUtc;
            // The array reference is captured once, so a refresh that swaps _lordalinAuditUtc
            // mid-loop cannot change the data the search runs over.
            bool CorrelatesWithLordalin(DateTime eventLocal)
            {
                if (auditUtc.Length == 0) return false;
                // Both sides of the comparison are UTC instants. A Kind of Unspecified is treated
                // as local time by ToUniversalTime.
                var eutc  = eventLocal.ToUniversalTime();
                var delta = TimeSpan.FromSeconds(15);
                // This is a lower-bound search for the first audit time at or after event−15 s. It
                // assumes auditUtc is sorted ascending; if it is unsorted, matches are missed at
                // random.
                int lo = 0, hi = auditUtc.Length;
                var target = eutc - delta;
                while (lo < hi)
                {
                    int mid = (lo + hi) >> 1;
                    if (auditUtc[mid] < target) lo = mid + 1; else hi = mid;
                }
                // There is a match only if that first candidate also falls at or before event+15
                // s. Example: with an event at 10:00:20 and an audit row at 10:00:08, the target
                // is 10:00:05, lo lands on 10:00:08, and 10:00:08−10:00:20 = −12 s ≤ 15 s, so the
                // event is dropped.
                return lo < auditUtc.Length && auditUtc[lo] - eutc <= delta;
            }

            // Admin-selected event list; empty => show all.
            HashSet<string>? evFilter = null;
            try
            {
                var sel = EventTrackingCatalog.LoadSelection();
                // An empty selection leaves the filter null, so all events are shown.
                if (sel.Count > 0) evFilter = sel;
            }
            catch { }

            foreach (var ev in _caRecentEvents)
            {
                if (evFilter != null && !evFilter.Contains(EventTrackingCatalog.Key(ev.LogName, ev.EventId))) continue;

                // Drop rows that correlate with a recent Lordalin action unless the admin has
                // explicitly asked to see them (AppConfig → Show Lordalin Events).
                if (!showLordalin && CorrelatesWithLordalin(ev.Time)) continue;
                bool isTaskSource = _taskEventSources.Contains(ev.Source);
                // The Level is checked before LogName. A Security-log error is therefore
                // categorised as Error, and only non-error, non-warning Security events become
                // Logon.
                string category = ev.Level switch
                {
                    "Error" or "Critical"  => isTaskSource ? "Task Err"  : "Error",
                    "Warning"              => isTaskSource ? "Task Warn" : "Warning",
                    "SuccessAudit"         => "Logon",
                    _ => ev.LogName == "Security"
                        ? "Logon"
                        : (ev.EventId is 4103 or 4104 ? "PS Log" : isTaskSource ? "Task" : "Info")
                };

                int i = _caEventsGrid.Rows.Add(
                    ev.Time.ToString("yyyy-MM-dd HH:mm"),
                    ev.ServerName,
                    category,
                    ev.EventId.ToString(),
                    ev.Message
                );
                var row = _caEventsGrid.Rows[i];

                Color bg = category switch
                {
                    "Error"     => Color.FromArgb(255, 235, 235),
                    "Warning"   => Color.FromArgb(255, 248, 220),
                    "Task Err"  => Color.FromArgb(255, 238, 215),
                    "Task Warn" => Color.FromArgb(255, 251, 230),
                    "Task"      => Color.FromArgb(230, 248, 255),     // teal-tinted
                    "Logon"     => Color.FromArgb(235, 245, 255),     // blue-tinted — user activity
                    "PS Log"    => Color.FromArgb(240, 235, 255),     // purple-tinted — script log
                    _           => Color.White
                };
                Color fg = category switch
                {
                    "Error"     => Color.FromArgb(160, 0, 0),
                    "Warning"   => Color.FromArgb(130, 80, 0),
                    "Task Err"  => Color.FromArgb(160, 80, 0),
                    "Task Warn" => Color.FromArgb(120, 90, 0),
                    "Task"      => Color.FromArgb(0, 100, 130),
                    "PS Log"    => Color.FromArgb(80, 30, 140),
                    _           => Color.FromArgb(30, 60, 120)
                };
                row.Cells["CeLevel"].Style.BackColor = bg;
                row.Cells["CeLevel"].Style.ForeColor = fg;
                row.Cells["CeLevel"].Style.Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            }
        }

        private void BtnExport_Click(object sender, EventArgs e)
        {
            // Only rows whose Selected cell holds boolean true are exported. Null or unchecked
            // cells are skipped.
            var selectedRows = _grid1.Rows.Cast<DataGridViewRow>()
                .Where(r => r.Cells["Selected"].Value is bool b && b).ToList();
            if (selectedRows.Count == 0)
            { MessageBox.Show("No rows selected.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            using var sfd = new SaveFileDialog
            {
                Filter           = "CSV Files (*.csv)|*.csv",
                FileName         = $"Failed_Denied_{_domainName}_requests.csv",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };
            if (sfd.ShowDialog() != DialogResult.OK) return;
            try
            {
                var lines = new List<string> { "RequestID,Disposition,StatusCode,DispositionMessage,SubmittedWhen,RequesterName,CertificateTemplate,CA" };
                foreach (var row in selectedRows)
                {
                    // Every field is quoted and inner quotes are doubled. A null cell value
                    // becomes "".
                    string Q(string col) => "\"" + row.Cells[col].Value?.ToString()?.Replace("\"", "\"\"") + "\"";
                    lines.Add(string.Join(",", Q("RequestID"), Q("Disposition"), Q("StatusCode"),
                        Q("DispositionMessage"), Q("SubmittedWhen"), Q("RequesterName"),
                        Q("CertificateTemplate"), Q("CAName")));
                }
                File.WriteAllLines(sfd.FileName, lines, Encoding.UTF8);
                _statusLabel.Text = Lang.T("Exported {0} row(s) to {1}", selectedRows.Count, sfd.FileName);
            }
            catch (Exception ex)
            { MessageBox.Show($"Export failed:\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
