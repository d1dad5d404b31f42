/*
 * Maintains the approved reference domains of the settings page, stored under
 * ApprovedReferenceDomains as a semicolon-separated list. Showing the section fills the checked
 * list with the domains of a fixed set of reference sites, plus any approved domain not among
 * them. Each check change, and each added domain, writes the checked domains back with
 * microsoft.com always included. ExtractDomain reduces URLs to bare hosts for comparison, and the
 * layout method keeps the list above a row holding the text box and Add button on each resize.
 */
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm :Form
    {
        // Approved-reference-domain list of the settings page.
        private Panel          scReferences = new();
        private Panel          pnlRef       = new();
        private CheckedListBox clbRef       = new() { CheckOnClick = true };
        private TextBox        txtRefDomain = new();
        private Button         btnRefAdd    = new() { Text = "Add" };
        // Top of the domain list inside pnlRef, below its hint text.
        private int            clbRefTop    = 40;

        /// <summary>
        /// Host of a URL without a leading "www.", lower-cased: "https://www.cisa.gov/x" gives
        /// "cisa.gov". Text that is not an absolute URL gives "".
        /// </summary>
        private static string ExtractDomain( string url )
        {
            if ( !Uri.TryCreate( url, UriKind.Absolute, out var uri ) || string.IsNullOrEmpty( uri.Host ) ) return "";
            string host = uri.Host.ToLowerInvariant();
            return host.StartsWith( "www.", StringComparison.Ordinal ) ? host.Substring( 4 ) : host;
        }

        /// <summary>microsoft.com itself or any of its subdomains.</summary>
        private static bool IsMicrosoftDomain( string domain ) =>
            domain.Equals( "microsoft.com", StringComparison.OrdinalIgnoreCase )
            || domain.EndsWith( ".microsoft.com", StringComparison.OrdinalIgnoreCase );

        private void LoadRefList()
        {
            // Each URL is reduced to its host, then deduplicated ignoring case and sorted, so the
            // list holds bare domains such as "github.com".
            var known = new[]
                {
                    "https://learn.microsoft.com",
                    "https://techcommunity.microsoft.com",
                    "https://msrc.microsoft.com",
                    "https://security.microsoft.com",
                    "https://specterops.io",
                    "https://posts.specterops.io",
                    "https://csrc.nist.gov",
                    "https://nvlpubs.nist.gov",
                    "https://nvd.nist.gov",
                    "https://www.nsa.gov",
                    "https://www.rfc-editor.org",
                    "https://attack.mitre.org",
                    "https://github.com",
                    "https://www.cisa.gov",
                    "https://www.sans.org",
                    "https://www.enisa.europa.eu",
                    "https://gdpr-info.eu",
                    "https://www.etsi.org",
                    "https://www.iso.org",
                    "https://lordalin.ca"
                }
                .Select( u => ExtractDomain( u ) )
                .Where( d => !string.IsNullOrEmpty( d ) )
                .Distinct( StringComparer.OrdinalIgnoreCase )
                .OrderBy( d => d )
                .ToList();

            // A missing key yields "microsoft.com"; names are trimmed and blanks dropped.
            var approved = new HashSet<string>(
                AuditService.GetAppKv( "ApprovedReferenceDomains", "microsoft.com" )
                    .Split( ';' ).Select(x => x.Trim()).Where(x => x.Length > 0),
                StringComparer.OrdinalIgnoreCase );

            clbRef.Items.Clear();
            foreach ( var domain in known )
            {
                // && binds tighter than ||, so an item is checked when it is approved, or when
                // nothing is approved and it is a microsoft.com domain. With the default set
                // {"microsoft.com"}, "learn.microsoft.com" stays unchecked, because the set is not
                // empty and holds only that exact name.
                bool isChecked = approved.Contains( domain ) || approved.Count == 0 && IsMicrosoftDomain( domain );
                clbRef.Items.Add( domain, isChecked );
            }
            // Approved domains outside the fixed set, such as the default "microsoft.com" itself,
            // are appended already checked, in the set's enumeration order.
            foreach ( var domain in approved )
            {
                if ( !known.Contains( domain, StringComparer.OrdinalIgnoreCase ) )
                    clbRef.Items.Add( domain, true );
            }
        }

        private void SaveRefList()
        {
            var approved = clbRef.CheckedItems.Cast<object>()
                .Select( o => o?.ToString() ?? "" )
                .Where( d => !string.IsNullOrEmpty( d ) )
                .ToList();
            // microsoft.com is kept in every saved list and placed first when missing: checking
            // only "github.com" saves "microsoft.com;github.com".
            if ( !approved.Contains( "microsoft.com", StringComparer.OrdinalIgnoreCase ) )
                approved.Insert( 0, "microsoft.com" );

            AuditService.SetAppKv( "ApprovedReferenceDomains", string.Join( ";", approved ) );
            // The key-value write above has already happened, so a failed settings save is only
            // logged.
            try
            {
                _settings.Save();
            }
            catch ( Exception ex )
            {
                AppLogger.Error( "_settings.Save failed after ApprovedReferenceDomains update: " + ex.Message, null );
            }
        }

        private void ClbRef_ItemCheck( object? a, ItemCheckEventArgs b )
        {
            // As with the certificate list, the check state changes after this event, so saving
            // waits until CheckedItems is updated.
            BeginInvoke( new Action( SaveRefList ) );
        }

        private void BtnRefAdd_Click( object? a, EventArgs b )
        {
            string domain = txtRefDomain.Text.Trim().ToLowerInvariant();
            if ( string.IsNullOrEmpty( domain ) ) return;

            bool found = false;
            // An existing entry, matched ignoring case, is checked instead of being added a second
            // time.
            for ( int i = 0; i < clbRef.Items.Count; i++ )
            {
                if ( clbRef.Items [ i ]?.ToString()?.Equals( domain, StringComparison.OrdinalIgnoreCase ) ?? false )
                {
                    clbRef.SetItemChecked( i, true );
                    found = true;
                    break;
                }
            }
            if ( !found )
                clbRef.Items.Add( domain, true );
            txtRefDomain.Clear();
            // Saves directly so that a newly added item, which is added already checked, is
            // stored.
            SaveRefList();
        }

        private void OnScReferencesVisibleChanged( object? a, EventArgs b )
        {
            if ( scReferences.Visible ) LoadRefList();
        }

        private void ApplyRefPanelLayout()
        {
            var clientW = pnlRef.ClientSize.Width;
            var clientH = pnlRef.ClientSize.Height;
            if ( clientW <= 0 || clientH <= 0 ) return;

            int footerH = 35 + txtRefDomain.Height;
            int clbBufferH = 14;                       // breathing room between clb bottom and textbox row
            // Example: a 400-high client with a 23-high text box gives footer 58, a list height of
            // 400-58-14-40 = 288 (never below 140) and the text box at y 342; the width is the
            // client width less 40, at least 380.
            int clbH = clientH - footerH - clbBufferH;
            int clbW = Math.Max( 380, clientW - 40 );
            int clbClampedH = Math.Max( 140, clbH - clbRefTop );

            clbRef.Location = new Point( 20, clbRefTop );
            clbRef.Size = new Size( clbW, clbClampedH );

            int txtFooterTop = clientH - 35 - txtRefDomain.Height;
            txtRefDomain.Location = new Point( 20, txtFooterTop );
            // The button sits 10 pixels right of the text box and 2 pixels higher.
            btnRefAdd.Location = new Point( txtRefDomain.Right + 10, txtFooterTop - 2 );
        }

        private void OnPnlRefSizeChanged( object? sender, EventArgs e ) => ApplyRefPanelLayout();
        private void OnFormMainSizeChangedForRefLayout( object? sender, EventArgs e ) => ApplyRefPanelLayout();
    }
