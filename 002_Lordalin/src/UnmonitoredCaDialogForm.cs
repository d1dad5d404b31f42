/*
 * Builds a modal dialog that lists auto-discovered CA servers, each with a checkbox, a line naming
 * the service that detected it and a role drop-down. The constructor lays controls out top to
 * bottom, placing each block below the previous control's Bottom so the form height follows the
 * text and row count. The "Add Selected" click handler copies every checked row's name and chosen
 * role into SelectedServers for the caller to read after the dialog closes with OK. "Skip" closes
 * with Cancel and adds nothing to the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lordalin.Helpers;

namespace Lordalin
{
    // Prompts the user to confirm adding CA servers auto-discovered from
    // CEWS/CEPS/NDES configuration to the monitored server list.
    internal sealed class UnmonitoredCaDialogForm : Form
    {
        /// <summary>
        /// One entry per row. The second element receives the detection-source text, not a role;
        /// the click handler discards it and reads the role from the combo instead.
        /// </summary>
        private readonly List<(string Fqdn, string Role, ComboBox Combo, CheckBox Check)> _rows = new();
        /// <summary>
        /// Filled only when "Add Selected" is clicked. It is cleared first on each click, so it
        /// never holds duplicates from earlier clicks.
        /// </summary>
        public List<(string Fqdn, string Role)> SelectedServers { get; } = new();

        public UnmonitoredCaDialogForm(List<(string Fqdn, string Role, string DetectedBy)> servers)
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition   = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Text = "Lordalin";
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.FromArgb(240, 244, 252);

            // Orange accent bar
            var accent = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(540, 4),
                BackColor = Color.FromArgb(200, 140, 0)
            };

            // Header
            var hdr = new Label
            {
                Text     = servers.Count == 1 ? "Unmonitored CA Server Detected" : "Unmonitored CA Servers Detected",
                Location = new Point(18, 14),
                Size     = new Size(504, 24),
                Font     = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(140, 90, 0)
            };

            string infoText = servers.Count == 1
                ? "A CA server referenced by a monitored satellite service (CEWS / CEPS / NDES) is not in\nyour server list. Add it to include it in future assessments."
                : "The following CA servers are referenced by monitored satellite services (CEWS / CEPS / NDES)\nbut are not in your server list. Add them to include them in future assessments.";

            var infoFont = new Font("Segoe UI", 9f);
            // Measures the wrapped height at the label's 504px width so a message with line breaks
            // is not clipped. The label gets 4px of padding, and the list starts below it.
            var infoSize = TextRenderer.MeasureText(infoText, infoFont, new Size(504, int.MaxValue), TextFormatFlags.WordBreak);
            var info = new Label
            {
                Text     = infoText,
                Location = new Point(18, 44),
                Size     = new Size(504, infoSize.Height + 4),
                Font     = infoFont,
                ForeColor = Color.FromArgb(60, 60, 80)
            };

            // Server list — one row per server
            var listY = info.Bottom + 12;
            // Each row takes 74px, plus 8px of padding, capped at 230px. For example, 2 servers
            // give 156px, 3 give exactly 230px, and 4 would need 304px, so they are held to 230px
            // and AutoScroll scrolls the rest.
            var listH = Math.Min(servers.Count * 74 + 8, 230);

            var listPanel = new Panel
            {
                Location    = new Point(18, listY),
                Size        = new Size(504, listH),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor   = Color.White,
                AutoScroll  = true
            };

            // These are the fixed choices for every row's drop-down.
            var roles = new[] { "Issuing CA", "Root CA", "Policy CA", "Enterprise Root CA", "CAWE", "OCSP", "CDP", "CEWS", "CEPS", "NDES", "MGMT", "DB", "HV" };
            int rowY  = 6;

            // With an empty list no rows are built, the panel is 8px high, and "Add Selected"
            // yields an empty SelectedServers.
            foreach (var (fqdn, role, detectedBy) in servers)
            {
                // Rows start checked, so pressing Enter adds every server.
                var chk = new CheckBox
                {
                    Text      = fqdn,
                    Location  = new Point(8, rowY),
                    AutoSize  = true,
                    Checked   = true,
                    Font      = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(25, 60, 120)
                };

                var byLabel = new Label
                {
                    Text      = $"Detected via: {detectedBy}",
                    Location  = new Point(30, rowY + 22),
                    AutoSize  = true,
                    Font      = new Font("Segoe UI", 8f, FontStyle.Italic),
                    ForeColor = Color.FromArgb(120, 120, 140)
                };

                var roleLbl = new Label
                {
                    Text      = "Role:",
                    Location  = new Point(30, rowY + 44),
                    AutoSize  = true,
                    Font      = new Font("Segoe UI", 8.5f),
                    ForeColor = Color.FromArgb(60, 60, 80)
                };

                var combo = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Location      = new Point(68, rowY + 42),
                    Width         = 130,
                    Font          = new Font("Segoe UI", 8.5f)
                };
                combo.Items.AddRange(roles);
                // A detected role not in the list falls back to "Issuing CA", so the DropDownList
                // always has a selection.
                combo.SelectedItem = roles.Contains(role) ? role : "Issuing CA";

                listPanel.Controls.AddRange(new Control[] { chk, byLabel, roleLbl, combo });
                _rows.Add((fqdn, detectedBy, combo, chk));
                // This step must match the 74px per row used when sizing the panel.
                rowY += 74;
            }

            // Buttons
            var btnY = listPanel.Bottom + 14;

            var btnAdd = new Button
            {
                Text      = "Add Selected",
                Location  = new Point(290, btnY),
                Size      = new Size(112, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(44, 100, 170),
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 9f),
                DialogResult = DialogResult.OK
            };
            btnAdd.FlatAppearance.BorderSize = 0;
            // Runs before the dialog returns OK. It collects only checked rows.
            btnAdd.Click += (_, _) =>
            {
                SelectedServers.Clear();
                foreach (var (fqdn, _, combo, chk) in _rows)
                    if (chk.Checked)
                        SelectedServers.Add((fqdn, combo.SelectedItem?.ToString() ?? "CA"));
            };

            var btnSkip = new Button
            {
                Text      = "Skip",
                Location  = new Point(410, btnY),
                Size      = new Size(112, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(150, 155, 170),
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 9f),
                DialogResult = DialogResult.Cancel
            };
            btnSkip.FlatAppearance.BorderSize = 0;

            // The height is the buttons' top plus their 28px height and a 14px bottom margin.
            ClientSize = new Size(540, btnY + 28 + 14);
            // Enter triggers "Add Selected" and Esc triggers "Skip".
            AcceptButton = btnAdd;
            CancelButton = btnSkip;
            Controls.AddRange(new Control[] { accent, hdr, info, listPanel, btnAdd, btnSkip });
            // This is called last, once every control is in the form's collection.
            Lang.ApplyTo(this);
        }
    }
}
