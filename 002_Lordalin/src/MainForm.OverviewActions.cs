/*
 * Keeps the certificate-expiry template selection in the app key-value store under
 * CertExpiryTemplates, as a semicolon-separated list of names. Showing the section rebuilds the
 * checked list from _allTemplates, marking unpublished names with a suffix and checking the names
 * found in the saved set. Each later check change writes the checked names back with that suffix
 * stripped. The layout method resizes the list and places the changed-on-next-run hint whenever
 * the panel or form resizes.
 */
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm :Form
    {
        // Certificate-expiry template picker of the settings page.
        private Panel           scCertExpiry = new();
        private Panel           pnlCe        = new();
        private CheckedListBox  clbCe        = new() { CheckOnClick = true };
        private Label           lblCeHint    = new() { AutoSize = true };
        private Label           lblCeChanged = new() { AutoSize = true };
        // Top of the template list inside pnlCe, below the hint label.
        private int             clbTop       = 40;

        private void ClbCe_ItemCheck( object? a, ItemCheckEventArgs b )
        {
            // ItemCheck is raised before the item's check state changes, so saving is queued with
            // BeginInvoke to run once CheckedItems reflects the new state.
            BeginInvoke( new Action( SaveCertExpiryTemplates ) );
        }

        private void SaveCertExpiryTemplates()
        {
            AuditService.SetAppKv( "CertExpiryTemplates", string.Join( ";",
                clbCe.CheckedItems.Cast<string>()
                    .Select( s =>
                    {
                        // Strips the display-only unpublished marker so the stored name matches
                        // the name looked up when the list is rebuilt.
                        int idx = s.IndexOf( "   [unpublished]", StringComparison.Ordinal );
                        return ( idx >= 0 ? s.Substring( 0, idx ) : s ).Trim();
                    } )
                    .Where( s => !string.IsNullOrEmpty( s ) ) ) );
        }

        private void OnScCertExpiryVisibleChanged( object? a, EventArgs b )
        {
            if ( !scCertExpiry.Visible ) return;

            // Templates sharing a display name, ignoring case, become one entry, which counts as
            // published if any of them has a PublishedOn value.
            var templates = _allTemplates
                .Where( t => !string.IsNullOrEmpty( t.DisplayName ) )
                .GroupBy( t => t.DisplayName, StringComparer.OrdinalIgnoreCase )
                .Select( g => new { Name = g.Key, Published = g.Any( t => !string.IsNullOrEmpty( t.PublishedOn ) ) } )
                .OrderBy( t => t.Name )
                .ToList();

            // Saved names are trimmed, blanks are dropped and matching ignores case, so "A; a;"
            // yields one entry.
            var saved = AuditService.GetAppKv( "CertExpiryTemplates", "" )
                .Split( ';' ).Select(x => x.Trim()).Where(x => x.Length > 0)
                .ToHashSet( StringComparer.OrdinalIgnoreCase );

            clbCe.Items.Clear();
            foreach ( var t in templates )
            {
                string label = t.Published ? t.Name : t.Name + "   [unpublished]";
                clbCe.Items.Add( label, saved.Contains( t.Name ) );
            }
            // The hint text is changed only when no templates were found.
            if ( templates.Count == 0 )
                lblCeHint.Text = "No certificate templates found. Run an assessment or load the Templates tab first.";
        }

        private void ApplyCertExpiryPanelLayout()
        {
            var clientW = pnlCe.ClientSize.Width;
            var clientH = pnlCe.ClientSize.Height;
            if ( clientW <= 0 || clientH <= 0 ) return;

            // Leave room for the changed-on-next-run hint at the bottom.
            int footerH = 35 + lblCeChanged.Height;
            // 14 px of breathing room between clbCe's lower-right corner and
            // the top of the hint row, so the borders don't touch.
            int clbBufferH = 14;
            // Example: a 500-high client with a 15-high hint gives footer 50, a list height of
            // 500-50-14-40 = 396 (never below 160) and the hint at y 450; the width is the client
            // width less 28, at least 380.
            int clbH = clientH - footerH - clbBufferH;
            int clbW = Math.Max( 380, clientW - 28 );
            int clbClampedH = Math.Max( 160, clbH - clbTop );

            clbCe.Size = new Size( clbW, clbClampedH );

            int clbFooterTop = clientH - footerH;
            lblCeChanged.Location = new Point( 14, clbFooterTop );
        }

        private void OnPnlCeSizeChanged( object? sender, EventArgs e ) => ApplyCertExpiryPanelLayout();
        private void OnFormMainSizeChangedForCeLayout( object? sender, EventArgs e ) => ApplyCertExpiryPanelLayout();
    }
