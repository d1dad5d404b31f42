using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Lordalin.Helpers;

/// <summary>
/// Lightweight EN/FR UI localization without resx. English text is the
/// key; the French dictionary lives in code. The active language is chosen
/// via Lang.Set.
///
/// Usage:
///   Lang.T("Refresh")                 -> string for control.Text / caption
///   lbl.Text = Lang.T("Hello {0}", x) -> parameterised
///   Lang.ApplyTo(this)                -> translates control texts,
///                                        DataGridView column headers and
///                                        ListView column headers in place.
///
/// English is the default and is returned unchanged, so translated screens stay
/// correct even if Set() never runs.
/// </summary>
public static partial class Lang {
    private static string _lang = "en";

    // Per-control snapshot of the ORIGINAL English text, keyed weakly so we
    // never leak controls (forms close and are GC'd). ApplyTo always reads the
    // English snapshot and re-translates, so toggling language at runtime never
    // double-translates a string already swapped to French.
    private static readonly ConditionalWeakTable<Control, StrongBox<string>> _ctrlText = new();
    private static readonly ConditionalWeakTable<DataGridViewColumn, StrongBox<string>> _dgvCol = new();
    private static readonly ConditionalWeakTable<ColumnHeader, StrongBox<string>> _lvCol = new();

    // French dictionary: English key -> French text.
    private static readonly Dictionary<string, string> _fr = new();

    /// <summary>Sets the active UI language. Accepts "fr"; anything else = English.</summary>
    public static void Set(string? lang) {
        // Null, "en" and any unknown code all select English; "FR" selects French because the
        // comparison ignores case.
        _lang = string.Equals(lang, "fr", StringComparison.OrdinalIgnoreCase) ? "fr" : "en";
    }

    /// <summary>True when the French dictionary is the active language.</summary>
    public static bool IsFrench => _lang == "fr";

    /// <summary>The active language code ("en" or "fr") — e.g. for locale-aware word order.</summary>
    public static string Current => _lang;

    /// <summary>Returns the localized string for an English key. Identity in English.</summary>
    public static string T(string english) {
        // A null key returns "" rather than null, even in English. Keys are matched exactly, case
        // included, and a missing key falls back to the English.
        if (_lang != "fr" || string.IsNullOrEmpty(english)) return english ?? "";
        return _fr.TryGetValue(english, out var fr) ? fr : english;
    }

    /// <summary>Localized + string-format version of T (params args).</summary>
    public static string T(string english, params object[] args) {
        var text = T(english);
        // With no arguments the text is returned unformatted, so literal braces in the string do
        // not throw.
        if (args.Length == 0) return text;
        var boxed = new object[args.Length];
        // Null arguments are replaced by "" before formatting.
        for (int i = 0; i < args.Length; i++) boxed[i] = args[i] ?? "";
        // Use String.Format (not interpolation) so "{" / "}" placeholders align
        // with the translated string rather than the original argument list.
        return string.Format(text, boxed);
    }

    /// <summary>
    /// Translates a control tree (recursively via the Controls collection) in
    /// place: control texts, DataGridView column headers and ListView column
    /// headers. TextBoxes, RichTextBoxes, NumericUpDowns, DateTimePickers,
    /// MaskedTextBoxes, DropDownList ComboBoxes and DataGridView cell values are
    /// NOT touched (user/input controls and formatted cell content must stay stable).
    /// Safe to call repeatedly: originals are snapshotted in a
    /// ConditionalWeakTable so translation is never applied twice.
    /// </summary>
    public static void ApplyTo(Control root) {
        // Parent before children, depth first; the tree is only walked, not changed, during the
        // loop.
        TranslateControl(root);
        foreach (Control child in root.Controls) ApplyTo(child);
    }

    private static void TranslateControl(Control c) {
        // Input-style controls whose Text/content the user (or code) treats as
        // user data — never localize these.
        if (c is TextBox or RichTextBox or NumericUpDown or DateTimePicker or MaskedTextBox) return;
        // DropDownList ComboBox: its Text reflects the selected item, so leave it
        // alone. Checked before the "nav:" branch so a Tag never overrides this.
        if (c is ComboBox cbEarly && cbEarly.DropDownStyle == ComboBoxStyle.DropDownList) return;

        // Sidebar navigation: Tag carries "nav:icon|Title", Text keeps the icon
        // prefix and only the title is translated. Handled BEFORE the snapshot
        // cache so it always re-translates from the untouched Tag.
        if (c.Tag is string tag && tag.StartsWith("nav:", StringComparison.Ordinal)) {
            // Searching from index 4 skips the "nav:" prefix. bar > 4 requires a non-empty icon
            // part: "nav:#|Home" gives bar 5, Text "#" + T("Home"). Tags with no bar or an empty
            // icon fall through to the normal snapshot path.
            int bar = tag.IndexOf('|', 4);
            if (bar > 4) {
                // Text is rebuilt from the Tag on every call and never snapshotted, so it cannot
                // compound with earlier translations.
                c.Text = tag.Substring(4, bar - 4) + T(tag.Substring(bar + 1));
                return;
            }
        }

        // The snapshot is taken only once, on first sight, so later calls translate from the
        // English even when Text already holds French; runtime Text changes made after that are
        // overwritten by the stored original.
        if (!_ctrlText.TryGetValue(c, out var box) && !string.IsNullOrEmpty(c.Text)) {
            box = new StrongBox<string>(c.Text);
            _ctrlText.Add(c, box);
        }
        // box stays null when the control had empty Text on first visit and was never snapshotted,
        // so Text is left alone; a later non-empty Text is snapshotted on the next call, as if it
        // were English.
        if (box != null) c.Text = T(box.Value);

        // Localize WinForms DataGridView column headers, but leave cell contents
        // (formatted/boxed runtime data such as IP addresses, MACs) untouched.
        if (c is DataGridView dgv) {
            foreach (DataGridViewColumn col in dgv.Columns) {
                // Columns are snapshotted the same way as controls, so header changes after the
                // first call are replaced by the original.
                if (!_dgvCol.TryGetValue(col, out var hb)) {
                    hb = new StrongBox<string>(col.HeaderText);
                    _dgvCol.Add(col, hb);
                }
                col.HeaderText = T(hb.Value);
            }
        }

        // Localize ListView column headers.
        if (c is ListView lv) {
            foreach (ColumnHeader h in lv.Columns) {
                if (!_lvCol.TryGetValue(h, out var hb)) {
                    hb = new StrongBox<string>(h.Text);
                    _lvCol.Add(h, hb);
                }
                h.Text = T(hb.Value);
            }
        }
    }
}
