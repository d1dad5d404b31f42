/*
 * Deletes the selected assessment run after confirmation, running the delete off the UI thread. If
 * that run was the compare baseline, the baseline is reset; the run list is then reloaded.
 */
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm :Form
    {
        private async void BtnDeleteRun_Click( object s, EventArgs e )
        {
            if ( lvRuns.SelectedItems.Count == 0 ) return;
            // The item's Tag holds the run id, and its second column holds the text shown in the
            // prompt.
            long selectedId = ( long )lvRuns.SelectedItems [ 0 ].Tag!;
            string toDelete = lvRuns.SelectedItems [ 0 ].SubItems [ 1 ].Text;

            // No is the default button, so pressing Enter does not delete.
            if ( MessageBox.Show( this,
                    $"Delete the assessment run from:\n\n  {toDelete}\n\nThis cannot be undone.",
                    "Delete Assessment Run",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2 ) != DialogResult.Yes ) return;

            await Task.Run( () => AuditService.DeleteAssessmentRun( selectedId ) );

            // If the deleted run was the current compare baseline, reset the baseline.
            if ( selectedId == _deltaBaselineRunId )
            {
                // -1 and an empty findings list mark that no baseline is set; the filter is
                // reapplied so the overview stops comparing against the deleted run.
                _deltaBaselineRunId     = -1;
                _previousRunFindings    = new List<PkiRiskFinding>();
                _previousAssessmentTime = "";
                ApplyOverviewFilter();
            }
            await LoadAuditRunsListAsync();
        }
    }
