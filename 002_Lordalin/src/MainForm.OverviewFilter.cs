using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Security.Principal;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Threading.Tasks;

using PdfSharp.Pdf;
using PdfSharp.Drawing;
using ClosedXML.Excel;
using Npgsql;
using Lordalin.Models;
using Lordalin.Services;
using Lordalin.Helpers;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // Enumerates findings matching the active filter state (cat + sev + server + text). Server match is exact and case-insensitive.
        private IEnumerable<PkiRiskFinding> EnumerateFilteredOverviewFindings()
        {
            // Filters are composed lazily, so the query runs against the current field values only
            // when the caller enumerates it.
            IEnumerable<PkiRiskFinding> filtered = _overviewFindings.AsEnumerable();
            if (_overviewFilterCat != "All")
                filtered = filtered.Where(f => f.Category == _overviewFilterCat);
            // The severity filter compares against EffectiveSeverity, not the raw Severity, so a
            // finding with an accepted risk matches only the "Risk Accepted" entry.
            if (!_overviewFilterSevSet.Contains("All"))
                filtered = filtered.Where(f => _overviewFilterSevSet.Contains(GetEffectiveSeverity(f)));
            if (_overviewFilterServer != "All")
                filtered = filtered.Where(f => f.Server.Equals(_overviewFilterServer, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(_overviewSearchText))
            {
                // The search text is split on '+' into OR groups, and each group on '&' into AND
                // terms. For example, "role=NDES&severity=High+CA01" matches findings that are
                // NDES and High, or that match "CA01". Empty pieces are dropped, so a search of
                // only '+' characters builds no groups, and Any over no groups then matches
                // nothing.
                var orGroups = _overviewSearchText.Split('+', StringSplitOptions.RemoveEmptyEntries);
                filtered = filtered.Where(f =>
                    orGroups.Any(grp => grp.Split('&', StringSplitOptions.RemoveEmptyEntries)
                                          .All(term => MatchesFindingTerm(f, term))));
            }
            return filtered;
        }

        // Client-side filter of _overviewFindings.
        // Severity includes "Risk Accepted" so the 🛡 filter works.
        // Also populates the Reference Links column from the UserReference map.
        private void ApplyOverviewFilter()
        {
            _dgvOverviewFindings.Rows.Clear();

            // Build case-insensitive ControlId → list-of-user-Urls map for the Reference Links column.
            var userUrlsByControlId = AuditService.LoadUserReferences()
                .GroupBy(r => r.ControlId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(r => r.Url).ToList(), StringComparer.OrdinalIgnoreCase);

            // Severity display with the Risk-Accepted marker. Non-RA rows pass through
            // unchanged so the severity-bar colours map as usual.
            string EffectiveSev(PkiRiskFinding bf)
            {
                // This key must match how _acceptedRisks entries are keyed: the "OV|" prefix, then
                // server and check name both lower-cased. Any change here must be mirrored in the
                // tooltip lookup below and wherever accepted risks are stored.
                string bik = "OV|" + bf.Server.ToLowerInvariant() + "|" + bf.CheckName.ToLowerInvariant();
                if (!_acceptedRisks.ContainsKey(bik)) return bf.Severity;
                return "Risk Accepted";
            }

            // French translation runs on CheckName and Source only.
            string TranslateCheckName(string cn)
            {
                if (!Lang.IsFrench || string.IsNullOrEmpty(cn)) return cn;
                // The suffix after the last " — " is kept as it is, and only the prefix is
                // translated. For example, "Template X — CA01" translates "Template X" and keeps "
                // — CA01".
                int idx = cn.LastIndexOf(" — ", StringComparison.Ordinal);
                if (idx < 0) return Lang.T(cn);
                return Lang.T(cn[..idx]) + cn[idx..];
            }
            string TranslateSource(string dc)
            {
                if (!Lang.IsFrench || string.IsNullOrEmpty(dc)) return dc;
                // Only the text before the first " (" is translated, and the parenthesised tail is
                // kept as it is.
                int idx = dc.IndexOf(" (", StringComparison.Ordinal);
                if (idx < 0) return Lang.T(dc);
                return Lang.T(dc[..idx]) + dc[idx..];
            }

            // Build baseline keys from the previous run, keyed by (Server, Role, CheckName).
            var baselineKeys = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var r in _previousRunFindings)
            {
                // The baseline key lower-cases server and check name but compares Role ordinally.
                // If a run has the same key more than once, TryAdd keeps the first entry's
                // SeverityOrder.
                string key = $"{r.Server.ToLowerInvariant()}|{r.Role}|{r.CheckName.ToLowerInvariant()}";
                baselineKeys.TryAdd(key, r.SeverityOrder);
            }

            foreach (var f in EnumerateFilteredOverviewFindings())
            {
                string sevDisplay = EffectiveSev(f);
                string sevText = sevDisplay switch { "Critical" => "🔴", "High" => "🟠", "Moderate" => "🟡", "Low" => "🔵", "Informational" => "⚪", "Good" => "🟢", "NA" => "⬜", "Risk Accepted" => "🛡", _ => "" };
                string sevEl = sevDisplay switch { "Risk Accepted" => Lang.T("Risk Accepted"), "Informational" => Lang.T("Info"), _ => Lang.T(sevDisplay) };
                // The table column is the check name up to its last " — ", or the whole name when
                // there is none.
                string table = f.CheckName.Contains(" — ") ? f.CheckName[..f.CheckName.LastIndexOf(" — ")] : f.CheckName;
                string cat    = Lang.T(f.Category);
                string sec    = Lang.T(f.Section);
                string chk    = TranslateCheckName(f.CheckName);
                string tbl    = TranslateCheckName(table);
                string rl     = Lang.T(f.Role);
                string src    = TranslateSource(f.Source);

                // Reference Links column: per-row URLs first, then UserReference entries for the same ControlId. Dedupe preserves order.
                var allRefs = f.ReferenceUrls.ToList();
                if (!string.IsNullOrEmpty(f.ControlId) && userUrlsByControlId.TryGetValue(f.ControlId, out var userRefs))
                    allRefs.AddRange(userRefs.Where(u => !allRefs.Contains(u, StringComparer.OrdinalIgnoreCase)));

                // The order of values here must match the grid's column order.
                int idx = _dgvOverviewFindings.Rows.Add(new object[]{ sevText, sevEl, cat, f.Server, rl, sec, chk, f.ControlId, tbl, src, string.Join("\n", allRefs) });
                var row = _dgvOverviewFindings.Rows[idx];
                // The finding is kept in the row's Tag. Detail rows instead carry their text as a
                // string Tag, which lets RecalcDetailRowHeights tell the two kinds of row apart.
                row.Tag = f;
                row.DefaultCellStyle.BackColor = PkiRiskFinding.RowColor(sevDisplay);
                if (sevDisplay == "Risk Accepted")
                {
                    // This rebuilds the same key as EffectiveSev to fetch the acceptance record
                    // for the tooltip.
                    string bik2 = "OV|" + f.Server.ToLowerInvariant() + "|" + f.CheckName.ToLowerInvariant();
                    if (_acceptedRisks.TryGetValue(bik2, out var raTip))
                    {
                        string otpLine = string.IsNullOrWhiteSpace(raTip.OtpApprover)
                            ? Lang.T("OTP approver:") + " " + Lang.T("(not recorded — pre-V16 entry or PIN bypass)")
                            : Lang.T("OTP approver:") + " " + raTip.OtpApprover;
                        string tip = Lang.T("Risk accepted") + Environment.NewLine
                                   + Lang.T("Acceptor:")      + " " + raTip.AcceptedBy + Environment.NewLine
                                   + otpLine + Environment.NewLine
                                   + Lang.T("Accepted on:")   + " " + raTip.AcceptedAt + Environment.NewLine
                                   + Lang.T("Reason:")        + " " + raTip.Reason;
                        foreach (DataGridViewCell cell in row.Cells) cell.ToolTipText = tip;
                    }
                }

                var dd = row.Cells["OvDelta"]; dd.Style.Alignment = DataGridViewContentAlignment.MiddleCenter; dd.Style.Font = new Font("Segoe UI", 14f);

                // ── Control ID cell colour ────────────────────────────────
                if (!string.IsNullOrEmpty(f.ControlId))
                {
                    var ctrlCell = row.Cells["OvCtrlId"];
                    ctrlCell.Style.Font = new Font("Courier New", 8f, FontStyle.Bold);
                    ctrlCell.Style.ForeColor = Color.FromArgb(50, 80, 140);
                    ctrlCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                }

                // Detail row — finding text, then recommendation, then executive summary.
                string severity = f.Severity;
                // The raw Severity is used here, not the effective one, so an accepted Good or NA
                // finding still gets the informational control text.
                bool   isInfoRow = severity == "Good"
                                || severity == "NA";
                string controlText = !string.IsNullOrEmpty(f.ControlId)
                    ? ControlTextService.GetText(f.ControlId, isInfoRow, _ctrlTextVarMap)
                    : "";

                string detailCell = ResolveFindingText(f.Finding, f.FindingArgs);
                if (!string.IsNullOrEmpty(f.Recommendation))
                    detailCell += "\n\n" + Lang.T("Recommendation") + ": " + ResolveFindingText(f.Recommendation, f.RecommendationArgs);
                if (!string.IsNullOrEmpty(controlText))
                    detailCell += "\n\n" + Lang.T("Executive Summary") + ":\n" + controlText;
                // Each finding is followed by one detail row. The detail row starts at 28 px high,
                // and RecalcDetailRowHeights only resizes rows that are already taller than 28.
                var detRow = new DataGridViewRow { Height = 28 };
                detRow.CreateCells(_dgvOverviewFindings);
                detRow.Tag = detailCell;
                detRow.DefaultCellStyle.BackColor = Color.FromArgb(240, 244, 252);
                _dgvOverviewFindings.Rows.Add(detRow);
            }

            _dgvOverviewFindings.Refresh();
        }

        // Resize detail rows as column widths change.
        private void RecalcDetailRowHeights()
        {
            if (_dgvOverviewFindings == null) return;
            var font = new Font("Segoe UI", 8.5f);
            // The width is clamped to at least 300 px, so a very narrow grid still measures the
            // text with a usable wrap width.
            int cellWidth = Math.Max(300, _dgvOverviewFindings.ClientSize.Width - 16);
            foreach (DataGridViewRow row in _dgvOverviewFindings.Rows)
            {
                if (row.Tag is not string tag) continue;
                // Rows still at the collapsed 28 px height are skipped, so only expanded detail
                // rows are resized.
                if (row.Height <= 28) continue;
                var size = TextRenderer.MeasureText(tag, font,
                    new Size(cellWidth, int.MaxValue),
                    TextFormatFlags.WordBreak);
                // 24 px of padding is added to the measured height. For example, measured text 100
                // px high gives a row of 124, and the row never drops below 28.
                row.Height = Math.Max(28, size.Height + 24);
            }
        }

        // Re-apply filter-bar button texts whenever the UI language flips at runtime.
        private void RefreshFilterBarText()
        {
            // This returns early when the filter bar has not been built yet.
            if (_ovCatAll == null) return;
            _ovCatAll.Text      = Lang.T("All");
            _ovCatH.Text        = Lang.T("Health");
            _ovCatS.Text        = Lang.T("Security");
            _ovSevAll.Text      = Lang.T("All");
            _ovSevCrit.Text     = "🔴\n" + Lang.T("Critical");
            _ovSevHigh.Text     = "🟠\n" + Lang.T("High");
            _ovSevMod.Text      = "🟡\n" + Lang.T("Moderate");
            _ovSevLow.Text      = "🔵\n" + Lang.T("Low");
            _ovSevGood.Text     = "🟢\n" + Lang.T("Good");
            _ovSevRiskAcc.Text  = "🛡\n" + Lang.T("Accepted Risk");
            _txtOverviewSearch.PlaceholderText = Lang.T("Search — * wildcard, & AND, + OR, key=value (e.g. role=NDES, severity=High, controlid=NDS-*)");
        }

        // Updates the severity summary labels from findings.
        // Buckets: Critical, High, Moderate, Low, Info, Good, N/A, Risk Accepted.
        private void UpdateOverviewSummary(List<PkiRiskFinding> findings)
        {
            // This counts by the effective severity, so findings accepted through _acceptedRisks
            // are counted in the Risk Accepted bucket instead of their original severity.
            int Cnt(string s) => findings.Count(f => GetEffectiveSeverity(f) == s);
            _lblOvSumCritical.Text    = $"{Lang.T("Critical")}: {Cnt("Critical")}";
            _lblOvSumHigh.Text        = $"{Lang.T("High")}: {Cnt("High")}";
            _lblOvSumModerate.Text    = $"{Lang.T("Moderate")}: {Cnt("Moderate")}";
            _lblOvSumLow.Text         = $"{Lang.T("Low")}: {Cnt("Low")}";
            _lblOvSumInfo.Text        = $"{Lang.T("Info")}: {Cnt("Informational")}";
            _lblOvSumGood.Text        = $"{Lang.T("Good")}: {Cnt("Good")}";
            _lblOvSumNA.Text          = $"N/A: {Cnt("NA")}";
            _lblOvSumRiskAccepted.Text = $"{Lang.T("Risk Accepted")}: {Cnt("Risk Accepted")}";
        }

        // Persistence-time template resolver: substitutes the {0}/{1} tokens with the args.
        // With no args the template is returned unchanged; a format error also returns the template.
        private static string ResolveTemplateForPersist(string template, string[] args)
        {
            // A null template becomes "". With no args, the template is returned without being
            // formatted, so literal braces in it are kept.
            if (string.IsNullOrEmpty(template) || args is null || args.Length == 0) return template ?? "";
            // A template whose placeholders don't match the args, such as "{2}" with two args,
            // throws a FormatException. That exception is caught here and the raw template is
            // returned.
            try { return string.Format(template, args.Cast<object>().ToArray()); }
            catch { return template; }
        }

        // Runtime resolver for stored params. Empty args means the text is translated as a whole;
        // otherwise the template is translated with the args as format arguments.
        private static string ResolveFindingText(string template, string[] args)
        {
            if (string.IsNullOrEmpty(template)) return "";
            if (args is null || args.Length == 0) return Lang.T(template);
            return Lang.T(template, args.Cast<object>().ToArray());
        }

        // Converts an AssessmentFindingRecord (DB) to a PkiRiskFinding for the overview grid.
        // Empty Role and the literal "Other" fall back to the server's role stored in AppSettings,
        // or "Unassigned" when none is valid.
        private static PkiRiskFinding ConvertDbFinding(AssessmentFindingRecord r)
        {
            var role = r.Role ?? "";
            if (string.IsNullOrWhiteSpace(role) ||
                role.Equals("Other", StringComparison.OrdinalIgnoreCase))
            {
                string? installPath = null;
                // A failure to load the server settings is ignored, and the role falls back to
                // "Unassigned".
                try { AppSettings.LoadPkiServers().TryGetValue(r.Server, out installPath); } catch { }
                role = !string.IsNullOrWhiteSpace(installPath) && AppSettings.HasValidAdcsRole(installPath)
                    ? installPath
                    : "Unassigned";
            }
            return new PkiRiskFinding(r.Category, r.Severity, r.Server, role, r.CheckName,
                                      r.Finding, r.Recommendation, r.Source);
        }

        // Loads the most recent assessment results from the database into _overviewFindings.
        // Runs off the UI thread so the form appears immediately, then populates the grid.
        private async Task LoadAssessmentFromDbAsync()
        {
            // Loading from the database runs on the thread pool. The code after the await resumes
            // on the UI thread, which is why the controls can be touched below.
            var (lastRun, previousRun, lastRunTime, prevRunTime) = await Task.Run(() =>
                AuditService.LoadLastTwoAssessmentRuns());

            // With no stored run, the grid and the previous-run baseline are left as they are, and
            // only the prompt to run an assessment is shown.
            if (lastRun.Count == 0)
            {
                _btnRunAssessment.Text = Lang.T("  ▶  Run Assessment");
                UpdateTrialScanButton();
                _lblOvStatus.Text = Lang.T("Press \"Run Assessment\" to analyse all PKI servers.");
                return;
            }

            _currentAssessmentTime = lastRunTime;
            // When the user has picked a baseline run, _previousAssessmentTime is left unchanged
            // here.
            if (_deltaBaselineRunId > 0)
            {
                // User picked an older run for Δ comparison — load it so baseline is decorrelated from prevRunTime.
                var picked = await Task.Run(() => AuditService.LoadAssessmentRun(_deltaBaselineRunId));
                _previousRunFindings = picked.Select(ConvertDbFinding).ToList();
            }
            else
            {
                _previousRunFindings = previousRun.Select(ConvertDbFinding).ToList();
                _previousAssessmentTime = prevRunTime;
            }

            // This sort fixes the grid's row order: severity first, then category, then server.
            _overviewFindings = lastRun
                .Select(ConvertDbFinding)
                .OrderBy(f => f.SeverityOrder)
                .ThenBy(f => f.Category)
                .ThenBy(f => f.Server)
                .ToList();

            // The variable map must be built before ApplyOverviewFilter, because each detail row
            // reads _ctrlTextVarMap.
            _ctrlTextVarMap = BuildControlTextVarMap();
            ApplyOverviewFilter();
            UpdateOverviewSummary(_overviewFindings);

            _txtOverviewSearch.Enabled = true;
            _btnOvSearch.Enabled       = true;
            _btnRunAssessment.Text     = Lang.T("  🔄  ReScan");
            UpdateTrialScanButton();
            // The issue count includes only Critical, High, Moderate and Low findings, by their
            // raw Severity.
            int issues = _overviewFindings.Count(f =>
                f.Severity == "Critical" || f.Severity == "High" ||
                f.Severity == "Moderate" || f.Severity == "Low");
            _lblOvStatus.Text = Lang.T("Last assessed: {0}  —  {1} finding(s)  —  {2} issue(s).  Click Refresh to rescan.",
                new object[] { lastRunTime, _overviewFindings.Count, issues });
        }
    }
}
