/*
 * Shows certificate details for GPO settings and rebuilds the filtered Settings list.
 * CertDetailPane groups the pane's controls; the first ShowCertDetailPanel call creates them
 * around the pnlCertDetail panel from BuildGpoTab, and later calls reuse them. RebuildGpoList
 * filters allCurrentSettings by the scope and category boxes and flags each row as new or changed
 * against the previous run's values for currentGpoName. It then colours rows by kind: errors,
 * certificates (red when expired), conflict and not-required keys, and finally the new or changed
 * tint.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The GPO settings tab's certificate pane: the panel, its title and its field list.
        /// </summary>
        private sealed partial class CertDetailPane
        {
            /// <summary>
            /// All three are set together by the initializer in ShowCertDetailPanel, which is why
            /// they can start as null!.
            /// </summary>
            public Panel pnlCertDetail = null!;
            public Label lblCertDetailTitle = null!;
            public ListView lstCertFields = null!;
        }

        /// <summary>
        /// Null until the first certificate is shown; once set, it stops the pane's child controls
        /// from being built and added a second time.
        /// </summary>
        private CertDetailPane? _gpoCertPane;

        /// <summary>
        /// Decodes a DER (or PEM/PKCS#7-wrapped) certificate blob; null when it is not one.
        /// </summary>
        private static System.Security.Cryptography.X509Certificates.X509Certificate2? TryParseBinaryCertificate(byte[]? der)
        {
            // Null or empty input returns null without parsing; a CryptographicException from the
            // constructor also gives null, while other exceptions propagate.
            if (der == null || der.Length == 0) return null;
            try { return new System.Security.Cryptography.X509Certificates.X509Certificate2(der); }
            catch (System.Security.Cryptography.CryptographicException) { return null; }
        }

        /// <summary>
        /// Shows the selected certificate or CRL setting in the pane on the right of the settings
        /// list. The pane's title, field list, copy menu and close button are made on first use.
        /// </summary>
        private void ShowCertDetailPanel(GpoService.GpoPkiSetting setting)
        {
            if (_gpoCertPane == null)
            {
                var title = new Label
                {
                    Dock = DockStyle.Top, Height = 24, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(30, 60, 130), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true
                };
                var list = new ListView
                {
                    Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true,
                    BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 8.5f), HideSelection = false
                };
                // The 110 + 170 = 280 pixels of columns fit the 304-pixel pane less its 8-pixel
                // side padding (288).
                list.Columns.Add("Field", 110);
                list.Columns.Add("Value", 170);
                var mnuCopyVal = new ToolStripMenuItem("📋 Copy Value", null, (s2, e2) =>
                {
                    if (list.SelectedItems.Count > 0)
                        TryCopyToClipboard(list.SelectedItems[0].SubItems[1].Text, false);
                });
                var mnuCopyRow = new ToolStripMenuItem("📋 Copy Row", null, (s2, e2) =>
                {
                    if (list.SelectedItems.Count > 0)
                        TryCopyToClipboard($"{list.SelectedItems[0].Text}\t{list.SelectedItems[0].SubItems[1].Text}", false);
                });
                var ctx = new ContextMenuStrip();
                ctx.Items.AddRange(new ToolStripItem[] { mnuCopyVal, mnuCopyRow });
                ctx.Opening += (s2, e2) =>
                {
                    // Both items read SubItems[1], so they need a selected row with a value.
                    bool hasItem = list.SelectedItems.Count > 0 && list.SelectedItems[0].SubItems.Count > 1;
                    mnuCopyVal.Enabled = hasItem;
                    mnuCopyRow.Enabled = hasItem;
                };
                list.ContextMenuStrip = ctx;
                var btnClose = new Button { Text = "✕  Close", Dock = DockStyle.Bottom, Height = 24, FlatStyle = FlatStyle.Flat };
                // Closing only hides the panel; the built controls stay for the next certificate.
                btnClose.Click += (s2, e2) => pnlCertDetail.Visible = false;
                // The list is added first, so the close button and title dock first and the list
                // fills the space between them.
                pnlCertDetail.Controls.Add(list);
                pnlCertDetail.Controls.Add(title);
                pnlCertDetail.Controls.Add(btnClose);
                _gpoCertPane = new CertDetailPane { pnlCertDetail = pnlCertDetail, lblCertDetailTitle = title, lstCertFields = list };
            }
            _gpoCertPane.ShowCertDetail(setting);
        }

        // -- GPO Settings List ------------------------------------------

        private void RebuildGpoList()
        {
            // A missing selection counts as "All".
            string scopeSel    = cmbScopeFilter.SelectedItem?.ToString() ?? "All";
            string categorySel = cmbCategoryFilter.SelectedItem?.ToString() ?? "All";

            // Scope and category are compared case-insensitively; "All" skips that test.
            var filtered = allCurrentSettings
                .Where(r => scopeSel == "All" || r.Scope.Equals(scopeSel, StringComparison.OrdinalIgnoreCase))
                .Where(r => categorySel == "All" || r.Category.Equals(categorySel, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Values of the previous run for the GPO currently shown
            var prevValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Parts are joined with NUL characters so neighbouring parts cannot run together; a
            // later duplicate key overwrites the earlier value.
            foreach (var prev in _prevGpoRun.Where(r => r.GpoName.Equals(currentGpoName, StringComparison.OrdinalIgnoreCase)))
                prevValues[$"{prev.Scope}\0{prev.SettingName}\0{prev.KeyPath}"] = prev.Value;
            // Flags appear only when some previous run exists. If that run has no rows for this
            // GPO, every row is marked new; with no previous run at all, no row is flagged.
            bool hasPreviousRun = _prevGpoRun.Count > 0;

            lstSettings.BeginUpdate();
            lstSettings.Items.Clear();

            foreach (var record in filtered)
            {
                string diffFlag = "";
                Color  flagColor = Color.FromArgb(100, 100, 120);
                string key = $"{record.Scope}\0{record.Setting}\0{record.KeyPath}";

                if (hasPreviousRun)
                {
                    // A missing key gives 🆕; a key present with a different value gives ✏. The
                    // comparison is ordinal, so "1" and "1 " differ.
                    if (!prevValues.ContainsKey(key))
                    {
                        diffFlag  = "🆕";
                        flagColor = Color.FromArgb(0, 120, 0);
                    }
                    else if (!prevValues[key].Equals(record.Value, StringComparison.Ordinal))
                    {
                        diffFlag  = "✏";
                        flagColor = Color.FromArgb(160, 100, 0);
                    }
                }

                var item = new ListViewItem(diffFlag) { Tag = record };
                if (!string.IsNullOrEmpty(diffFlag))
                {
                    item.SubItems[0].ForeColor = flagColor;
                    // The whole row turns bold, not just the flag cell.
                    item.Font = new Font(lstSettings.Font, FontStyle.Bold);
                }

                item.SubItems.Add(record.Scope);
                item.SubItems.Add(record.Category);
                item.SubItems.Add(record.Setting);
                item.SubItems.Add(record.Value);
                item.SubItems.Add(record.KeyPath);

                // Error rows take precedence over the certificate and conflict colouring.
                if (record.Category == "Error")
                {
                    item.ForeColor = Color.FromArgb(160, 30, 30);
                    item.BackColor = Color.FromArgb(255, 240, 240);
                }
                else if (IsPkiCategory(record.Category))
                {
                    // Expired cert: decode RawData, check expiry, highlight row
                    bool isExpired = false;
                    // Expiry is checked only when raw bytes exist; without them, the expiry-date
                    // text in Value is not read either.
                    if (record.RawData != null)
                    {
                        try
                        {
                            using var cert = TryParseBinaryCertificate(record.RawData);
                            if (cert != null) isExpired = cert.NotAfter < DateTime.Now;
                            else
                            {
                                // Value contains "(expires YYYY-MM-DD)" as fallback signal
                                var dm = System.Text.RegularExpressions.Regex.Match(record.Value ?? "",
                                    @"\(expires (\d{4}-\d{2}-\d{2})\)");
                                // A date that fails to parse leaves the row counted as not
                                // expired.
                                if (dm.Success && DateTime.TryParse(dm.Groups[1].Value, out var exp))
                                    isExpired = exp < DateTime.Now;
                            }
                        }
                        catch { }
                    }
                    if (isExpired)
                    {
                        item.BackColor = Color.FromArgb(255, 220, 220);
                        item.ForeColor = Color.FromArgb(160, 30, 30);
                    }
                    else
                    {
                        // Subtle tint on cert rows to distinguish from registry settings
                        item.BackColor = Color.FromArgb(248, 250, 255);
                    }
                }
                else
                {
                    // Lowercased path and setting name joined by NUL, in the same format as the
                    // two key sets; it is checked only for rows that are neither errors nor PKI
                    // categories.
                    string conflictKey = $"{record.KeyPath.ToLowerInvariant()}\0{record.Setting.ToLowerInvariant()}";
                    if (gpoConflictKeys.Contains(conflictKey))
                    {
                        item.BackColor    = Color.FromArgb(255, 210, 210);
                        item.ForeColor    = Color.FromArgb(140, 0, 0);
                        item.ToolTipText  = "⚠ Duplicate: same registry value configured in another applied GPO with a different value";
                    }
                    else if (gpoNotRequiredKeys.Contains(conflictKey))
                    {
                        item.BackColor    = Color.FromArgb(240, 220, 255);
                        item.ForeColor    = Color.FromArgb(80, 0, 120);
                        item.ToolTipText  = "ℹ Not required: this setting targets an ADCS role not present on any monitored server";
                    }
                    else if (diffFlag == "🆕")
                    {
                        item.BackColor = Color.FromArgb(240, 252, 240);
                    }
                    else if (diffFlag == "✏")
                    {
                        item.BackColor = Color.FromArgb(255, 248, 235);
                    }
                }

                lstSettings.Items.Add(item);
            }

            lstSettings.EndUpdate();

            // Hide the cert detail panel (it will re-show when user clicks a cert/CRL row).
            pnlCertDetail.Visible = false;

            // Counts the filtered rows in PKI categories, which the status line names as clickable
            // for inspection.
            int certCount = filtered.Count(r => IsPkiCategory(r.Category));
            // An empty result reports the filters, not the GPO, as the reason the list is empty.
            if (filtered.Count == 0)
            {
                lblGpoStatus.Text      = $"No settings match the current filters  —  {currentGpoName}";
                lblGpoStatus.ForeColor = Color.FromArgb(160, 80, 0);
            }
            else
            {
                lblGpoStatus.Text      = certCount > 0
                    ? $"{filtered.Count} setting(s)  —  {certCount} cert/CRL row(s), click to inspect  —  {currentGpoName}"
                    : $"{filtered.Count} setting(s)  —  {currentGpoName}";
                lblGpoStatus.ForeColor = Color.FromArgb(100, 100, 120);
            }
        }
    }
}
