/*
 * Builds the Operations tab. It has a left navigation column of clickable panels, one per section,
 * then a thin divider, then a content area that holds every section panel. Clicking a button, or
 * its label, passes that button to SelectOpsSection. A final "Operational Tasks" button opens
 * OpsHelp instead. On build, the section saved in _userSettings.LastOpsSection is reselected, or
 * the first one if no match is found.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lordalin.Helpers;

namespace Lordalin;

public partial class MainForm : Form
{
    private TabPage BuildTabOperations()
    {
        // The "✗" icon gets an extra en space (U+2002) after the usual two spaces, and every other
        // icon gets just two spaces; Text and Tag both use this same gap.
        static string IconGap(string icon) => icon == "✗" ? "  \u2002" : "  ";

        var page = new TabPage("  ⚡  Operations  ")
        {
            BackColor = ClrBackground,
            Padding = new Padding(0)
        };
        var pnlNav = new Panel
        {
            Width = 210,
            Dock = DockStyle.Left,
            BackColor = ClrBtnBlue
        };
        var divider = new Panel
        {
            Width = 2,
            Dock = DockStyle.Left,
            BackColor = Color.FromArgb(200, 210, 230)
        };
        var content = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = ClrBackground
        };

        // Every section panel is built here, up front, even though only one is selected at a time.
        var sections = new (string Name, string Icon, Panel Panel)[]
        {
            ("Health View", "🏥", BuildTab2()),
            ("Submit a Request", "📝", BuildTabOpsSubmitRequest()),
            ("Pending Requests", "⏳", BuildTabPending()),
            ("Failed & Denied", "✗", BuildTab1()),
            ("Cert Finder", "🔍", BuildTabCertFinder()),
            ("EoL Certs", "⏰", BuildTabEolCerts()),
            ("Templates", "📐", BuildTabOpsTemplates()),
            ("Review CRL", "📋", BuildTabOpsReviewCRL()),
            ("ACME Clients", "🔑", BuildTabOpsAcmeClients()),
            ("PKI Groups", "👥", BuildTabOpsGroups()),
            ("Scheduled Tasks", "🗓", BuildTabScheduledTasks())
        };

        void SelectSection(Panel btn) => SelectOpsSection(btn, sections, pnlNav);

        // Each panel starts hidden and sits in the same Fill area, so nothing shows until a
        // section is selected.
        foreach (var section in sections)
        {
            section.Panel.Visible = false;
            content.Controls.Add(section.Panel);
        }

        // Buttons are 54 high on a 56 step, leaving a 2-pixel gap; with eleven sections the loop
        // ends at y = 16 + 11*56 = 632.
        int y = 16;
        Panel? firstButton = null;
        foreach (var (name, icon, _) in sections)
        {
            var btn = new Panel
            {
                Tag = name,
                Location = new Point(0, y),
                Width = 210,
                Height = 54,
                BackColor = ClrBtnBlue,
                Cursor = Cursors.Hand
            };
            // Tag keeps the icon, the gap and the untranslated name, while Text shows the
            // translated name.
            var lbl = new Label
            {
                Text = icon + IconGap(icon) + Lang.T(name),
                Tag = $"nav:{icon}{IconGap(icon)}|{name}",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(14, 0, 0, 0),
                Cursor = Cursors.Hand
            };
            btn.Controls.Add(lbl);
            // The label fills the panel and receives most clicks, so both controls are wired.
            btn.Click += (s, e) => SelectSection(btn);
            lbl.Click += (s, e) => SelectSection(btn);
            pnlNav.Controls.Add(btn);
            y += 56;
            firstButton ??= btn;
        }

        // With y = 632, the separator sits at 638, and y += 14 places the tasks button at 646.
        var separator = new Panel
        {
            Location = new Point(4, y + 6),
            Width = 202,
            Height = 1,
            BackColor = Color.FromArgb(120, 150, 210)
        };
        pnlNav.Controls.Add(separator);
        y += 14;

        // This button has no Tag, so the lookup below cannot select it.
        var btnTasks = new Panel
        {
            Location = new Point(0, y),
            Width = 210,
            Height = 54,
            BackColor = ClrBtnBlue,
            Cursor = Cursors.Hand
        };
        var lblTasks = new Label
        {
            Text = Lang.T("📋  Operational Tasks  →"),
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold | FontStyle.Italic),
            ForeColor = Color.FromArgb(210, 225, 255),
            TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.Hand
        };
        btnTasks.Controls.Add(lblTasks);
        btnTasks.Click += (s, e) => OpenOpsHelp();
        lblTasks.Click += (s, e) => OpenOpsHelp();
        pnlNav.Controls.Add(btnTasks);

        if (firstButton != null)
        {
            string lastName = _userSettings.LastOpsSection;
            // The match uses the untranslated Tag name, so a saved section still restores after a
            // language change; an unknown or empty name falls back to the first button.
            Panel target = pnlNav.Controls.OfType<Panel>()
                .Where(p => p.Tag is string)
                .ToList()
                .FirstOrDefault(p => (string)p.Tag == lastName) ?? firstButton;
            SelectSection(target);
        }

        // Fill is added first so it is docked last, after pnlNav and then divider claim the left
        // edge.
        page.Controls.Add(content);
        page.Controls.Add(divider);
        page.Controls.Add(pnlNav);
        return page;
    }
}
