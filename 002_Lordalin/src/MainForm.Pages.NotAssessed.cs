/*
 * Saves the three timing spinners of the settings page to the app key-value store whenever any of
 * them changes. All three values are written each time, and the old and new values are logged to
 * the audit trail. The old values come from the form's current settings properties, and the status
 * label shows success or the failure message.
 */
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm :Form
    {
        // Timing spinners of the settings page and their save-status label.
        private NumericUpDown numHealthRefresh = new() { Minimum = 0, Maximum = 3600 };
        private NumericUpDown numLockout       = new() { Minimum = 1, Maximum = 240 };
        private NumericUpDown numEvtDays       = new() { Minimum = 1, Maximum = 90 };
        private Label         lblTimStatus     = new() { AutoSize = true };

        private void SaveTimings()
        {
            // The spinner bounds keep the values in range: refresh 0 to 3600 seconds, lockout 1 to
            // 240 minutes and event history 1 to 90 days.
            int newRefresh = ( int )numHealthRefresh.Value;
            int newLockout = ( int )numLockout.Value;
            int newEvtDays = ( int )numEvtDays.Value;
            int oldRefresh = HealthAutoRefreshSeconds;
            int oldLockout = ( int )SettingsGracePeriod.TotalMinutes;
            int oldEvtDays = HealthEventsDays;
            try
            {
                // The three writes are separate, so a failure on a later key leaves the earlier
                // keys already saved while the label reports failure.
                AuditService.SetAppKv( "HealthAutoRefreshSeconds", newRefresh.ToString() );
                AuditService.SetAppKv( "SettingsLockoutMinutes", newLockout.ToString() );
                AuditService.SetAppKv( "HealthEventsDays", newEvtDays.ToString() );
                lblTimStatus.ForeColor = Color.FromArgb( 20, 100, 20 );
                lblTimStatus.Text      = "Saved ✓";
                AuditService.Log( "SaveTimings", "AppSettings",
                    $"HealthAutoRefreshSeconds: {oldRefresh}→{newRefresh}; SettingsLockoutMinutes: {oldLockout}→{newLockout}; HealthEventsDays: {oldEvtDays}→{newEvtDays}", true );
            }
            catch ( Exception ex )
            {
                lblTimStatus.ForeColor = Color.FromArgb( 160, 30, 30 );
                lblTimStatus.Text      = "Save failed: " + ex.Message;
                AuditService.Log( "SaveTimings", "AppSettings", "Failed=" + ex.Message, false );
            }
        }

        private void NumHealthRefresh_ValueChanged( object? a, EventArgs b ) => SaveTimings();
        private void NumLockout_ValueChanged( object? a, EventArgs b ) => SaveTimings();
        private void NumEvtDays_ValueChanged( object? a, EventArgs b ) => SaveTimings();
    }
