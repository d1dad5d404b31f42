/*
 * Copies one captured text value to the clipboard through the main form, reaching it via the owner
 * chain rowMenu.overview.outer.fin.ffp.
 */
using Lordalin.Helpers;
using Lordalin.Services;
using System;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace Lordalin
{
    public partial class MainForm
    {
        private sealed class CopyValueScope
        {
            public string text;
            public RefLinksScope owner;

            public CopyValueScope() { }
            internal void OnCopyClick(System.Object sender, System.EventArgs e)
            {
                // Any failure, including a null link in the owner chain, is swallowed, so a failed
                // copy leaves the UI unchanged.
                try { owner.rowMenu.overview.outer.fin.ffp.TryCopyToClipboard(text, false); } catch { }
            }
        }
    }
}
