/*
 * Gives MainForm short static names for text and subject-building helpers. Each forwarder passes
 * its arguments unchanged to DisplayHelpers, UiHelpers or LordalinSubjectParser and returns that
 * call's result, so any change in behaviour belongs in those helpers.
 */
using System.Windows.Forms;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        // ── Text utilities (delegate to LordalinSubjectParser + DisplayHelpers + UiHelpers) ──
        static string    ShortenCaDisplay(string v)                                                            => Helpers.DisplayHelpers.ShortenCaDisplay(v);
        static string    ReplaceIgnoreCase(string v, string s, string r)                                       => Helpers.UiHelpers.ReplaceIgnoreCase(v, s, r);
        static string    BuildSubjectFromSettings(Models.UserSettings s, string cn,
                             string ou2, string ou3, string ou4, string ou5)                               => LordalinSubjectParser.BuildFromSettings(s, cn, ou2, ou3, ou4, ou5);
        static string    ApplyOptional(string subj, string field, string value, char sep)                  => LordalinSubjectParser.ApplyOptional(subj, field, value, sep);
    }
}
