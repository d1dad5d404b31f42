/*
 * Holds the survey section's controls and state and keeps its progress label right-aligned in the
 * header. UpdateSurveyProgress counts answered required questions from surveyAnswers and writes
 * the count to that label, with a colour that shows whether the survey is complete.
 */
using Lordalin.Helpers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;

namespace Lordalin
{
    public partial class MainForm
    {
        private sealed partial class SurveySectionScope
        {
            public System.Windows.Forms.Label lblSurveyProgress;
            public System.Windows.Forms.Panel surveyHeader;
            public Dictionary<string, string> surveyAnswers;
            public List<(Control[] Controls, int[] BaseHeights, int BRow, Func<bool> Visible)> surveyRows;
            public System.Windows.Forms.Panel surveyScroll;
            public bool[] surveyClearing;
            public Dictionary<string, List<Action<string>>> parentChangeCallbacks;
            public List<Control> surveyInteractive;
            public System.Windows.Forms.Label lblSurveySub;
            public System.Windows.Forms.Button btnCommitSurvey;
            public System.Windows.Forms.Button btnConductSurvey;
            public List<Action> surveyResetActions;
            public AssessDetailScope detailScope;

            public SurveySectionScope() { }
            internal void OnHeaderResize(object sender, System.EventArgs e)
            {
                // The label sits 14 pixels from the header's right edge at y=21.
                lblSurveyProgress.Location = new System.Drawing.Point(surveyHeader.Width - lblSurveyProgress.Width - 14, 21);
            }
            internal void UpdateSurveyProgress()
            {
                // Required questions are those with no naWhen condition. A question counts as
                // answered only when its Item1 key maps to a non-empty answer.
                var req = MainForm.SurveyQuestions.Where(q => q.Item8.naWhen == null).ToArray();
                int done = req.Count(q => surveyAnswers.TryGetValue(q.Item1, out var av) && !string.IsNullOrEmpty(av));
                int total2 = req.Length;
                // With 12 required and 9 answered, the label reads "⚠ 9 / 12 answered" in orange.
                // With no required questions, 0 / 0 counts as complete.
                bool complete = done == total2;
                lblSurveyProgress.Text = $"{(complete ? "✅" : "⚠")} {done} / {total2} answered";
                lblSurveyProgress.ForeColor = complete
                    ? System.Drawing.Color.FromArgb(30, 120, 30)
                    : System.Drawing.Color.FromArgb(180, 90, 0);
                // The label is repositioned after its text changes so that the right alignment
                // uses its current width.
                lblSurveyProgress.Location = new System.Drawing.Point(surveyHeader.Width - lblSurveyProgress.Width - 14, 21);
            }
        }
    }
}
