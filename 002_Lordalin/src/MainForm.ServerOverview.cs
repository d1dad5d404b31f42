using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace Lordalin;

public partial class MainForm : Form
{
	#region nested: kd
	private sealed partial class InventoryViewState
	{
		/// <summary>
		/// Renders the overview for one server, restoring its cached cards and labels unless force
		/// is set. The labels and the card panel are always cached together, so both lookups must
		/// hit for a cache restore.
		/// </summary>
		internal void RenderServerOverview(string server, bool force = false, bool dbLoaded = false)
		{
			if (assessmentPage.ffp._overviewFindings.Count == 0 && Services.AuditService.IsInitialized && !dbLoaded)
		{
    // Cold start with startup disabled: findings aren't in memory yet.
    // Show a neutral placeholder rather than an empty score + blank cards.
    lblOverviewScore.Text      = "—";
    lblOverviewScore.ForeColor = Color.FromArgb(130, 130, 150);
    lblOverviewCounts.Text     = "Loading last assessment from database…";
    pnlOverviewCards.Controls.Clear();
    // Kick off a DB load; the continuation renders the overview again
    assessmentPage.ffp.LoadAssessmentFromDbAsync()
        .ContinueWith(_ =>
        {
            // Findings just loaded from the database count as the clean baseline, so the dirty
            // flag is reset before anything else reads it.
            assessmentPage.ffp.FindingStore?.ResetDirty();
            // Apply the binding GC config now that findings are loaded
            try { assessmentPage.SetFindingBindingConfig(Models.AppSettings.Load()); } catch { }
            // BeginInvoke marshals the re-render back to the UI thread, since the continuation may
            // run on a pool thread. The re-render skips this branch, so with no stored run it
            // shows the no-findings state below instead of loading again.
            return assessmentPage.ffp.BeginInvoke(() => RenderServerOverview(server, force, true));
        });
    return;
}
// Both caches are keyed by the exact server string, so "host" and "host.domain" get separate
// cached views.
if (!force && overviewLabelCache.TryGetValue(server, out var cachedLabels) &&
				    overviewCardsCache.TryGetValue(server, out var cachedCards))
			{
				// Restore cached labels
				lblOverviewScore.Text = cachedLabels.Item1;
				lblOverviewScore.ForeColor = cachedLabels.Item2;
				lblOverviewCounts.Text = cachedLabels.Item3;
				lblCollectionStatus.Visible = cachedLabels.Item4;
				lblCollectionStatus.Text = cachedLabels.Item5;
				lblCollectionStatus.BackColor = cachedLabels.Item6;
				lblCollectionStatus.ForeColor = cachedLabels.Item7;
				// Multi-role flags live in their own labels — restore them too
				// so a cached view doesn't lose its CAONLY/IIS+OS or
				// multi-role header badge.
				lblMultiRole.Visible = cachedLabels.Item8.Item1;
				lblMultiRole.Text    = cachedLabels.Item8.Item2;
				
				// Hide all cached panels
				foreach (var ctrl in pnlOverviewCards.Controls)
				{
					((Control)ctrl).Visible = false;
				}
				// Show this server's panel
				if (!pnlOverviewCards.Controls.Contains(cachedCards))
				{
					pnlOverviewCards.Controls.Add(cachedCards);
				}
				// The cached panel kept the width it had when it was built, so it is resized to
				// the current client width before being shown.
				cachedCards.Width = pnlOverviewCards.ClientSize.Width;
				cachedCards.Visible = true;
				return;
			}



// A forced refresh disposes the old card panel and drops both cache entries, so the rebuild below
// starts from nothing and never stacks two panels for one server.
if (force && overviewCardsCache.TryGetValue(server, out var _stale))
			{
				pnlOverviewCards.Controls.Remove(_stale);
				_stale.Dispose();
				overviewCardsCache.Remove(server);
				overviewLabelCache.Remove(server);
			}



if (Models.AppSettings.LoadPkiServerSource(server) == "OfflineCollector")
			{
				var lastTime = Services.AuditService.GetLastOfflineCollectionTime(server);
				// Cross-host fallback: server may be stored with a different
				// domain suffix on this DB. Match by prefix.
				if (lastTime == null && server.Contains('.'))
					lastTime = Services.AuditService.GetLastOfflineCollectionTime(server[..server.IndexOf('.')]);
				// This covers a bare short name. The first known server whose part before the
				// first dot matches, ignoring case, is used. For example "pki1" matches
				// "PKI1.corp.local". The loop stops at the first match, so the order of
				// LoadPkiServers decides between duplicates.
				if (lastTime == null && !server.Contains('.'))
				{
					// Short name selected — try prefix-match across all known servers
					foreach (var kvp in Models.AppSettings.LoadPkiServers())
					{
						var known  = kvp.Key;
						var prefix = known.Contains('.') ? known[..known.IndexOf('.')] : known;
						if (prefix.Equals(server, StringComparison.OrdinalIgnoreCase)
						    && known != server)
						{
							lastTime = Services.AuditService.GetLastOfflineCollectionTime(known);
							break;
						}
					}
				}
				if (lastTime.HasValue)
				{
					var age = DateTime.UtcNow - lastTime.Value;
					var days = age.TotalDays;
					// Thirty whole days is the staleness threshold. Data collected 30.0 days ago
					// already gets the warning, and the days shown are truncated, so 45.9 days
					// prints as 45.
					if (days >= 30)
					{
						lblCollectionStatus.Text      = $"⚠  Offline Collector data is {(int)days} days old (collected {lastTime.Value:yyyy-MM-dd}).  Run the collector again.";
						lblCollectionStatus.BackColor = Color.FromArgb(255, 240, 240);
						lblCollectionStatus.ForeColor = Color.FromArgb(160, 20, 20);
					}
					else
					{
						lblCollectionStatus.Text      = $"✓  Offline Collector data collected {lastTime.Value:yyyy-MM-dd}.";
						lblCollectionStatus.BackColor = Color.FromArgb(230, 248, 235);
						lblCollectionStatus.ForeColor = Color.FromArgb(20, 100, 40);
					}
					lblCollectionStatus.Visible = true;
				}
				else
				{
					lblCollectionStatus.Text      = "⚠  No offline collection data found.  Run the collector on this server and import the package.";
					lblCollectionStatus.BackColor = Color.FromArgb(255, 248, 220);
					lblCollectionStatus.ForeColor = Color.FromArgb(130, 80, 0);
					lblCollectionStatus.Visible   = true;
				}
			}
			else
			{
				lblCollectionStatus.Visible = false;
			}
			// Scope findings to the selected server. Do NOT filter by `role` at
			// the per-finding level: a multi-role server like PKI1 has findings
			// whose f.Role is "CAWE"/"NDE"/"CEWS"/"IIS"/"OS", and "overview of
			// PKI1" must surface all of them. Filtering otherwise hides e.g.
			// CAWE-off + OS green + IIS red (CAONLY) and the cards vanish.
			//
			// In-memory `_overviewFindings` after LoadAssessment(dbHost) are
			// all from a single host, so no cross-host filter is needed here.
			var serverFindings = assessmentPage.ffp._overviewFindings
				.OrderBy(f => f.CheckName.Equals("CAWE Deprecation Advisory", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
				.ThenBy(f => f.SeverityOrder)
				.ThenBy(f => f.CheckName)
				.ToList();
// Findings with severity "NA" are left out of the score but still count as findings for the
// allGood check and the loading test below.
var scoredFindings = serverFindings.Where(f => f.Severity != "NA").ToList();
			int ifp = scoredFindings.Count(f => assessmentPage.GetEffectiveSeverity(f) == "Good");
			int irr = scoredFindings.Count(f =>
			{
			    var dv = assessmentPage.GetEffectiveSeverity(f);
			    return dv == "Good" || dv == "Informational";
			});
			// The score is the share of scored findings that show as Good or Informational. For
			// example, 7 of 8 gives 87.5, shown as "88%  B" in amber, because 87.5 is below 90 but
			// at least 75 for the grade and at least 50 for the color. When nothing is scored, the
			// -1 sentinel marks the empty state.
			double iqr = scoredFindings.Count > 0 ? (double)irr / scoredFindings.Count * 100.0 : -1;
			// A High "Foreign Forest Server Scan Privilege" finding replaces the score with N/A,
			// but the counts and cards are still built below.
			if (serverFindings.Any(f => f.CheckName.Equals("Foreign Forest Server Scan Privilege", StringComparison.OrdinalIgnoreCase)
			                         && string.Equals(f.Severity, "High", StringComparison.OrdinalIgnoreCase)))
			{
				lblOverviewScore.Text      = Helpers.Lang.T("N/A");
				lblOverviewScore.ForeColor = Color.FromArgb(130, 130, 150);
			}
			else if (iqr < 0)
			{
				lblOverviewScore.Text      = "—";
				lblOverviewScore.ForeColor = Color.FromArgb(130, 130, 150);
				lblOverviewCounts.Text     = "Press \"Scan\" in the Overview toolbar to populate findings.";
				pnlOverviewCards.Controls.Clear();
				// This return comes before anything is cached, so an empty server is re-evaluated
				// on every visit.
				return;
			}
			else
			{
				// The letter grade and the color use different cut-offs. For example, 60 gives a
				// "C" in amber, and 49 gives a "D" in red.
				var midx = iqr >= 90 ? "A" : iqr >= 75 ? "B" : iqr >= 60 ? "C" : iqr >= 45 ? "D" : "F";
				lblOverviewScore.Text      = $"{iqr:F0}%  {midx}";
				lblOverviewScore.ForeColor = iqr >= 75 ? Color.FromArgb(10, 110, 10)
				                           : iqr >= 50 ? Color.FromArgb(160, 100, 0)
				                           : Color.FromArgb(160, 20, 20);
			}
			int mex = serverFindings.Count(f => assessmentPage.GetEffectiveSeverity(f) == "Critical");
			int miy = serverFindings.Count(f => assessmentPage.GetEffectiveSeverity(f) == "High");
			int mqy = serverFindings.Count(f => assessmentPage.GetEffectiveSeverity(f) == "Moderate");
			int ica = serverFindings.Count(f => assessmentPage.GetEffectiveSeverity(f) == "Low");
			int icv = serverFindings.Count(f => assessmentPage.GetEffectiveSeverity(f) == "Informational");
			var mct = serverFindings.Count(f => assessmentPage.GetEffectiveSeverity(f) == "Risk Accepted");
			var msl = new List<string>();
			if (mex > 0) msl.Add($"🔴 {Helpers.Lang.T("Critical")}: {mex}");
			if (miy > 0) msl.Add($"🟠 {Helpers.Lang.T("High")}: {miy}");
			if (mqy > 0) msl.Add($"🟡 {Helpers.Lang.T("Moderate")}: {mqy}");
			if (ica > 0) msl.Add($"🔵 {Helpers.Lang.T("Low")}: {ica}");
			if (icv > 0) msl.Add($"⚪ {Helpers.Lang.T("Info")}: {icv}");
			if (ifp > 0) msl.Add($"🟢 {Helpers.Lang.T("Good")}: {ifp}");
			if (mct > 0) msl.Add($"🛡 {Helpers.Lang.T("Risk Accepted")}: {mct}");
			lblOverviewCounts.Text = string.Join("   ", msl);
			// Role-awareness header hint and adjust whiteSpace to the multi-role flag.
			{
				var roles    = Models.AppSettings.LoadPkiServers()
				               .Where(kvp => kvp.Key.Equals(server, StringComparison.OrdinalIgnoreCase))
				               .Select(kvp => kvp.Value).FirstOrDefault() ?? role;
				var splits   = Models.AppSettings.SplitRoles(roles).ToList();
				bool isMulti = splits.Count > 1;
				if (isMulti)
				{
					string[] webRoles = { "CAWE", "CEWS", "CEPS", "NDES", "OCSP", "CDP" };
					var primary = webRoles.FirstOrDefault(r => Models.AppSettings.HasRole(roles, r))
					           ?? null;
					// hasIis is true only when the current role itself is one of the web roles.
					bool hasIis = webRoles.Any(r => r.Equals(role, StringComparison.OrdinalIgnoreCase));
					bool iisSuppresses = primary != null
					                  && !role.Equals(primary, StringComparison.OrdinalIgnoreCase)
					                  && hasIis;
					if (iisSuppresses)
					{
						var others = string.Join(", ", splits.Where(r => !r.Equals(role, StringComparison.OrdinalIgnoreCase)));
						lblMultiRole.Text    = $"🔀 Multi-role ({others})  ·  IIS/OS under {primary}";
						lblMultiRole.Visible = true;
						lblMultiRole.Location = new Point(pnlOverviewSummary.ClientSize.Width - lblMultiRole.Width - 14, 14);
						lblOverviewCounts.Size = new Size(Math.Max(100, pnlOverviewSummary.ClientSize.Width - 148 - lblMultiRole.Width - 28), 42);
					}
					else if (!iisSuppresses && isMulti)
					{
						var others = string.Join(", ", splits.Where(r => !r.Equals(role, StringComparison.OrdinalIgnoreCase)));
						lblMultiRole.Text    = $"🔀 Multi-role: also {others}";
						lblMultiRole.Visible = true;
						lblMultiRole.Location = new Point(pnlOverviewSummary.ClientSize.Width - lblMultiRole.Width - 14, 14);
						lblOverviewCounts.Size = new Size(Math.Max(100, pnlOverviewSummary.ClientSize.Width - 148 - lblMultiRole.Width - 28), 42);
					}
					else
					{
						lblMultiRole.Visible = false;
						lblOverviewCounts.Size = new Size(680, 42);
					}
				}
				else
				{
					lblMultiRole.Visible = false;
					lblOverviewCounts.Size = new Size(680, 42);
				}
			}
			// Build compact issue cards in right panel
			pnlOverviewCards.SuspendLayout();
			pnlOverviewCards.Controls.Clear();
			var issues   = serverFindings;
			var allGood  = issues.All(f => f.Severity is "Good" or "NA");
			// Cards leave a 28px margin but never get narrower than 200px, even in a narrow panel.
			int cardW    = Math.Max(200, pnlOverviewCards.ClientSize.Width - 28);
			int y        = 0;
			var fntName  = new Font("Segoe UI", 9f, FontStyle.Bold);
			var fntSev   = new Font("Segoe UI", 8f, FontStyle.Regular);
			var fntBody  = new Font("Segoe UI", 8.5f, FontStyle.Regular);
			var fntRec   = new Font("Segoe UI", 8.5f, FontStyle.Italic);
			var fntExcused = new Font("Segoe UI", 9f,  FontStyle.Regular);
			var fntExecHdr = new Font("Segoe UI", 8.5f, FontStyle.Bold);
			var fntExec    = new Font("Segoe UI", 8f, FontStyle.Regular);
			foreach (var f in issues.Where(f => f.Severity != "NA"))
				RenderFindingCard(f, cardW, ref y, fntName, fntSev, fntBody, fntRec, fntExcused, fntExecHdr, fntExec);
			// The pass message appears only when findings exist and every one of them is Good or
			// NA.
			if (issues.Count > 0 && allGood)
			{
				pnlOverviewCards.Controls.Add(new Label
				{
					Text      = "All controls passing for this server.",
					Location  = new Point(12, y),
					AutoSize  = true,
					Font      = new Font("Segoe UI", 10f, FontStyle.Italic),
					ForeColor = Color.FromArgb(20, 120, 20)
				});
			}
			pnlOverviewCards.ResumeLayout();
			// The dark-mode walk runs before the cards are moved into the cache panel, so the
			// restored cards keep their dark styling.
			if (assessmentPage.ffp._userSettings.DarkMode)
				MainForm.ApplyDarkModeWalk(pnlOverviewCards);
				// Cache everything for this specific server
			{
				// Wrap the cards into a per-server panel so we keep them cached
				// without re-rendering across server switches.
				var serverCardsPanel = new Panel
				{
					AutoSize     = true,
					AutoSizeMode = AutoSizeMode.GrowOnly,
					Location     = new Point(0, 0),
					Width        = pnlOverviewCards.ClientSize.Width,
				};
				serverCardsPanel.SuspendLayout();
				// Move currently-in-parent controls into the panel (each carries its real Y-offsets from RenderOverview)
				var existing = pnlOverviewCards.Controls.Cast<Control>().ToArray();
				pnlOverviewCards.Controls.Clear();
				foreach (var ctrl in existing) serverCardsPanel.Controls.Add(ctrl);
				serverCardsPanel.ResumeLayout(false);
				// Keep the inner panel's Width following its parent.
				pnlOverviewCards.Resize += (_, __) =>
				{
					serverCardsPanel.Width = pnlOverviewCards.ClientSize.Width;
				};
				// Cache it
				overviewCardsCache[server] = serverCardsPanel;
				pnlOverviewCards.Controls.Add(serverCardsPanel);
				// Cache labels
				overviewLabelCache[server] = (
				    lblOverviewScore.Text,
				    lblOverviewScore.ForeColor,
				    lblOverviewCounts.Text,
				    lblCollectionStatus.Visible,
				    lblCollectionStatus.Text,
				    lblCollectionStatus.BackColor,
				    lblCollectionStatus.ForeColor,
				    (lblMultiRole.Visible, lblMultiRole.Text));
			}
		}

		internal bool IsFindingForRole(PkiRiskFinding f) {
// The aggregate "CAs" role matches a finding tagged with any CA role rather than with "CAs"
// itself.
if (role == "CAs") return Models.AppSettings.HasAnyRole(f.Role, "Issuing CA", "Root CA", "Policy CA", "Enterprise Root CA", "CA");
			return Models.AppSettings.HasAnyRole(role, f.Role);
		}

		internal bool IsCurrentRole(string r) {
return r.Equals(role, StringComparison.OrdinalIgnoreCase);
		}

		internal bool IsOtherRole(string r) {
return !r.Equals(role, StringComparison.OrdinalIgnoreCase);
		}

		internal bool IsOtherRoleName(string r) {
return !r.Equals(role, StringComparison.OrdinalIgnoreCase);
		}

		internal void RegSplit_Layout(object a, LayoutEventArgs b) {
// The splitter is set up only once, on the first layout pass after regSplit is at least 300px
// wide.
if (regSplitReady || regSplit.Width < 300) return;   // not laid out yet or too small
			regSplitReady         = true;
			// The split is the width minus 204, clamped to 140..240. For example, a width of 400
			// gives 196, and a width of 600 gives 240.
			regSplit.SplitterDistance = Math.Max(140, Math.Min(240,
			                            regSplit.Width - 204));   // ~1.2 in at 96 DPI
			regSplit.Panel1MinSize    = 140;
			regSplit.Panel2MinSize    = 180;
		}

		internal void LblRegFlyTitle_SizeChanged(object a, EventArgs b) {
btnRegFlyClose.Location = new Point(lblRegFlyTitle.Width - 28, 3);
		}

		internal void BtnRegFlyClose_Click(object a, EventArgs b) {
pnlRegFlyout.Visible = false;
			pnlRegFlySep.Visible = false;
		}
	}
	#endregion
}


public partial class MainForm
{
    private sealed partial class InventoryViewState
    {
        /// <summary>
        /// One finding as a card in the server overview at y: a strip in the colour of its
        /// effective severity, the control name with its severity, the finding text (grey when the
        /// risk is accepted) and the recommendation under its own heading; y moves past the card.
        /// </summary>
        internal void RenderFindingCard(PkiRiskFinding f, int cardW, ref int y, Font fntName, Font fntSev, Font fntBody,
            Font fntRec, Font fntExcused, Font fntExecHdr, Font fntExec)
        {
            string sev = assessmentPage.GetEffectiveSeverity(f);
            bool accepted = sev == "Risk Accepted";
            int textW = cardW - 24;
            string finding = ResolveFindingText(f.Finding, f.FindingArgs);
            string rec = ResolveFindingText(f.Recommendation, f.RecommendationArgs);
            var card = new Panel { Location = new Point(8, y), Width = cardW, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            int cy = 8;
            var lblName = new Label { Text = f.CheckName, Location = new Point(14, cy), AutoSize = false, Size = new Size(textW - 130, 20), Font = fntName, ForeColor = Color.FromArgb(30, 50, 90) };
            var lblSev = new Label { Text = sev, Location = new Point(textW - 110, cy), AutoSize = false, Size = new Size(120, 20), Font = fntSev,
                ForeColor = SeverityBackColor(sev), TextAlign = ContentAlignment.TopRight };
            card.Controls.Add(lblName);
            card.Controls.Add(lblSev);
            cy += 22;
            if (!string.IsNullOrEmpty(finding))
            {
                var body = accepted ? fntExcused : fntBody;
                int h = MeasureWrappedHeight(finding, body, textW);
                card.Controls.Add(new Label { Text = finding, Location = new Point(14, cy), Size = new Size(textW, h), Font = body,
                    ForeColor = accepted ? Color.FromArgb(120, 120, 130) : Color.FromArgb(40, 40, 60) });
                cy += h + 4;
            }
            if (!string.IsNullOrEmpty(rec))
            {
                card.Controls.Add(new Label { Text = Lordalin.Helpers.Lang.T("Recommendation"), Location = new Point(14, cy), AutoSize = true, Font = fntExecHdr, ForeColor = Color.FromArgb(30, 60, 120) });
                cy += 18;
                int h = MeasureWrappedHeight(rec, fntRec, textW);
                card.Controls.Add(new Label { Text = rec, Location = new Point(14, cy), Size = new Size(textW, h), Font = fntRec, ForeColor = Color.FromArgb(60, 70, 100) });
                cy += h + 4;
            }
            if (!string.IsNullOrEmpty(f.Source))
            {
                card.Controls.Add(new Label { Text = Lordalin.Helpers.Lang.T("Source: {0}", f.Source), Location = new Point(14, cy), AutoSize = true, Font = fntExec, ForeColor = Color.FromArgb(120, 120, 140) });
                cy += 18;
            }
            card.Height = cy + 6;
            card.Controls.Add(new Panel { Location = new Point(0, 0), Size = new Size(5, card.Height), BackColor = SeverityBackColor(sev) });
            pnlOverviewCards.Controls.Add(card);
            y += card.Height + 8;
        }
    }
}
