/*
 * Small scopes that capture one value each for event wiring: one deletes a captured file path, and
 * the others route clicks from nav panels and sub-buttons to
 * AssessmentPageScope.ActivateNavButton.
 */
using Lordalin.Helpers;
using Lordalin.Services;
using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace Lordalin
{
    public partial class MainForm
    {
        private sealed class FileDeleteScope
        {
            public string filePath;

            public FileDeleteScope() { }
            internal void DeleteFile()
            {
                // File.Delete does not fail when the file itself is absent, but a missing
                // directory or a locked or protected file throws to the caller.
                System.IO.File.Delete(filePath);
            }
        }

        private sealed class AssessNavButtonScope
        {
            public Panel btn;
            public AssessmentPageScope assessment;

            public AssessNavButtonScope() { }
            /// <summary>
            /// The panel, its label and direct calls to Activate all lead to the same activation,
            /// so a click anywhere on the button behaves the same.
            /// </summary>
            internal void OnButtonClick(System.Object sender, System.EventArgs e)
            {
                assessment.ActivateNavButton(btn);
            }
            internal void OnLabelClick(System.Object sender, System.EventArgs e)
            {
                assessment.ActivateNavButton(btn);
            }
            internal void Activate()
            {
                assessment.ActivateNavButton(btn);
            }
        }

        private sealed class NavSubButtonScope
        {
            public Panel subBtn;
            public AssessmentPageScope assessment;

            public NavSubButtonScope() { }
            /// <summary>
            /// Sub-buttons go through the same activation as top-level buttons, so their Tag must
            /// name a key in detailPanels.
            /// </summary>
            internal void OnSubButtonClick(System.Object sender, System.EventArgs e)
            {
                assessment.ActivateNavButton(subBtn);
            }
            internal void OnSubLabelClick(System.Object sender, System.EventArgs e)
            {
                assessment.ActivateNavButton(subBtn);
            }
        }
    }
}
