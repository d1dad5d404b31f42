/*
 * Manages the foreign forests registered for cross-forest scanning, stored through AppSettings.
 * The list view is rebuilt from AppSettings after each save or removal, and each item carries its
 * entry in Tag. Selecting an item copies its DNS name, user and password into the entry fields,
 * which the test, save and remove handlers read. Testing probes the forest through LdapService
 * with the typed values, saving stores them and clears the fields, and removal asks for
 * confirmation before deleting by forest root DNS.
 */
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin;

public partial class MainForm :Form
        {
        // Foreign-forest list and its entry fields (settings page).
        private ListView lvForeignForests = new() { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        private TextBox  txtFfDns  = new();
        private TextBox  txtFfUser = new();
        private TextBox  txtFfPwd  = new() { UseSystemPasswordChar = true };
        private Label    lblFfStatus = new() { AutoSize = true };

        private void RefreshForeignForestList()
        {
            // BeginUpdate holds off repainting until all rows have been added.
            lvForeignForests.BeginUpdate();
            lvForeignForests.Items.Clear();
            foreach ( var ff in AppSettings.LoadForeignForests() )
            {
                // An empty user name means no explicit credentials, which the list shows as
                // trust-based default authentication.
                string auth = string.IsNullOrEmpty( ff.Username ) ? "Trust (default)" : "Explicit";
                var item = new ListViewItem( ff.ForestRootDns );
                item.SubItems.Add( string.IsNullOrEmpty( ff.Username ) ? "(default)" : ff.Username );
                item.SubItems.Add( auth );
                item.SubItems.Add( ff.AddedUtc );
                // The entry is kept on the item so that selection and removal work from the stored
                // values rather than the displayed text.
                item.Tag = ff;
                lvForeignForests.Items.Add( item );
            }
            lvForeignForests.EndUpdate();
        }

        private void LvForeignForests_SelectedIndexChanged( object? a, EventArgs b )
        {
            // Clearing the selection leaves the entry fields as they were.
            if ( lvForeignForests.SelectedItems.Count == 0 ) return;
            if ( lvForeignForests.SelectedItems [ 0 ].Tag is AppSettings.ForeignForestEntry ff )
            {
                txtFfDns.Text  = ff.ForestRootDns;
                txtFfUser.Text = ff.Username;
                txtFfPwd.Text  = ff.Password;
            }
        }

        private void BtnFfTest_Click( object? a, EventArgs b )
        {
            // The DNS name and user are trimmed; the password is taken exactly as typed.
            string dns  = txtFfDns.Text.Trim();
            string user = txtFfUser.Text.Trim();
            string pwd  = txtFfPwd.Text;
            if ( string.IsNullOrWhiteSpace( dns ) )
            {
                lblFfStatus.ForeColor = Color.FromArgb( 160, 40, 30 );
                lblFfStatus.Text      = "Enter a forest root DNS first.";
                return;
            }

            lblFfStatus.ForeColor = Color.FromArgb( 80, 100, 130 );
            lblFfStatus.Text      = "Probing " + dns + "…";
            // Lets the status label repaint before the probe, which runs on the UI thread and
            // holds it until the probe returns.
            Application.DoEvents();

            // An empty user name is passed as null, the same trust-default case as in the list.
            var (ok, message) = LdapService.TestForeignForestConnection( dns, string.IsNullOrEmpty( user ) ? null : user, pwd );
            lblFfStatus.ForeColor = ok ? Color.FromArgb( 30, 110, 50 ) : Color.FromArgb( 160, 40, 30 );
            lblFfStatus.Text      = ( ok ? "✔  " : "✗  " ) + message;
        }

        private void BtnFfSave_Click( object? a, EventArgs b )
        {
            string dns  = txtFfDns.Text.Trim();
            string user = txtFfUser.Text.Trim();
            string pwd  = txtFfPwd.Text;
            if ( string.IsNullOrWhiteSpace( dns ) )
            {
                lblFfStatus.ForeColor = Color.FromArgb( 160, 40, 30 );
                lblFfStatus.Text      = "Forest root DNS is required.";
                return;
            }

            try
            {
                AppSettings.SaveForeignForest( dns, user, pwd );
                // The audit entry records the auth mode and user name, not the password.
                AuditService.Log( "AddForeignForest", dns,
                    string.IsNullOrEmpty( user ) ? "Auth=trust" : "Auth=explicit; User=" + user, true );
                lblFfStatus.ForeColor = Color.FromArgb( 30, 110, 50 );
                lblFfStatus.Text      = "✔  Saved " + dns + ".";
                // The fields are cleared only after a successful save, so a failed save keeps the
                // operator's input.
                txtFfDns.Text  = "";
                txtFfUser.Text = "";
                txtFfPwd.Text  = "";
                RefreshForeignForestList();
            }
            catch ( Exception ex )
            {
                lblFfStatus.ForeColor = Color.FromArgb( 160, 40, 30 );
                lblFfStatus.Text      = "✗  Save failed: " + ex.Message;
            }
        }

        private void BtnFfRemove_Click( object? a, EventArgs b )
        {
            if ( lvForeignForests.SelectedItems.Count == 0 )
            {
                lblFfStatus.ForeColor = Color.FromArgb( 160, 40, 30 );
                lblFfStatus.Text      = "Select a forest in the list above first.";
                return;
            }
            // A selected item with no entry in its Tag ends the handler without a message.
            if ( lvForeignForests.SelectedItems [ 0 ].Tag is not AppSettings.ForeignForestEntry ff ) return;

            if ( MessageBox.Show( this,
                    "Remove foreign forest registration for '" + ff.ForestRootDns + "'?\n\nThis stops cross-forest scanning of this forest. Existing findings already in the assessment history are kept.",
                    "Remove Foreign Forest",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning ) != DialogResult.Yes ) return;

            // Removal goes by forest root DNS; the entry fields are then cleared, whatever they
            // held.
            AppSettings.DeleteForeignForest( ff.ForestRootDns );
            AuditService.Log( "RemoveForeignForest", ff.ForestRootDns, "Removed by operator", true );
            lblFfStatus.ForeColor = Color.FromArgb( 80, 100, 130 );
            lblFfStatus.Text      = "Removed " + ff.ForestRootDns + ".";
            txtFfDns.Text  = "";
            txtFfUser.Text = "";
            txtFfPwd.Text  = "";
            RefreshForeignForestList();
        }
    }
