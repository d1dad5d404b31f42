using System.Diagnostics;
using System.DirectoryServices;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Lordalin.Models;
using Lordalin.Services;
using Lordalin.Stubs.Ca;
using Xunit;

namespace Lordalin.Tests;

/// <summary>
/// The Assessment pages' joins (issues 23, 27, 33): each test starts the console form as Program does, builds the
/// page through its own builder and drives the handler the page wires.
/// </summary>
public class AssessmentPagesTests
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    [Fact]
    public void Gpo_scan_counts_the_trial_refresh_on_its_visible_button_and_a_selected_gpo_draws_its_overview() =>
        WithForm(form =>
        {
            var page = new TabPage("GPO");
            Call(form, "BuildGpoTab", page);
            form.Controls.Add(page);
            var scan = Field<Button>(form, "btnScanGpos");
            var excel = Field<Button>(form, "btnGpoExcel");
            Assert.Contains(scan, All(page));
            Assert.Contains(excel, All(page));
            Assert.False(excel.Enabled);                               // Trial: export stays off

            int used = AppSettings.GetTrialRefreshCount();
            scan.PerformClick();
            Pump(() => scan.Enabled && scan.Text.Contains("Scan GPOs"), 30);
            Assert.Equal(used + 1, AppSettings.GetTrialRefreshCount());

            var list = Field<ListView>(form, "lsvGpoList");
            list.Items.Add(new ListViewItem("PKI Test Policy") { Tag = new GpoService.GpoInfo("PKI Test Policy", "{0F0F0F0F-1111-2222-3333-444455556666}", "", "lordalin.test") });
            list.Items[list.Items.Count - 1].Selected = true;
            var overview = Field<Panel>(form, "pnlGpoOverview");
            Pump(() => All(overview).Any(c => c.Text == "PKI Test Policy"), 10);
            Assert.Contains(All(overview), c => c.Text == "PKI Test Policy");
        });

    [Fact]
    public void Gpo_scan_of_a_gpo_with_pki_settings_saves_its_run_and_the_open_settings_tab_lists_its_settings() =>
        WithForm(form =>
        {
            // A GPO of the stand-in directory whose SYSVOL folder (a temp folder) sets the autoenrollment policy.
            var guid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            var sysvol = Path.Combine(Path.GetTempPath(), "lordalin-sysvol-" + guid);
            Directory.CreateDirectory(Path.Combine(sysvol, "Machine"));
            var u = System.Text.Encoding.Unicode;
            File.WriteAllBytes(Path.Combine(sysvol, "Machine", "Registry.pol"), System.Text.Encoding.ASCII.GetBytes("PReg").Concat(BitConverter.GetBytes(1))
                .Concat(u.GetBytes("[Software\\Policies\\Microsoft\\Cryptography\\AutoEnrollment\0;AEPolicy\0;")).Concat(BitConverter.GetBytes(4)).Concat(u.GetBytes(";"))
                .Concat(BitConverter.GetBytes(4)).Concat(u.GetBytes(";")).Concat(BitConverter.GetBytes(7)).Concat(u.GetBytes("]")).ToArray());
            using var policies = new DirectoryEntry("LDAP://CN=Policies,CN=System,DC=lordalin,DC=test");
            var gpo = policies.Children.Add("CN=" + guid, "groupPolicyContainer");
            gpo.Properties["displayName"].Value = "Lordalin Test Autoenrollment";
            gpo.Properties["gPCFileSysPath"].Value = sysvol;
            gpo.CommitChanges();
            try
            {
                var page = new TabPage("GPO");
                Call(form, "BuildGpoTab", page);
                form.Controls.Add(page);
                Field<Button>(form, "btnScanGpos").PerformClick();
                Pump(() => AuditService.LoadAllGpoRuns().Count > 0, 30);
                Assert.Equal(1, Assert.Single(AuditService.LoadAllGpoRuns()).GpoCount);
                // With ⚙ Settings open, choosing the GPO lists the settings its SYSVOL folder holds.
                Field<Button>(form, "btnGpoTabSettings").PerformClick();
                var list = Field<ListView>(form, "lsvGpoList");
                list.SelectedItems.Clear();
                list.Items.Cast<ListViewItem>().Single(i => i.Text == "Lordalin Test Autoenrollment").Selected = true;
                var rows = Field<ListView>(form, "lstSettings").Items.Cast<ListViewItem>().Select(i => i.SubItems[3].Text + "=" + i.SubItems[4].Text);
                Assert.Contains("AEPolicy=7", rows);
                Assert.StartsWith("2 PKI setting(s) from Lordalin Test Autoenrollment", Field<Label>(form, "lblGpoStatus").Text);
            }
            finally
            {
                gpo.DeleteTree();
                Directory.Delete(sysvol, true);
            }
        });

    [Fact]
    public void Gpo_section_shows_the_last_saved_scan_without_scanning() =>
        WithForm(form =>
        {
            AuditService.SaveGpoRun(new[] { new GpoSettingRecord("PKI Test Policy", "lordalin.test", "Computer", "Autoenroll", "AEPolicy", "7", @"Software\Policies\Microsoft\Cryptography\AutoEnrollment") });
            Activate(form, "GPO");
            var list = Field<ListView>(form, "lsvGpoList");
            Pump(() => list.Items.Count > 0, 10);
            Assert.Equal("PKI Test Policy", Assert.Single(list.Items.Cast<ListViewItem>()).Text);
            var time = Field<Label>(form, "lblGpoScanTime");
            Assert.StartsWith("Scanned: ", time.Text);
            Assert.Contains(time, All(form));
        });

    [Fact]
    public void Server_gpo_view_lists_the_gpos_linked_to_the_ca_one_card_below_the_other() =>
        WithForm(form =>
        {
            AppSettings.SavePkiServer("ca1.lordalin.test", "CA");
            Call(form, "OpenServerDetail", "ca1.lordalin.test", null!, "gpo");
            var views = Field<System.Collections.IDictionary>(form, "_serverDetailViews");
            Panel Gpo() => Field<Panel>(views["CAs"]!, "scrollGpo");
            Pump(() => views.Contains("CAs") && Gpo().Controls.OfType<Panel>().Count() > 1, 30);
            var cards = Gpo().Controls.OfType<Panel>().ToList();
            Assert.Contains(cards, c => All(c).Any(l => l.Text.Contains("PKI Certificate Autoenrollment")));
            Assert.Contains(cards, c => All(c).Any(l => l.Text.Contains("Default Domain Policy")));
            Assert.Contains(cards, c => All(c).Any(l => l.Text.StartsWith("Linked to: DC=lordalin,DC=test ")));   // linked at the domain root
            var tops = Gpo().Controls.OfType<Label>().Take(2).Select(l => l.Bottom).Concat(cards.Select(c => c.Top)).ToList();
            Assert.True(tops.Zip(tops.Skip(1), (a, b) => a < b).All(b => b), string.Join(",", tops));   // header, subtitle, then each card lower
        });

    [Fact]
    public void Event_logs_fetch_counts_the_trial_refresh() =>
        WithForm(form =>
        {
            Call(form, "BuildEventLogTab");
            var page = Field<TabPage>(form, "eventLogTab");
            form.Controls.Add(page);
            int used = AppSettings.GetTrialRefreshCount();
            Field<Button>(form, "_evtBtnFetch").PerformClick();
            var status = Field<Label>(form, "evtLblStatus");
            Pump(() => status.Text == "No servers configured.", 10);
            Assert.Equal(used + 1, AppSettings.GetTrialRefreshCount());
            Assert.Equal("No servers configured.", status.Text);
        });

    [Fact]
    public void Event_logs_target_host_list_holds_the_saved_servers_and_a_jump_chooses_its_server() =>
        WithForm(form =>
        {
            AppSettings.SavePkiServer("ca1.lordalin.test", "CA");
            AppSettings.SavePkiServer("ca2.lordalin.test", "CA");
            Field<Action<string, string, string>>(form, "_navigateToEventLogs")("ca2.lordalin.test", "", "");
            var server = Field<ComboBox>(form, "_evtCmbServer");
            Assert.Equal(new object[] { "All Servers", "ca1.lordalin.test", "ca2.lordalin.test" }, server.Items.Cast<object>());
            Assert.Equal("ca2.lordalin.test", server.SelectedItem);
            Assert.True(Field<ComboBox>(form, "evtCmbLog").Visible);                                       // the Log / Source row shows
            Assert.False(Field<ComboBox>(form, "_evtCmbTimeframe").Parent.Bounds.IntersectsWith(server.Bounds)); // the bar lies on no host row
        });

    [Fact]
    public void Offline_collector_import_of_a_file_that_is_no_package_is_refused_on_the_collector_page() =>
        WithForm(form =>
        {
            var scope = Activator.CreateInstance(typeof(MainForm).GetNestedType("hg", Any)!)!;
            var detail = new Panel { Dock = DockStyle.Fill };
            scope.GetType().GetField("detail", Any)!.SetValue(scope, detail);
            Call(form, "BuildCollectorSessionsSection", scope);
            form.Controls.Add(detail);
            var import = Field<Button>(form, "btnImport");
            var bogus = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lordalinpkg");
            File.WriteAllText(bogus, "not a package");
            // The open-file dialog and the refusal get their answers as a user gives them.
            using var answer = StatisticsDocumentationTests.AnswerDialogs("Import Lordalin Collection Package", bogus, "Import Error");
            import.PerformClick();
            var page = Field<object>(form, "collectorPage");
            var status = (Label)page.GetType().GetField("lblStatus", Any)!.GetValue(page)!;
            Pump(() => status.Text.Contains("Import failed"), 30);
            File.Delete(bogus);
            Assert.Equal("  Import failed: File is not a valid Lordalin collection package.", status.Text);
        });

    [Fact]
    public void Ad_groups_panels_sit_side_by_side_above_the_refresh_button() =>
        WithForm(form =>
        {
            var root = (Panel)Call(form, "BuildAdGroupsPanel")!;
            var host = new Panel { Size = new Size(1400, 800) };
            host.Controls.Add(root);
            var panels = root.Controls.OfType<Panel>().ToList();
            var button = root.Controls.OfType<Button>().Single();
            Assert.Equal(2, panels.Count);
            Assert.False(panels[0].Bounds.IntersectsWith(panels[1].Bounds));
            Assert.All(panels, p => Assert.True(p.Bottom < button.Top && p.Width > 100, p.Bounds.ToString()));
            Assert.True(panels[1].Right <= root.ClientSize.Width);
        });

    [Fact]
    public void Ad_group_tile_clicked_again_disposes_the_detail_it_replaces() =>
        WithForm(form =>
        {
            AppSettings.SavePkiGroup("PKI Admins", "CN=PKI Admins,CN=Users,DC=lordalin,DC=test");
            var panels = ((Panel)Call(form, "BuildAdGroupsPanel")!).Controls.OfType<Panel>().ToList();
            var tile = panels[0].Controls.OfType<Panel>().First(t => t.Tag as string == "PKI Admins");
            Call(tile, "OnClick", EventArgs.Empty);
            var shown = panels[1].Controls.Cast<Control>().ToList();
            Call(tile, "OnClick", EventArgs.Empty);
            Assert.NotEmpty(shown);
            Assert.All(shown, c => Assert.True(c.IsDisposed, c.Text));
        });

    [Fact]
    public void Removing_one_ntauth_certificate_keeps_the_object_and_its_other_certificates()
    {
        const string Dn = "CN=NTAuthCertificates,CN=Public Key Services,CN=Services,CN=Configuration,DC=lordalin,DC=test";
        List<byte[]> Certs()
        {
            using var e = new DirectoryEntry("LDAP://" + Dn);
            return e.Properties["cACertificate"].Cast<object>().OfType<byte[]>().ToList();
        }
        var before = Certs();
        Assert.True(before.Count >= 2);
        LdapService.RemoveCertFromNTAuth(Dn, before[0]);
        try
        {
            var after = Certs();
            Assert.Equal(before.Count - 1, after.Count);
            Assert.DoesNotContain(after, c => c.SequenceEqual(before[0]));
        }
        finally
        {
            // The shared stand-in directory gets its seed value back.
            using var e = new DirectoryEntry("LDAP://" + Dn);
            e.Properties["cACertificate"].Add(before[0]);
            e.CommitChanges();
        }
        Assert.Equal(before.Count, Certs().Count);
    }

    [Fact]
    public void Adds_certificate_templates_row_opens_the_templates_page_and_lists_no_template_to_delete() =>
        WithForm(form =>
        {
            var (containers, objects) = ScannedAdds(form);
            containers.Items.Cast<ListViewItem>().Single(i => i.Text == "Certificate Templates").Selected = true;
            Pump(() => false, 1);
            Assert.Empty(objects.Items);
            Assert.True(Field<DataGridView>(form, "_gridTemplates").Visible);
        });

    [Fact]
    public void Selecting_an_adds_object_puts_its_dn_in_the_status_line() =>
        WithForm(form =>
        {
            var (containers, objects) = ScannedAdds(form);
            containers.Items.Cast<ListViewItem>().Single(i => i.Text == "AIA").Selected = true;
            objects.Items[0].Selected = true;
            var status = All(Field<TabPage>(form, "addsTab")).OfType<Label>().Single(l => l.Text.StartsWith("DN: CN=", StringComparison.Ordinal));
            Assert.EndsWith(",CN=AIA,CN=Public Key Services,CN=Services,CN=Configuration,DC=lordalin,DC=test", status.Text);
            // In Trial a click on it is refused as a copy (the evaluation hint is taken as already shown): no "Copied" line.
            typeof(MainForm).GetField("_egressBlockHintShown", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, true);
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(status, new object[] { EventArgs.Empty });
            Assert.StartsWith("DN: CN=", status.Text);
        });

    [Fact]
    public void Custom_only_then_default_only_leaves_one_ticked_and_the_grid_filled() =>
        WithForm(form =>
        {
            Activate(form, "Certificate Templates");
            var grid = Field<DataGridView>(form, "_gridTemplates");
            Pump(() => grid.Rows.Count > 0, 30);
            var custom = Field<CheckBox>(form, "_chkTmplCustomOnly");
            custom.Checked = true;
            Field<CheckBox>(form, "_chkTmplDefaultOnly").Checked = true;
            Assert.False(custom.Checked);
            Assert.NotEmpty(grid.Rows);
            Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.Equal("Default", r.Cells[4].Value));
        });

    [Fact]
    public void Orphaned_keys_lists_a_server_saved_after_the_start_when_shown_again() =>
        WithForm(form =>
        {
            Activate(form, "Orphaned Keys");
            AppSettings.SavePkiServer("keys9.lordalin.test", "CDP");
            Activate(form, "AD Groups");
            Activate(form, "Orphaned Keys");
            Assert.Contains("keys9.lordalin.test", Field<ComboBox>(form, "cmbServer").Items.Cast<object>());
        });

    [Fact]
    public void A_finding_link_picks_its_level_by_the_level_list_names() =>
        WithForm(form =>
        {
            Field<Action<string, string, string>>(form, "_navigateToEventLogs")("", "Warning", "");
            Assert.Equal("Warning+", Field<ComboBox>(form, "_evtCmbLevel").SelectedItem);
            Assert.Equal("Last 7d", Field<ComboBox>(form, "_evtCmbTimeframe").Text);   // the list's 168-hour item
        });

    [Fact]
    public void Custom_timeframe_shows_the_from_to_fields_and_another_choice_hides_them() =>
        WithForm(form =>
        {
            Activate(form, "Event Logs");
            var timeframe = Field<ComboBox>(form, "_evtCmbTimeframe");
            var from = Field<DateTimePicker>(form, "evtDtpFrom");
            var to = Field<DateTimePicker>(form, "evtDtpTo");
            // In both modes the list stays on screen and no two of the filter bar's controls overlap (past a pixel's edge).
            void BarIsWhole()
            {
                Assert.True(timeframe.Visible);
                var bar = timeframe.Parent.Controls.Cast<Control>().Where(c => c.Visible && c.Dock == DockStyle.None).ToList();
                Assert.DoesNotContain(bar, a => bar.Any(b => a != b && Rectangle.Inflate(a.Bounds, -1, -1).IntersectsWith(b.Bounds)));
            }
            timeframe.SelectedIndex = timeframe.FindStringExact("Custom…");
            Assert.True(from.Visible && to.Visible);
            BarIsWhole();
            timeframe.SelectedIndex = timeframe.FindStringExact("Last 1h");
            Assert.False(from.Visible || to.Visible);
            BarIsWhole();
        });

    [Fact]
    public void Enter_in_the_event_id_box_applies_the_filter() =>
        WithForm(form =>
        {
            typeof(Control).GetMethod("OnKeyDown", Any)!.Invoke(Field<TextBox>(form, "_evtTxtId"), new object[] { new KeyEventArgs(Keys.Enter) });
            Assert.Equal("No matching events found.", Field<Label>(form, "evtLblStatus").Text);
        });

    [Fact]
    public void A_gpo_outside_the_default_domain_policy_with_a_partner_root_and_a_ca_crl_is_reported_not_good()
    {
        // A GPO of corp.contoso.com publishes Fabrikam's root and a (version 2) CRL of the assessed CA.
        using var key = new System.Security.Cryptography.RSACryptoServiceProvider(2048);
        var fabrikam = CaCrypto.EncodeName("CN=Fabrikam Root CA, DC=fabrikam, DC=com");
        var root = CaCrypto.SignCertificate(new CaCrypto.CertSpec { Serial = new byte[] { 1 }, IssuerRaw = fabrikam, SubjectRaw = fabrikam,
            SubjectPublicKeyInfo = CaCrypto.RsaSpki(key.ExportParameters(false)), NotBeforeUtc = DateTime.UtcNow.AddDays(-1), NotAfterUtc = DateTime.UtcNow.AddYears(5) }, key);
        var crl = CaCrypto.SignCrl(CaCrypto.EncodeName("CN=LORDALIN-CA1, DC=lordalin, DC=test"), new byte[] { 0xAB }, 1,
            DateTime.UtcNow, DateTime.UtcNow.AddDays(7), Array.Empty<(byte[], DateTime, int)>(), key);
        var gpos = new Dictionary<GpoService.GpoInfo, List<GpoService.GpoPkiSetting>>
        {
            [new GpoService.GpoInfo("Partner Trust", "{5A1B2C3D-0000-4000-8000-00000000F00D}", "", "corp.contoso.com")] = new()
            {
                new("Computer", "Security", "Blob", "", @"Software\Policies\Microsoft\SystemCertificates\Root\Certificates\01", root),
                new("Computer", "Security", "Blob", "", @"Software\Policies\Microsoft\SystemCertificates\CA\CRLs\02", crl),
            },
        };
        var cas = new List<string> { "LORDALIN-CA1" };
        List<string> Findings(string gather) => ((System.Collections.IEnumerable)typeof(MainForm).GetMethod(gather, BindingFlags.Static | BindingFlags.NonPublic)!
                .Invoke(null, new object[] { gpos, cas })!).Cast<object>()
            .Select(f => string.Join(" ", new[] { "Category", "Severity", "CheckName" }.Select(p => f.GetType().GetProperty(p)!.GetValue(f)))).ToList();
        var quality = Findings("GatherGpoCertQualityFindings");
        Assert.Contains("Health Low GPO Unknown-Origin Certificate in Trust Distribution", quality);
        Assert.Contains("Security Moderate GPO Certificate Distribution Outside Default Domain Policy", quality);
        // One finding for the CA's own CRL (its issuer read from the CRL), one for the partner's root.
        Assert.Equal(new[] { "Health Moderate GPO CRL and Certificate Publication Outside Default Domain Policy", "Security Moderate GPO CRL and Certificate Publication Outside Default Domain Policy" },
            Findings("GatherGpoCrlCertPublicationFindings"));
    }

    [Fact]
    public void Right_click_on_a_gpo_policy_setting_opens_the_copy_menu_without_view_certificate() =>
        WithForm(form =>
        {
            var page = new TabPage("GPO");
            Call(form, "BuildGpoTab", page);
            form.Controls.Add(page);
            var list = Field<ListView>(form, "lstSettings");
            list.Items.Add(new ListViewItem(new[] { "", "Computer", "Autoenroll", "AEPolicy", "7", @"Software\Policies\Microsoft\Cryptography\AutoEnrollment" })
                { Tag = new GpoService.GpoPkiSetting("Computer", "Autoenroll", "AEPolicy", "7", @"Software\Policies\Microsoft\Cryptography\AutoEnrollment") }).Selected = true;
            var menu = list.ContextMenuStrip!;
            typeof(ToolStripDropDown).GetMethod("OnOpening", Any)!.Invoke(menu, new object[] { new System.ComponentModel.CancelEventArgs() });
            Assert.Equal(new[] { false, false, true, true }, menu.Items.Cast<ToolStripItem>().Select(i => i.Available));
        });

    // ── The console form, started as Program does, on its own STA thread ─────────────────────

    private static void WithForm(Action<MainForm> body) => StatisticsDocumentationTests.OnForm(null, form =>
    {
        // Leaving Operations stops Health View's auto-refresh, which counts Trial refreshes too.
        All(form).OfType<TabControl>().First().SelectedIndex = 1;
        Pump(() => false, 1);
        body(form);
    });

    private static void Activate(MainForm form, string section)
    {
        Field<Action<Panel>>(form, "_asmntActivate")(All(form).OfType<Panel>().Last(p => p.Tag as string == section));
        Pump(() => false, 1);
    }

    /// <summary>The ADDS section after its Scan ADDS has run: the container list and the object list.</summary>
    private static (ListView Containers, ListView Objects) ScannedAdds(MainForm form)
    {
        Activate(form, "ADDS");
        var adds = Field<TabPage>(form, "addsTab");
        var scan = All(adds).OfType<Button>().Single(b => b.Text.Contains("Scan ADDS"));
        scan.PerformClick();
        Pump(() => scan.Enabled, 60);
        var lists = All(adds).OfType<ListView>().ToList();
        return (lists.Single(l => l.Items.Cast<ListViewItem>().Any(i => i.Text == "AIA")), lists.Single(l => l.Columns[0].Text == "Status"));
    }

    private static void Pump(Func<bool> done, int seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(25); }
    }

    private static object? Call(object o, string name, params object[] args) =>
        o.GetType().GetMethod(name, Any)!.Invoke(o, args);

    private static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Any)!.GetValue(o)!;

    private static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }
}
