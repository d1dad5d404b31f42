/*
 * Drives the security survey screen. Rows of controls are registered with a height and a
 * visibility predicate, then restacked after each change, while answer handlers write into the
 * shared surveyAnswers dictionary, set the pending flag and notify child questions through
 * parentChangeCallbacks. Editing is gated: Conduct Survey enables the controls after authenticator
 * verification or a logged PIN bypass, LockSurvey disables them again, and CommitSurvey stores the
 * dictionary and audits it. Accepting a risk needs an approver name and verification, and removing
 * one needs verification unless bypass is on. Clear Survey deletes stored data and runs
 * per-question reset closures, which raise surveyClearing so the handlers ignore the events those
 * resets fire.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        private sealed partial class SurveySectionScope
        {
            /// <summary>
            /// Records one layout row: the controls that move together, each with its vertical
            /// offset from the row top, the row height h, and a predicate vis. RelayoutSurvey calls
            /// vis again on every pass, so rows appear or vanish as answers change without being
            /// registered again. Rows are stacked in the order they are added.
            /// </summary>
            internal void AddSurveyRow(int h, Func<bool> vis, params ValueTuple<Control, int>[] items)
            {
                // Unzips the (control, offset) pairs into two parallel arrays of equal length, so
                // RelayoutSurvey can index both with the same k.
                var cs = new Control[items.Length];
                var os = new int[items.Length];
                for (int i = 0; i < items.Length; i++) { cs[i] = items[i].Item1; os[i] = items[i].Item2; }
                surveyRows.Add((cs, os, h, vis));
            }

            internal void RelayoutSurvey()
            {
                // AutoScrollPosition reads back negative when scrolled down, so negating it gives
                // the distance scrolled; for example, Y = -120 gives 120.
                int savedScroll = -surveyScroll.AutoScrollPosition.Y;
                // Scrolls to the top first, so the Location values set below are measured from the
                // top of the content rather than from the currently scrolled view.
                surveyScroll.AutoScrollPosition = Point.Empty;
                surveyScroll.SuspendLayout();
                // Example: starting at 14, rows of height 30 (visible), 40 (hidden) and 50
                // (visible) land at y 14 and 44, y ends at 94, and the minimum scroll height
                // becomes 114.
                int y = 14;
                foreach (var (ctrls, offsets, h, vis) in surveyRows)
                {
                    bool visible = vis();
                    for (int k = 0; k < ctrls.Length; k++)
                    {
                        // Hidden rows keep their old position and add nothing to y, so the next
                        // visible row closes the gap. Left is untouched, so only the vertical
                        // placement changes.
                        if (visible) ctrls[k].Location = new Point(ctrls[k].Left, y + offsets[k]);
                        ctrls[k].Visible = visible;
                    }
                    if (visible) y += h;
                }
                // The extra 20 pixels leave a bottom margin below the last visible row.
                surveyScroll.AutoScrollMinSize = new Size(0, y + 20);
                surveyScroll.ResumeLayout(true);
                // Restores the old scroll offset, clamped so a shorter survey is never left
                // scrolled past its end. For example, a saved 500 with content 300 tall in a
                // 200-high client restores to 100.
                int maxScroll = Math.Max(0, y + 20 - surveyScroll.ClientSize.Height);
                surveyScroll.AutoScrollPosition = new Point(0, Math.Min(savedScroll, maxScroll));
            }

            internal void LockSurvey()
            {
                // Returns at once if the survey is already locked, so repeated calls leave the
                // controls and buttons unchanged.
                if (!assessmentSection.fin.ffp._surveyUnlocked) return;
                assessmentSection.fin.ffp._surveyUnlocked = false;
                // Text boxes are made read-only as well as disabled; OnConductSurveyClick undoes
                // both.
                foreach (var c in surveyInteractive) { c.Enabled = false; if (c is TextBox tb) tb.ReadOnly = true; }
                lblSurveySub.Text = Lang.T("Survey is read-only. Click Conduct Survey to make changes.");
                btnCommitSurvey.Visible   = false;
                btnConductSurvey.Visible  = true;
            }

            internal void CommitSurvey()
            {
                // Stores the whole current answer dictionary through AppSettings and gets back a
                // commit number for the audit entry. Clearing the pending flag afterwards marks
                // the in-memory answers as matching what was stored. This method does not lock the
                // survey.
                long commitNum   = AppSettings.CommitSurveyAnswers(surveyAnswers);
                assessmentSection.fin.ffp._surveyHasPending = false;
                // The audit detail lists each answer as key=value joined by "; ", for example
                // "Q1=Yes; Q2=No".
                string summary      = string.Join("; ", surveyAnswers.Select(kvp => $"{kvp.Key}={kvp.Value}"));
                AuditService.Log("CommitSurvey", "SecuritySurvey",
                    $"Committed {surveyAnswers.Count} answer(s) as commit #{commitNum}: {summary}", true);
            }

            internal void OnClearSurveyClick(object sender, EventArgs e)
            {
                // With the bypass setting on, verification is skipped and only a bypass audit
                // entry is written. Otherwise a null from VerifyTotp aborts before anything is
                // deleted.
                if (!assessmentSection.fin.ffp._settings.BypassPinRequirement)
                {
                    if (assessmentSection.fin.ffp.VerifyTotp("Clear survey and all accepted risks", "ClearSurvey") == null)
                    { MessageBox.Show(Lang.T("Verification failed — survey not cleared."), Lang.T("Access Denied"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                }
                else AuditService.Log("PINBypassed", "ClearSurvey", "PIN bypass — clear survey authorized", true);
                // The default button is No (Button2), so pressing Enter on this prompt keeps the
                // data.
                var clearConfirm = MessageBox.Show(
                    Lang.T("This will permanently erase all survey answers and accepted risk decisions.\n\nContinue?"),
                    Lang.T("Clear Survey"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (clearConfirm != DialogResult.Yes) return;
                // Stored answers and accepted risks are deleted before the controls are reset. The
                // reset closures in this file set surveyClearing while they change controls, so
                // the answer and accept-risk handlers ignore those events instead of writing
                // values back or asking for verification.
                AppSettings.DeleteAllSurveyAnswers();
                AppSettings.DeleteAllAcceptedRisks();
                foreach (var reset in surveyResetActions) reset();
                // Cleared after the resets, so the dictionary ends empty even for keys the resets
                // leave in place.
                surveyAnswers.Clear();
                assessmentSection.fin.ffp._surveyHasPending = false;
                // Relayout is needed because resets can hide dependent questions. The scroll is
                // then forced to the top, since RelayoutSurvey restores the earlier offset.
                RelayoutSurvey();
                UpdateSurveyProgress();
                surveyScroll.AutoScrollPosition = Point.Empty;
                // Null-conditional call: nothing happens when no lock delegate is assigned.
                assessmentSection.fin.ffp._surveyLock?.Invoke();
                AuditService.Log("ClearSurvey", "SecuritySurvey", "All survey answers and accepted risks cleared", true);
            }

            internal void OnConductSurveyClick(object sender, EventArgs e)
            {
                if (!assessmentSection.fin.ffp._settings.BypassPinRequirement)
                {
                    // VerifyTotp returning null means failure. A non-null but empty string still
                    // unlocks the survey, just without an AuthUser in the audit text.
                    string unlockUser = assessmentSection.fin.ffp.VerifyTotp("Unlock survey for editing", "ConductSurvey");
                    if (unlockUser == null)
                    { MessageBox.Show(Lang.T("Verification failed — survey remains locked."), Lang.T("Access Denied"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    AuditService.Log("ConductSurvey", "SecuritySurvey", string.IsNullOrEmpty(unlockUser) ? "Survey unlocked for editing" : "Survey unlocked for editing; AuthUser=" + unlockUser, true);
                }
                else AuditService.Log("PINBypassed", "ConductSurvey", "PIN bypass — survey unlock authorized", true);
                // Re-enables every interactive control and clears ReadOnly on text boxes,
                // reversing LockSurvey. The unlocked flag is set only after the UI has changed.
                foreach (var c in surveyInteractive) { c.Enabled = true; if (c is TextBox tb) tb.ReadOnly = false; }
                lblSurveySub.Text         = Lang.T("Survey is active — answer all questions then click Commit Survey.");
                btnConductSurvey.Visible  = false;
                btnCommitSurvey.Visible   = true;
                assessmentSection.fin.ffp._surveyUnlocked = true;
            }
        }

        private sealed class SurveyQuestionScope
        {
            /// <summary>
            /// Tuple parts used in this file: Item1 is compared as a question id and Item5 is shown
            /// as the question text in the accept-risk dialog. Rest.Item2 inverts which parent
            /// answer reveals a child, Rest.Item3 holds a parent id, and Rest.Item4 holds the
            /// sub-option labels of a multi-choice question.
            /// </summary>
            public ValueTuple<string, string, string, string, string, string, string, ValueTuple<bool, bool, string, string[]>> q;
            public SurveySectionScope owner;

            /// <summary>
            /// True when the candidate p's Item1 equals this question's Rest.Item3, that is, when p
            /// is the question this one names as its parent. The three methods give the same
            /// result.
            /// </summary>
            internal bool IsParentMatch1(ValueTuple<string, string, string, string, string, string, string, ValueTuple<bool, bool, string, string[]>> p) { return p.Item1 == q.Rest.Item3; }
            internal bool IsParentMatch2(ValueTuple<string, string, string, string, string, string, string, ValueTuple<bool, bool, string, string[]>> p) { return p.Item1 == q.Rest.Item3; }
            internal bool IsParentMatch3(ValueTuple<string, string, string, string, string, string, string, ValueTuple<bool, bool, string, string[]>> p) { return p.Item1 == q.Rest.Item3; }
        }

        private sealed class SurveyQuestionState
        {
            /// <summary>
            /// These single-element arrays (qVisible, qGood, qPoor, qHasDoc) let several objects
            /// share one mutable flag by reference. Row predicates, watchers and reset scopes all
            /// read or write index 0 of the same array.
            /// </summary>
            public bool[] qVisible;
            public string capturedId;
            public Label lblQ;
            public bool[] qGood;
            public bool[] qPoor;
            public bool[] qHasDoc;
            public CheckBox chkHasDoc;
            public TextBox txtLink;
            public string commentKey;
            public TextBox txtMit;
            /// <summary>
            /// Set around code-driven changes to chkAccept. The CheckedChanged event those changes
            /// raise is then ignored by OnAcceptRiskChanged instead of starting the opposite flow.
            /// </summary>
            public bool suppressAcceptChange;
            public CheckBox chkAccept;
            public Label lblMit;
            public RadioButton rbYes;
            public RadioButton rbNo;
            /// <summary>
            /// When true, "No" is the good answer and "Yes" the poor one; OnAnswerChanged uses this
            /// to set qGood and qPoor.
            /// </summary>
            public bool badOnYes;
            public RadioButton rbUnknown;
            public SurveyQuestionScope scope;
            /// <summary>
            /// Built lazily by OnOptionCheckedChanged and cached here, so later option changes
            /// reuse the same delegate.
            /// </summary>
            public Func<string, bool> isOptionChecked;

            internal bool IsVisible1() { return qVisible[0]; }

            internal bool IsVisible2()
            {
                return qVisible[0];
            }

            internal bool IsVisible3() { return qVisible[0]; }
            internal bool IsVisible4() { return qVisible[0]; }
            /// <summary>
            /// These rows show only while the question itself is visible and its answer counts as
            /// good. The document-link row also needs the has-document box ticked.
            /// </summary>
            internal bool IsGoodVisible() { return qVisible[0] && qGood[0]; }
            internal bool IsDocLinkVisible() { return qVisible[0] && qGood[0] && qHasDoc[0]; }

            internal void OnMitigationChanged(object sender, EventArgs e)
            {
                // Writes the trimmed mitigation text under the question's comment key and marks
                // unsaved changes. There is no relayout, because text edits change no visibility.
                scope.owner.surveyAnswers[commentKey] = txtMit.Text.Trim();
                scope.owner.assessmentSection.fin.ffp._surveyHasPending = true;
            }

            internal bool IsPoorVisible1() { return qVisible[0] && qPoor[0]; }
            internal bool IsPoorVisible2() { return qVisible[0] && qPoor[0]; }
            internal bool IsVisible5() { return qVisible[0]; }

            internal void OnAcceptRiskChanged(object sender, EventArgs e)

            {
                // Suppress the event while Clear Survey resets answer controls — otherwise clearing
                // the checkbox also clears any accepted risk that was pinned to this question.
                if (scope.owner.surveyClearing[0] || suppressAcceptChange) return;

                // Ticking starts the acceptance flow and unticking starts removal. Each failure
                // path reverts the box under suppressAcceptChange, because setting Checked raises
                // this handler again and would otherwise run the opposite flow.
                if (chkAccept.Checked)
                {
                    // ── MFA-gated acceptance ──────────────────────────────────────
                    using (var dlg = new Form { Text = "Accept Risk", Size = new Size(430, 195), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, BackColor = Color.FromArgb(240, 244, 252), Font = new Font("Segoe UI", 9f) })
                    {
                        var lblQ = new Label { Text = Lang.T("Accept Risk") + ": " + Lang.T(scope.q.Item5), Location = new Point(16, 14), Size = new Size(398, 22), Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(80, 40, 120) };
                        var lblNote = new Label { Text = "Enter your name to record your risk acceptance. Your authenticator code will be required next.", Location = new Point(16, 40), Size = new Size(398, 34), ForeColor = Color.FromArgb(60, 60, 80) };
                        var lblName = new Label { Text = "Approver name:", Location = new Point(16, 84), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
                        // Pre-filled with the Windows user name but editable; the value is trimmed
                        // and must not be blank.
                        var txtName = new TextBox { Location = new Point(150, 81), Size = new Size(264, 22), Text = Environment.UserName };
                        var btnOk = new Button { Text = "Accept Risk", Location = new Point(220, 122), Size = new Size(100, 30), BackColor = Color.FromArgb(100, 40, 160), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK };
                        var btnCancel = new Button { Text = "Cancel", Location = new Point(328, 122), Size = new Size(80, 30), DialogResult = DialogResult.Cancel };
                        btnOk.FlatAppearance.BorderSize = 0;
                        dlg.Controls.AddRange(new Control[] { lblQ, lblNote, lblName, txtName, btnOk, btnCancel });
                        dlg.AcceptButton = btnOk; dlg.CancelButton = btnCancel;
                        Lordalin.Helpers.Lang.ApplyTo(dlg);
                        if (scope.owner.assessmentSection.fin.ffp._userSettings.DarkMode) Lordalin.MainForm.ApplyDarkModeWalk(dlg);
                        // Cancelling or closing the dialog unticks the box and stops before any
                        // verification or storage write.
                        if (dlg.ShowDialog(scope.owner.assessmentSection.fin.ffp) != DialogResult.OK) { suppressAcceptChange = true; chkAccept.Checked = false; suppressAcceptChange = false; return; }
                        var approver = txtName.Text.Trim();
                        if (string.IsNullOrWhiteSpace(approver))
                        { MessageBox.Show(Lang.T("Approver name is required."), Lang.T("Accept Risk"), MessageBoxButtons.OK, MessageBoxIcon.Warning); suppressAcceptChange = true; chkAccept.Checked = false; suppressAcceptChange = false; return; }

                        // Verify TOTP — requires administrator to enter a valid code
                        string otpApprover = scope.owner.assessmentSection.fin.ffp.VerifyTotp($"Accept risk for {capturedId}; Approver={approver}", "AcceptRisk");
                        // A null result means verification failed, so nothing is stored.
                        if (otpApprover == null)
                        { MessageBox.Show(Lang.T("Verification failed — risk not accepted."), Lang.T("Access Denied"), MessageBoxButtons.OK, MessageBoxIcon.Warning); suppressAcceptChange = true; chkAccept.Checked = false; suppressAcceptChange = false; return; }

                        // The mitigation text from the question is stored with the acceptance,
                        // alongside both the typed approver and the name returned by verification.
                        var mitigation = txtMit.Text.Trim();
                        try
                        {
                            AppSettings.SaveAcceptedRisk(capturedId, approver, otpApprover, mitigation);
                        }
                        catch (Exception ex)
                        {
                            // On a write error the failure is audited with success false and the
                            // box is unticked, so the UI does not show an acceptance that was not
                            // stored.
                            MessageBox.Show(ex.Message, Lang.T("Registry Write Failed"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            AuditService.Log("AcceptRisk", $"Question={capturedId}", $"Approver={approver}; OtpApprover={otpApprover}; Mitigation={mitigation}", false);
                            suppressAcceptChange = true; chkAccept.Checked = false; suppressAcceptChange = false;
                            return;
                        }

                        AuditService.Log("AcceptRisk", $"Question={capturedId}", $"Approver={approver}; OtpApprover={otpApprover}; Mitigation={mitigation}", true);
                        // The label shows the approver and the current UTC time to the minute, in
                        // yyyy-MM-dd HH:mm form followed by "UTC".
                        chkAccept.Text = Lang.T("✅ Risk Accepted — {0}, {1}", approver, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") + " UTC");
                        chkAccept.ForeColor = Color.FromArgb(80, 40, 120);
                        // Reloads the full accepted-risk map from storage rather than adding one
                        // entry, so the list refreshed next matches what was actually saved.
                        scope.owner.assessmentSection.fin.ffp._acceptedRisks = AppSettings.LoadAcceptedRisks();
                        scope.owner.assessmentSection.fin.ffp.RefreshAcceptedRisksList();
                    }
                }
                else
                {
                    // ── Remove acceptance — requires authenticator unless PIN bypass is on ─────
                    bool removeOk;
                    string removeUser = null;
                    // Under bypass, removal is always authorized and audited as a bypass.
                    // Otherwise it needs a non-null result from VerifyTotp.
                    if (scope.owner.assessmentSection.fin.ffp._settings.BypassPinRequirement)
                    { removeOk = true; AuditService.Log("PINBypassed", "RemoveAcceptedRisk", $"PIN bypass — remove accepted risk authorized for {capturedId}", true); }
                    else
                    { removeUser = scope.owner.assessmentSection.fin.ffp.VerifyTotp($"Remove accepted risk for {capturedId}", "RemoveAcceptedRisk"); removeOk = removeUser != null; }
                    if (removeOk)
                    {
                        // Capture prior acceptance details before deleting for audit trail
                        string prior = "";
                        // Details are read before deletion, while the entry still exists.
                        // Following the audit format, tuple Item1 is the approver, Item3 the
                        // reason and Item4 the acceptance time. With no entry, the note falls back
                        // to a generic text.
                        if (scope.owner.assessmentSection.fin.ffp._acceptedRisks.TryGetValue(capturedId, out var priors))
                            prior = $"PriorApprover={priors.Item1}; PriorReason={priors.Item3}; AcceptedOn={priors.Item4}";
                        string auditNote = string.IsNullOrEmpty(prior) ? "Risk acceptance removed" : prior;
                        if (!string.IsNullOrEmpty(removeUser)) auditNote += "; AuthUser=" + removeUser;

                        try
                        {
                            AppSettings.DeleteAcceptedRisk(capturedId);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message, Lang.T("Registry Write Failed"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            AuditService.Log("RemoveAcceptedRisk", $"Question={capturedId}", ex.Message, false);
                            // Deletion failed, so the box is ticked again to match storage, with
                            // the handler suppressed so this does not reopen the acceptance
                            // dialog.
                            suppressAcceptChange = true; chkAccept.Checked = true; suppressAcceptChange = false;
                            return;
                        }
                        AuditService.Log("RemoveAcceptedRisk", $"Question={capturedId}", auditNote, true);
                        chkAccept.Text = Lang.T("Accept Risk (PIN required)");
                        chkAccept.ForeColor = Color.FromArgb(100, 40, 140);
                        scope.owner.assessmentSection.fin.ffp._acceptedRisks = AppSettings.LoadAcceptedRisks();
                        scope.owner.assessmentSection.fin.ffp.RefreshAcceptedRisksList();
                    }
                    else
                    {
                        // Reached only when verification returned null. The box is re-ticked under
                        // suppression for the same reason.
                        MessageBox.Show(Lang.T("Incorrect PIN — risk acceptance not removed."), Lang.T("Access Denied"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        suppressAcceptChange = true; chkAccept.Checked = true; suppressAcceptChange = false;
                    }
                }
            }

            internal void OnAnswerChanged(object sender, EventArgs e)
            {
                if (scope.owner.surveyClearing[0]) return;
                // Yes takes precedence over No, and No over Unknown. With none checked, the answer
                // is an empty string.
                string ans = rbYes.Checked ? "Yes" : rbNo.Checked ? "No" : rbUnknown.Checked ? "Unknown" : "";
                scope.owner.surveyAnswers[capturedId] = ans;
                scope.owner.assessmentSection.fin.ffp._surveyHasPending = true;
                // Example: with badOnYes true, "No" is good and "Yes" is poor. "Unknown" is always
                // poor, and an empty answer is neither, so both follow-up areas hide.
                qGood[0] = !string.IsNullOrEmpty(ans) && (badOnYes ? ans == "No" : ans == "Yes");
                qPoor[0] = ans == "Unknown" || (badOnYes ? ans == "Yes" : ans == "No");
                // Relayout runs before scrolling, so ScrollControlIntoView targets the mitigation
                // label or document checkbox in its new position and visible state.
                scope.owner.RelayoutSurvey();
                scope.owner.UpdateSurveyProgress();
                if (qPoor[0]) scope.owner.surveyScroll.ScrollControlIntoView(lblMit);
                else if (qGood[0] && chkHasDoc != null) scope.owner.surveyScroll.ScrollControlIntoView(chkHasDoc);
                // Child questions registered against this id receive the new answer, including an
                // empty one.
                if (scope.owner.parentChangeCallbacks.TryGetValue(capturedId, out var cbs))
                    foreach (var cb in cbs) cb(ans);
            }
        }

        private sealed class CustomOptionScope
        {
            public TextBox customTxt;
            public CheckBox customCb;
            public string customTxtKey;
            public SurveyQuestionState question;

            internal void OnCustomTextChanged(object sender, EventArgs e)
            {
                // Ignored during a reset, so clearing the text box does not store an empty value.
                if (question.scope.owner.surveyClearing[0]) return;
                question.scope.owner.surveyAnswers[customTxtKey] = customTxt.Text.Trim();
                question.scope.owner.assessmentSection.fin.ffp._surveyHasPending = true;
            }
        }

        private sealed class OptionCheckScope
        {
            public string capturedOptKey;
            public CheckBox cb;
            public CustomOptionScope custom;

            internal void OnOptionCheckedChanged(object sender, EventArgs e)
            {
                if (custom.question.scope.owner.surveyClearing[0]) return;
                // Each option's tick is stored under its own key as "true" or "false". The
                // question's own id then gets a comma list of the ticked options, in the order of
                // Rest.Item4.
                custom.question.scope.owner.surveyAnswers[capturedOptKey] = cb.Checked ? "true" : "false";
                string[] subOpts = custom.question.scope.q.Rest.Item4;
                Func<string, bool> func =
                    custom.question.isOptionChecked
                    ?? (custom.question.isOptionChecked = o =>
                    {
                        // Option keys are the question id, an underscore, then the option text
                        // lower-cased with spaces replaced by underscores. For example, id "Q7"
                        // and option "Smart Card" give "Q7_smart_card". capturedOptKey must use
                        // the same form for this lookup to see the box just changed.
                        string optKey    = custom.question.capturedId + "_" + o.ToLowerInvariant().Replace(' ', '_');
                        return custom.question.scope.owner.surveyAnswers.TryGetValue(optKey, out var ov) && ov == "true";
                    });

                var checkedSubs  = subOpts.Where(func).ToArray();
                string csvSubs   = string.Join(",", checkedSubs);
                custom.question.scope.owner.surveyAnswers[custom.question.capturedId] = csvSubs;
                // The custom text box is visible only while its paired checkbox customCb is
                // ticked.
                if (custom.customTxt != null && custom.customCb != null) { custom.customTxt.Visible = custom.customCb.Checked; }
                custom.question.scope.owner.assessmentSection.fin.ffp._surveyHasPending = true;
                // Progress is updated, but there is no relayout; these option ticks change no row
                // predicate here.
                custom.question.scope.owner.UpdateSurveyProgress();
            }
        }

        private sealed class MultiParentWatcher
        {
            public ValueTuple<string, string, string, string, string, string, string, ValueTuple<bool, bool, string, string[]>> parentQ;
            public CustomOptionScope custom;

            internal void OnParentAnswerChanged(string ans)
            {
                // The parent's Rest.Item2 inverts the trigger: normally "Yes" reveals the child,
                // but with the flag set "No" does. Any other answer, including "Unknown" or empty,
                // hides the child.
                bool isYes      = parentQ.Rest.Item2 ? ans == "No" : ans == "Yes";
                // An unchanged state means no relayout, so repeated parent events do not move the
                // scroll.
                if (custom.question.qVisible[0] == isYes) return;
                custom.question.qVisible[0] = isYes;
                custom.question.scope.owner.RelayoutSurvey();
                // Scrolls only when revealing the question; hiding leaves the view where
                // RelayoutSurvey put it.
                if (isYes) custom.question.scope.owner.surveyScroll.ScrollControlIntoView(custom.question.lblQ);
            }
        }

        private sealed class RegistryPanelScope
        {
            public bool _regSplitReady;
            public SplitContainer regSplit;
            public Panel pnlFlyoutSep;
            public ToolStripMenuItem mnuCopyName;
            public ToolStripMenuItem mnuCopyValue;
            public ToolStripMenuItem mnuEditValue;
            public Lordalin.MainForm.hg scope;

            internal void OnRegSplitLayout(object sender, LayoutEventArgs e)
            {
                // The body runs once, on the first layout where the split is at least 360 wide.
                // Narrower passes are skipped and retried on the next layout event.
                if (_regSplitReady) return;
                if (regSplit.Width < 360) return;
                _regSplitReady = true;
                // Clamps Width - 204 into the range 150 to 280; for example, width 360 gives 156,
                // 400 gives 196 and 700 gives 280. The 204 leaves room for the 200-pixel
                // second-panel minimum plus the default 4-pixel splitter.
                regSplit.SplitterDistance = Math.Max(150, Math.Min(280, regSplit.Width - 204));
                regSplit.Panel1MinSize    = 150;
                regSplit.Panel2MinSize    = 200;
            }

            internal void OnFlyoutVisibleChanged(object sender, EventArgs e) { pnlFlyoutSep.Visible = scope.fin.ffp._pnlRegFlyout.Visible; }

            internal void OnRegistryMenuOpening(object sender, CancelEventArgs e)
            {
                // The copy items need a selected row. The edit item starts hidden and is shown
                // only for CA roles with a recognised value name.
                bool hasSel       = scope.fin.ffp._lvRegistryValues.SelectedRows.Count > 0;
                mnuCopyName.Enabled  = hasSel;
                mnuCopyValue.Enabled = hasSel;
                mnuEditValue.Visible = false;
                bool isCA         = AppSettings.HasAnyRole(scope.fin.ffp._currentRegRole, new[] { "CA", "Root CA", "Policy CA", "Enterprise Root CA" });
                if (hasSel && isCA)
                {
                    object nameObj  = scope.fin.ffp._lvRegistryValues.SelectedRows[0].Cells["RegName"].Value;
                    // Surrounding parentheses are stripped before the lookup, so a displayed
                    // "(Default)" is looked up as "Default". A null cell becomes an empty name.
                    string selName  = (nameObj?.ToString() ?? "").TrimStart('(').TrimEnd(')');
                    mnuEditValue.Visible = MainForm.CaRegistryReference().ContainsKey(selName);
                }
            }
        }

        private sealed class MultiResetScope
        {
            public List<CheckBox> capturedCbs;
            public TextBox capturedTxt;
            public string capturedTxtKey;
            public bool capturedDependsOn;
            public CustomOptionScope custom;

            internal void Reset()
            {
                // surveyClearing is raised while boxes are unticked, so OnOptionCheckedChanged and
                // OnCustomTextChanged ignore the events these assignments fire.
                custom.question.scope.owner.surveyClearing[0] = true;
                foreach (var cb in capturedCbs) cb.Checked = false;
                if (capturedTxt != null) { capturedTxt.Text = ""; capturedTxt.Visible = false; }
                // Only the custom text key is removed here. OnClearSurveyClick empties the rest of
                // the dictionary afterwards.
                custom.question.scope.owner.surveyAnswers.Remove(capturedTxtKey);
                // Dependent questions are hidden until their parent is answered again; top-level
                // questions stay visible.
                if (capturedDependsOn) custom.question.qVisible[0] = false;
                custom.question.scope.owner.surveyClearing[0] = false;
                custom.question.qGood[0] = false;
                custom.question.qPoor[0] = false;
            }
        }

        private sealed class DocLinkScope
        {
            public string hasDocKey;
            public string linkKey;
            public SurveyQuestionState question;

            internal void OnHasDocChanged(object sender, EventArgs e)
            {
                if (question.scope.owner.surveyClearing[0]) return;
                // qHasDoc is updated before the relayout, so IsDocLinkVisible sees the new state.
                question.qHasDoc[0] = question.chkHasDoc.Checked;
                question.scope.owner.surveyAnswers[hasDocKey] = question.chkHasDoc.Checked ? "true" : "false";
                question.scope.owner.assessmentSection.fin.ffp._surveyHasPending = true;
                question.scope.owner.RelayoutSurvey();
                // Scroll down to reveal the newly visible txtLink
                if (question.chkHasDoc.Checked && question.txtLink != null) question.scope.owner.surveyScroll.ScrollControlIntoView(question.txtLink);
            }

            internal void OnLinkChanged(object sender, EventArgs e)
            {
                // Stores the trimmed link text and marks unsaved changes; visibility is
                // unaffected, so there is no relayout.
                question.scope.owner.surveyAnswers[linkKey] = question.txtLink.Text.Trim();
                question.scope.owner.assessmentSection.fin.ffp._surveyHasPending = true;
            }
        }

        private sealed class ParentWatcher
        {
            public ValueTuple<string, string, string, string, string, string, string, ValueTuple<bool, bool, string, string[]>> parentQ;
            public SurveyQuestionState question;

            internal void OnParentAnswerChanged(string ans)
            {
                // Applies the same trigger rule as MultiParentWatcher, but for a yes/no child
                // question.
                bool isYes = parentQ.Rest.Item2 ? ans == "No" : ans == "Yes";
                if (question.qVisible[0] == isYes) return;
                question.qVisible[0] = isYes;
                question.scope.owner.RelayoutSurvey();
                if (isYes) question.scope.owner.surveyScroll.ScrollControlIntoView(question.lblQ);
            }
        }

        private sealed class YesNoResetScope
        {
            public bool capturedHasDocLink;
            public bool capturedDependsOn;
            public SurveyQuestionState question;

            internal void Reset()
            {
                // Raising surveyClearing first means unticking the radios fires OnAnswerChanged
                // harmlessly. Unticking chkAccept then skips the removal flow, which would
                // otherwise ask for verification and delete a stored risk.
                question.scope.owner.surveyClearing[0] = true;
                question.rbYes.Checked    = false;
                question.rbNo.Checked     = false;
                question.rbUnknown.Checked = false;
                question.txtMit.Text = "";
                question.chkAccept.Checked = false;
                // Text and colour are reset here because the accept handler, which normally
                // restores them, is skipped during the reset.
                question.chkAccept.Text      = Lang.T("Accept Risk (PIN required)");
                question.chkAccept.ForeColor = Color.FromArgb(100, 40, 140);
                // The document controls are touched only when this question has a document link,
                // as recorded in capturedHasDocLink.
                if (capturedHasDocLink) { question.chkHasDoc.Checked = false; question.txtLink.Text = ""; question.qHasDoc[0] = false; }
                question.qGood[0] = false;
                question.qPoor[0] = false;
                if (capturedDependsOn) question.qVisible[0] = false;
                question.scope.owner.surveyClearing[0] = false;
            }
        }
    }

    public partial class MainForm
    {
        private sealed partial class SurveySectionScope
        {
            /// <summary>
            /// Most handlers above reach the pending flag, the unlock flag, the settings and
            /// VerifyTotp through this field.
            /// </summary>
            public hg assessmentSection;
        }
    }
}
