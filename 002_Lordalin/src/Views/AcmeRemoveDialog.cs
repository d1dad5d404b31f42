/*
 * Gathers an ACME teardown selection from a modal form, validates it against the configured
 * template and gMSA names, and confirms the plan with the user. It then checks elevation and the
 * optional OTP gate, and hands the request to the provisioning service under a progress runner.
 * Show owns the flow and aborts quietly at each step where the user cancels. PromptRemoveRequest
 * only builds the form and turns its ticks into a request; it returns null when the form is not
 * committed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin.Views
{
    /// <summary>
    /// Combined ACME removal dialog: tear down the local service / firewall rule and / or
    /// de-provision the template / gMSA from Active Directory. Everything is OFF by default; the user
    /// picks destructive actions explicitly and the OTP gate is the extra "are you sure" for the
    /// AD-changing ones. Returns nothing — runs the actions and reports per-item.
    /// </summary>
    internal static class AcmeRemoveDialog
    {
        /// <summary>
        /// <paramref name="verifyTotp"/> is only invoked when the selected teardown writes to AD.
        /// </summary>
        public static void Show(IWin32Window owner, UserSettings s, IEnumerable<string> caNames, bool darkMode, Func<string, string, string?>? verifyTotp)
        {
            if (s is null) throw new ArgumentNullException(nameof(s));
            // Null settings values become empty strings and surrounding spaces are trimmed, so the
            // blank checks below and the checkbox captions in the prompt see the same normalised
            // names.
            string gmsa = (s.AcmeGmsa ?? "").Trim();
            string tmpl = (s.AcmeTemplate ?? "").Trim();
            int port = s.AcmeDirectoryPort;
            // Blank CA names are dropped and duplicates are removed case-insensitively, keeping
            // the first spelling. For example, "CA1", "ca1" and " " become just "CA1".
            string[] cas = (caNames ?? Array.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            // A null result means the form was cancelled or closed, so the method leaves without a
            // message.
            var req = PromptRemoveRequest(owner, darkMode, gmsa, tmpl, port, cas);
            if (req is null) return;
            if (!req.Any) { AcmeUi.ShowStyledInfo(owner, darkMode, "Nothing selected", "Select one or more teardown actions first."); return; }

            // Each of these guards ends the whole teardown. A request that is only partly valid
            // never runs the valid parts.
            if ((req.UnpublishTemplate || req.DeleteTemplate) && string.IsNullOrWhiteSpace(req.TemplateName))
            { AcmeUi.ShowStyledInfo(owner, darkMode, "Missing template", "No issuing template is configured in ACME settings, so it cannot be unpublished or deleted."); return; }
            if ((req.UninstallGmsa || req.DeleteGmsa) && string.IsNullOrWhiteSpace(req.GmsaName))
            { AcmeUi.ShowStyledInfo(owner, darkMode, "Missing service account", "No gMSA is configured in ACME settings, so it cannot be uninstalled or deleted."); return; }
            // Deleting alone may run with no CAs ticked, but unpublishing without deleting has
            // nothing to act on unless a CA is chosen.
            if (req.UnpublishTemplate && !req.DeleteTemplate && req.PublishedOnCaNames.Count == 0)
            { AcmeUi.ShowStyledInfo(owner, darkMode, "No CAs selected", "Tick at least one CA to unpublish the template from."); return; }

            // Each ticked action adds one bullet to the confirmation text. Deleting the template
            // takes over the unpublish bullet, and the ticked CAs appear as an "unpublish first"
            // suffix.
            var plan = new List<string>();
            if (req.RemoveService) plan.Add("• Stop + delete the Lordalin ACME Connector Windows service");
            if (req.RemoveFirewallRule) plan.Add($"• Remove the firewall rule for inbound TCP {req.DirectoryPort}");
            if (req.UnpublishTemplate && !req.DeleteTemplate) plan.Add($"• Unpublish '{req.TemplateName}' from: {string.Join(", ", req.PublishedOnCaNames)}");
            if (req.DeleteTemplate) plan.Add($"• DELETE the template '{req.TemplateName}' from AD" + (req.PublishedOnCaNames.Count > 0 ? $" (unpublish from {string.Join(", ", req.PublishedOnCaNames)} first)" : ""));
            if (req.UninstallGmsa) plan.Add($"• Uninstall the gMSA '{req.GmsaName}' from this host");
            if (req.DeleteGmsa) plan.Add($"• DELETE the gMSA '{req.GmsaName}' from AD");
            // The default button is Button2, which is No here, so pressing Enter on this warning
            // cancels the teardown.
            DialogResult confirm = MessageBox.Show(owner,
                $"The following actions will be performed and cannot be undone:\n\n{string.Join("\n", plan)}\n\nProceed with the teardown?",
                "Confirm ACME teardown", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return;

            // Elevation is checked only after the user has confirmed, so a non-admin still sees
            // the plan before being told to restart.
            if (req.RequiresAdmin && !AppSettings.IsRunningAsAdmin())
            { AcmeUi.ShowStyledInfo(owner, darkMode, "Administrator required", "Uninstalling the gMSA and removing the firewall rule modify this host and require elevation.\n\nRestart Lordalin as Administrator, then run the teardown again. (AD-only actions — unpublish / delete template / delete gMSA — do not need elevation.)"); return; }

            if (req.RequiresOtp && verifyTotp is not null)
            {
                // The action name passed to the verifier is the template one whenever either
                // template action is ticked. Otherwise it is the gMSA one.
                string action = (req.DeleteTemplate || req.UnpublishTemplate) ? "DeleteCertificateTemplate" : "DeleteAcmeGmsa";
                // A null return from the verifier is treated as a failed or cancelled OTP and
                // stops the teardown before anything runs.
                if (verifyTotp("ACME service teardown (AD writes)", action) is null) return;
            }

            // The service runs the request and reports progress through p. Each result it yields
            // is mapped to an (ok, title, message) tuple for the per-item report.
            AcmeUi.RunActionsWithProgress(owner, darkMode, "Remove ACME service", "Removal",
                p => AcmeProvisioningService.Remove(req, p),
                r => (r.Ok, r.Title, r.Message));
        }

        private static AcmeProvisioningService.RemoveRequest? PromptRemoveRequest(IWin32Window owner, bool darkMode, string gmsa, string tmpl, int port, string[] caNames)
        {
            // The using declaration disposes the form when the method returns. The checkbox and
            // list values at the end are read before that happens.
            using var dlg = new Form
            {
                Text = "Remove ACME service", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false, MaximizeBox = false, ShowIcon = false, ShowInTaskbar = false, BackColor = Color.White, Font = new Font("Segoe UI", 9.5f),
                ClientSize = new Size(560, 460)
            };

            var hint = new Label { Text = "Choose what to tear down. Everything is off by default — tick only what you want removed.", Location = new Point(16, 14), Size = new Size(528, 34), ForeColor = AcmeUi.HeaderBlue };

            var chkSvc = new CheckBox { Text = "Stop + remove the ACME connector service", AutoSize = true };
            var chkFw = new CheckBox { Text = $"Remove the Windows Firewall rule (inbound TCP {port})", AutoSize = true };

            var chkUnp = new CheckBox { Text = "Unpublish the template from CAs:", AutoSize = true };
            var clb = new CheckedListBox { Width = 380, Height = 90, CheckOnClick = true, IntegralHeight = false };
            foreach (string n in caNames) clb.Items.Add(n);
            var chkDel = new CheckBox { Text = string.IsNullOrEmpty(tmpl) ? "Delete the template from AD" : $"Delete the template '{tmpl}' from AD", AutoSize = true };
            var chkGm = new CheckBox { Text = string.IsNullOrEmpty(gmsa) ? "Uninstall the gMSA from this host" : $"Uninstall the gMSA '{gmsa}' from this host", AutoSize = true };
            var chkGd = new CheckBox { Text = string.IsNullOrEmpty(gmsa) ? "Delete the gMSA from AD" : $"Delete the gMSA '{gmsa}' from AD", AutoSize = true };

            // The controls are stacked top to bottom from y = 56. Tracing it gives rows at 56, 84,
            // 112, the CA list at 138, then 236, 264 and 292, with the note at 322. That leaves
            // the note clear of the 52-pixel button strip, which starts at 408 in the 460-high
            // client area.
            int y = 56;
            chkSvc.Location = new Point(16, y); y += 28;
            chkFw.Location = new Point(16, y); y += 28;
            chkUnp.Location = new Point(16, y); y += 26;
            clb.Location = new Point(34, y); y += clb.Height + 8;
            chkDel.Location = new Point(16, y); y += 28;
            chkGm.Location = new Point(16, y); y += 28;
            chkGd.Location = new Point(16, y); y += 30;

            // The CA list is enabled while either unpublish or delete is ticked, since deleting
            // also unpublishes from the ticked CAs. It starts disabled because both boxes start
            // unchecked.
            chkUnp.CheckedChanged += (_, __) => clb.Enabled = (chkUnp.Checked || chkDel.Checked);
            chkDel.CheckedChanged += (_, __) => clb.Enabled = (chkUnp.Checked || chkDel.Checked);
            clb.Enabled = false;

            var lblNote = new Label { Text = "Uninstall gMSA and remove firewall rule need local admin; unpublish, delete template and delete gMSA are AD writes and are OTP-gated.", Location = new Point(16, y), Size = new Size(528, 32), ForeColor = AcmeUi.HintGray, Font = new Font("Segoe UI", 8.5f, FontStyle.Italic) };

            var ok = new Button { Text = "Commit", Width = 110, Height = 30, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Width = 96, Height = 30, DialogResult = DialogResult.Cancel };
            AcmeUi.StyleBtn(ok, Color.FromArgb(150, 40, 40));
            AcmeUi.StyleBtn(cancel, Color.FromArgb(120, 120, 120));
            var bot = new Panel { Dock = DockStyle.Bottom, Width = dlg.ClientSize.Width, Height = 52, BackColor = Color.FromArgb(245, 247, 252) };
            // The buttons are placed right-aligned in the bottom strip, and their right/bottom
            // anchors keep them there if the panel's width changes.
            cancel.Location = new Point(dlg.ClientSize.Width - cancel.Width - 16, 11);
            ok.Location = new Point(cancel.Left - ok.Width - 8, 11);
            ok.Anchor = cancel.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            bot.Controls.AddRange(new Control[] { ok, cancel });

            var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            content.Controls.AddRange(new Control[] { hint, chkSvc, chkFw, chkUnp, clb, chkDel, chkGm, chkGd, lblNote });

            // The Fill panel is added before the bottom-docked panel. WinForms docks later-added
            // controls first, so the strip claims its 52 pixels and the content fills the
            // remainder.
            dlg.Controls.Add(content);
            dlg.Controls.Add(bot);
            // Enter commits and Esc cancels the form. Either way, any result other than OK yields
            // null below.
            dlg.AcceptButton = ok; dlg.CancelButton = cancel;
            // Dark mode is applied after every control has been added, so the walk reaches the
            // whole tree.
            if (darkMode) MainForm.ApplyDarkModeWalk(dlg);
            if (dlg.ShowDialog(owner) != DialogResult.OK) return null;

            // Ticked CA entries are turned into strings, and any empty text is dropped before it
            // goes into the request.
            var unpubCas = clb.CheckedItems.Cast<object?>().Select(o => o?.ToString() ?? "").Where(t => t.Length > 0).ToList();
            return new AcmeProvisioningService.RemoveRequest
            {
                RemoveService = chkSvc.Checked,
                RemoveFirewallRule = chkFw.Checked,
                UnpublishTemplate = chkUnp.Checked,
                DeleteTemplate = chkDel.Checked,
                UninstallGmsa = chkGm.Checked,
                DeleteGmsa = chkGd.Checked,
                GmsaName = gmsa,
                TemplateName = tmpl,
                DirectoryPort = port,
                PublishedOnCaNames = unpubCas,
            };
        }
    }
}
