/*
 * Keeps two registries for MainForm: controls whose text is translated, recorded as (control,
 * property, key) with the control's current text as the key, and fields highlighted by validation.
 * MarkError and MarkWarn colour a field and record it once, ResetValidation restores every
 * recorded field and empties the list, and LogValidationErrors rebuilds the settings error panel
 * with one label per message. The panel methods do nothing until a settings page has assigned
 * _lstSettingsErrors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Lordalin.Helpers;

namespace Lordalin
{
    // Generic control-language wiring helpers and settings-errors panel.
    public partial class MainForm : Form
    {
        // (control, property, language key) of every control whose text is translated.
        private readonly List<(Control Control, string Property, string Key)> _controlLangKeys = new();
        // Fields marked by MarkError/MarkWarn, restored by ResetValidation.
        private readonly List<Control> _errorFields = new();
        // The settings page's error list; null until a page creates it.
        private FlowLayoutPanel? _lstSettingsErrors;

        #region Language Wiring

        /// <summary>
        /// The key is whatever Text holds when the control is registered. Null controls and blank
        /// text are skipped, and registering the same control twice adds two entries.
        /// </summary>
        private void AddGroupLang(GroupBox? gb)
        {
            if (gb != null && !string.IsNullOrWhiteSpace(gb.Text))
                _controlLangKeys.Add((gb, "Text", gb.Text));
        }

        private void AddLabelLang(Label? lbl)
        {
            if (lbl != null && !string.IsNullOrWhiteSpace(lbl.Text))
                _controlLangKeys.Add((lbl, "Text", lbl.Text));
        }

        private void AddLinkLabelLang(LinkLabel? lbl)
        {
            if (lbl != null && !string.IsNullOrWhiteSpace(lbl.Text))
                _controlLangKeys.Add((lbl, "Text", lbl.Text));
        }

        private void AddCheckBoxLang(CheckBox? chk)
        {
            if (chk != null && !string.IsNullOrWhiteSpace(chk.Text))
                _controlLangKeys.Add((chk, "Text", chk.Text));
        }

        private void AddRadioLang(RadioButton? rb)
        {
            if (rb != null && !string.IsNullOrWhiteSpace(rb.Text))
                _controlLangKeys.Add((rb, "Text", rb.Text));
        }

        private void AddButtonLang(Button? btn)
        {
            if (btn != null && !string.IsNullOrWhiteSpace(btn.Text))
                _controlLangKeys.Add((btn, "Text", btn.Text));
        }

        #endregion

        #region Settings Errors Panel

        /// <summary>
        /// LightCoral gives a pale red background; any other colour, such as MarkWarn's
        /// LightGoldenrodYellow, gives a pale yellow one.
        /// </summary>
        static System.Drawing.Color HlBg(Color c) => c == Color.LightCoral
            ? Color.FromArgb(255, 243, 243) : Color.FromArgb(255, 253, 240);

        void MarkError(Control field)
        {
            field.BackColor = HlBg(Color.LightCoral);
            field.ForeColor = Color.DarkRed;
            // The Contains check keeps each field listed once, even when it is marked repeatedly
            // or switched between error and warning.
            if (!_errorFields.Contains(field)) _errorFields.Add(field);
        }

        void MarkWarn(Control field)
        {
            field.BackColor = HlBg(Color.LightGoldenrodYellow);
            field.ForeColor = Color.FromArgb(140, 80, 0);
            if (!_errorFields.Contains(field)) _errorFields.Add(field);
        }

        void ResetValidation()
        {
            foreach (var c in _errorFields)
            {
                // Fields return to SystemColors.Window and WindowText, not to whatever colours
                // they had before being marked.
                c.BackColor = SystemColors.Window;
                c.ForeColor = SystemColors.WindowText;
            }
            _errorFields.Clear();
        }

        void LogValidationErrors(IEnumerable<string> errors)
        {
            if (_lstSettingsErrors == null) return;
            _lstSettingsErrors.SuspendLayout();
            _lstSettingsErrors.Controls.Clear();
            bool any = false;
            foreach (var e in errors)
            {
                // A message counts as a warning when it starts with the translated "Warning:"
                // prefix, compared case-insensitively. Warnings get amber text and a wider left
                // padding.
                bool isWarn = e.StartsWith(Lang.T("Warning:"), StringComparison.OrdinalIgnoreCase);
                var lbl = new Label
                {
                    Text      = e,
                    AutoSize  = false,
                    Width     = _lstSettingsErrors.ClientSize.Width - (_lstSettingsErrors.ClientSize.Width >= 0 ? 24 : 8),
                    ForeColor = isWarn ? Color.FromArgb(140, 80, 0) : Color.DarkRed,
                    Font      = new Font("Segoe UI", 8.75f),
                    Margin    = new Padding(0),
                    Padding   = isWarn ? new Padding(10, 3, 6, 3) : new Padding(2, 1, 4, 1)
                };
                // Fixes the label's minimum height at its current height; AutoSize is off, so the
                // height does not adjust to the text.
                lbl.MinimumSize = new Size(0, lbl.Height);
                _lstSettingsErrors.Controls.Add(lbl);
                any = true;
            }
            _lstSettingsErrors.ResumeLayout();
            // An empty error sequence leaves the panel cleared and hidden.
            _lstSettingsErrors.Visible = any;
        }

        void ClearLog()
        {
            if (_lstSettingsErrors == null) return;
            _lstSettingsErrors.Controls.Clear();
            _lstSettingsErrors.Visible = false;
        }

        #endregion
    }
}
