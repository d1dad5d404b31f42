using System.Reflection;
using System.Windows.Forms;
using Lordalin.Models;
using Lordalin.Services;
using Xunit;

namespace Lordalin.Tests;

/// <summary>
/// The console started once on its own UI thread (audit database in a temp folder, PIN bypass on
/// through its own setting), the Settings tab open and App Settings unlocked through its Unlock
/// button; each test opens its page through the console's navigation and works its controls.
/// </summary>
public sealed class AppSettingsConsoleHost : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lordalin-cfg-" + Guid.NewGuid().ToString("N"));
    private readonly AppSettings _before = AppSettings.Load();
    private readonly Thread _ui;
    public MainForm Form = null!;

    public AppSettingsConsoleHost()
    {
        Directory.CreateDirectory(_dir);
        AppSettings.GetLicenseStatus(AppSettings.GetOrCreateInstallationId(), "");
        var ready = new ManualResetEventSlim();
        Exception? failure = null;
        _ui = new Thread(() =>
        {
            try
            {
                StatisticsDocumentationTests.TakeOverWinForms();
                var s = AppSettings.Load();
                s.AuditDbPath = _dir;
                s.SetPin("24681357");
                s.BypassPinRequirement = true;
                s.Save();
                Program.EnsureAuditDatabase();
                Form = new MainForm();
                Form.Show();
                // The start-up load ends before the tests (and the form's close) run.
                var until = DateTime.UtcNow.AddSeconds(60);
                while (!Form.Text.Contains("lordalin.test") && DateTime.UtcNow < until)
                { Application.DoEvents(); Thread.Sleep(50); }
                var tabs = All(Form).OfType<TabControl>().First();
                tabs.SelectedIndex = tabs.TabCount - 1;
                Application.DoEvents();
                Click(All(Form).First(c => c is Button && c.Text.Contains("Unlock")));
                Application.DoEvents();
            }
            catch (Exception ex) { failure = ex; }
            ready.Set();
            if (failure is null) Application.Run(Form);
        });
        _ui.SetApartmentState(ApartmentState.STA);
        _ui.Start();
        ready.Wait();
        if (failure is not null) throw new Exception("Console start failed", failure);
    }

    public T On<T>(Func<T> f) => (T)Form.Invoke(f);
    public void On(Action a) => Form.Invoke(a);

    public void Until(Func<bool> condition, string what)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!On(condition))
        {
            if (DateTime.UtcNow > until) Assert.Fail("Timed out: " + what + " unlocked=" + Field<bool>("_settingsUnlocked") + " tab=" + On(() => All(Form).OfType<TabControl>().First().SelectedIndex));
            Thread.Sleep(100);
        }
    }

    /// <summary>Opens an App Settings section as the hub cards do.</summary>
    public void Open(string section) =>
        On(() => Field<Action<string>>("_navigateToAppInnerSection")(section));

    public T Field<T>(string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Form)!;

    public Control Shown(Func<Control, bool> match) => All(Form).First(c => c.Visible && match(c));

    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }

    /// <summary>Raises the control's Click as a mouse click does.</summary>
    public static void Click(Control c) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(c, new object[] { EventArgs.Empty });

    public void Dispose()
    {
        try { On(() => Form.Close()); } catch { }
        _ui.Join(10000);
        _before.Save();
        AuditService.CloseConnections();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch { }
    }
}

public class AppSettingsConfigsTests : IClassFixture<AppSettingsConsoleHost>
{
    private readonly AppSettingsConsoleHost _c;
    public AppSettingsConfigsTests(AppSettingsConsoleHost host) => _c = host;

    private Control Button(string text) => _c.Shown(c => c is Button && c.Text == text);

    [Fact]
    public void Pki_groups_tick_marks_a_group_for_the_assessment_and_a_filter_rule_is_saved()
    {
        AppSettings.SavePkiGroup("PKI Admins", "CN=PKI Admins,OU=Groups,DC=lordalin,DC=test", "", false);
        var list = _c.Field<ListView>("_lstPkiGroups");
        // The page reads the groups each time it opens.
        _c.Until(() =>
        {
            _c.Field<Action<string>>("_navigateToAppInnerSection")("PKI Groups");
            return list.Items.Cast<ListViewItem>().Any(i => i.SubItems[1].Text == "PKI Admins");
        }, "group listed");
        _c.On(() =>
        {
            var item = list.Items.Cast<ListViewItem>().First(i => i.SubItems[1].Text == "PKI Admins");
            item.Checked = true;
            item.Selected = true;
        });
        _c.Until(() => AppSettings.LoadMarkedPkiGroups().Contains("PKI Admins"), "group marked");

        _c.On(() => AppSettingsConsoleHost.Click(Button("+ Add Rule")));
        _c.On(() =>
        {
            var row = AppSettingsConsoleHost.All(_c.Form).OfType<Panel>().First(p => p.Visible && p.Tag is System.Runtime.CompilerServices.ITuple);
            ((TextBox)((System.Runtime.CompilerServices.ITuple)row.Tag!)[3]!).Text = "svc-";
            AppSettingsConsoleHost.Click(Button("Save Configuration"));
        });
        _c.Until(() => AppSettings.LoadGroupConfig("PKI Admins") != null, "rules saved");
        var rule = Assert.Single(AppSettings.LoadGroupConfig("PKI Admins")!.Rules);
        Assert.Equal("svc-", rule.Value);
        Assert.Equal(FilterAction.Flag, rule.Action);
    }

    [Fact]
    public void Cert_expiry_ticks_are_saved_for_EoL_certs_without_the_unpublished_marker()
    {
        _c.On(() => typeof(MainForm).GetField("_allTemplates", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(_c.Form,
            new List<CertificateTemplate>
            {
                new() { DisplayName = "Web Server", PublishedOn = "LORDALIN-CA1" },
                new() { DisplayName = "Old Template" },
            }));
        _c.Open("Cert Expiry");
        var clb = _c.Field<CheckedListBox>("clbCe");
        _c.Until(() => clb.Items.Count == 2, "templates listed");
        Assert.Equal("Old Template   [unpublished]", _c.On(() => clb.Items[0].ToString()));
        _c.On(() => { clb.SetItemChecked(0, true); clb.SetItemChecked(1, true); });
        _c.Until(() => AuditService.GetAppKv("CertExpiryTemplates", "") == "Old Template;Web Server", "templates saved");
    }

    [Fact]
    public void References_add_saves_the_domain_and_untick_removes_it_but_keeps_microsoft()
    {
        _c.Open("References");
        var clb = _c.Field<CheckedListBox>("clbRef");
        _c.Until(() => clb.Items.Count > 0, "domains listed");
        _c.On(() =>
        {
            _c.Field<TextBox>("txtRefDomain").Text = "PKI.Example.org";
            AppSettingsConsoleHost.Click(_c.Field<Button>("btnRefAdd"));
        });
        _c.Until(() => AuditService.GetAppKv("ApprovedReferenceDomains", "").Split(';').Contains("pki.example.org"), "domain added");
        _c.On(() =>
        {
            clb.SetItemChecked(clb.Items.IndexOf("pki.example.org"), false);
            clb.SetItemChecked(clb.Items.IndexOf("microsoft.com"), false);
        });
        _c.Until(() => AuditService.GetAppKv("ApprovedReferenceDomains", "") == "microsoft.com", "only microsoft.com kept");
    }

    [Fact]
    public void Acme_page_shows_remove_only_where_the_connector_is_on_this_host()
    {
        bool present = AcmeProvisioningService.IsAcmePresentOnHost();
        _c.Open("ACME Connector");
        var remove = _c.On(() => AppSettingsConsoleHost.All(_c.Form).First(c => c is Button && c.Text == "Remove ACME…"));
        _c.Until(() => remove.Visible == present, "Remove ACME… shown as the host answers (" + present + ")");
    }

    [Fact]
    public void Purchase_link_in_trial_shows_the_evaluation_notice_not_link_copied_and_template_settings_link_opens_its_page()
    {
        void Follow(string text) => typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(_c.Shown(c => c is LinkLabel && c.Text == text), new object[] { new LinkLabelLinkClickedEventArgs(null) });
        var seen = new List<string>();
        _c.Open("Application");
        _c.On(() =>
        {
            var answer = new System.Windows.Forms.Timer { Interval = 200 };
            answer.Tick += (_, _) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != _c.Form && f.Modal).ToList())
                { seen.AddRange(AppSettingsConsoleHost.All(f).Select(c => c.Text)); f.DialogResult = DialogResult.OK; }
            };
            answer.Start();
            Follow("Purchase a licence");
            answer.Stop();
        });
        // Trial refuses the copy: the evaluation notice shows, and no "Link Copied".
        Assert.DoesNotContain(seen, t => t.Contains("copied to your clipboard"));
        Assert.StartsWith("Copy is disabled in evaluation mode.", _c.On(() => _c.Field<Label>("_statusLabel").Text));
        _c.Open("Doc Template");
        _c.On(() => Follow("Template Settings…"));
        Assert.True(_c.On(() => _c.Shown(c => c is Label && c.Text == "Body font").Visible));
    }

    [Fact]
    public void Events_to_track_saves_the_event_and_logon_type_selection()
    {
        _c.Open("Events to Track");
        bool before = _c.On(() =>
        {
            var box = (CheckBox)AppSettingsConsoleHost.All(_c.Form).First(c => c is CheckBox && c.Text.Contains(" 4871 "));
            box.Checked = !box.Checked;
            ((CheckBox)AppSettingsConsoleHost.All(_c.Form).First(c => c is CheckBox && c.Text == "10  RemoteInteractive")).Checked = true;
            return !box.Checked;
        });
        _c.Until(() => EventTrackingCatalog.LoadSelection().Contains("Security|4871") != before
                       && AuditService.GetAppKv("TrackedLogonTypes", "") == "10", "selection saved");
    }

    [Fact]
    public void Template_setting_is_saved_under_its_key()
    {
        _c.Open("Template Settings");
        _c.On(() =>
        {
            var label = _c.Shown(c => c is Label && c.Text == "Body font");
            ((TextBox)label.Parent!.Controls[label.Parent.Controls.IndexOf(label) + 1]).Text = " Calibri ";
            AppSettingsConsoleHost.Click(label.Parent.Controls.OfType<Button>().First(b => b.Text.Contains("Save")));
        });
        _c.Until(() => AuditService.GetAppKv("TplSet_BodyFont", "") == "Calibri", "setting saved");
    }

    [Fact]
    public void Assessments_lists_the_stored_runs_sets_a_baseline_and_protects_a_run()
    {
        for (int i = 0; i < 3; i++)
            AuditService.SaveAssessmentRun(new[] { new AssessmentFindingRecord("High", "Security", "ca1.lordalin.test", "Root CA", "Check " + i, "f", "r", "LDAP", "", "") });
        int stored = AuditService.LoadAllAssessmentRuns().Count;
        Assert.Equal(3, stored);
        var runs = _c.Field<ListView>("lvRuns");
        // The page reads the runs each time it opens.
        _c.Until(() =>
        {
            _c.Field<Action<string>>("_navigateToAppInnerSection")("Assessments");
            return runs.Items.Count == 3;
        }, "runs listed");
        Assert.Equal(new[] { "Findings", "Issues" }, _c.On(() => new[] { runs.Columns[2].Text, runs.Columns[3].Text }));
        // Each row is selected and its button clicked in one step, as a reload clears the selection.
        var (oldest, oldestTime) = _c.On(() =>
        {
            runs.Items[2].Selected = true;
            AppSettingsConsoleHost.Click(_c.Field<Button>("btnSetBaseline"));
            return ((long)runs.Items[2].Tag!, runs.Items[2].SubItems[1].Text);
        });
        _c.Until(() => _c.Field<long>("_deltaBaselineRunId") == oldest
                       && _c.Field<Label>("lblBaselineInfo").Text == "Current delta baseline:  " + oldestTime, "baseline set and listed");

        long latest = _c.On(() =>
        {
            runs.Items[0].Selected = true;
            AppSettingsConsoleHost.Click(_c.Field<Button>("btnProtectRun"));
            return (long)runs.Items[0].Tag!;
        });
        _c.Until(() => AuditService.GetProtectedAssessmentRunIds().Contains(latest), "run protected");
    }

    [Fact]
    public void Archive_undo_asks_the_authenticator_code_and_writes_its_audit_row()
    {
        AuditService.LogRevokedCert("7", "LORDALIN-CA1", "undo.lordalin.test", @"LORDALIN\web01$", "WebServer", "6100000007aa", "", "", "Revoked", "Key Compromise");
        string secret = Lordalin.Helpers.TotpHelper.GenerateSecret();
        AuditService.SaveTotpUser("archive-tester", secret);
        var settings = _c.Field<AppSettings>("_settings");
        settings.BypassPinRequirement = false;
        try
        {
            _c.On(() => _c.Field<Action<string>>("_navigateToSettingsSection")("Archive"));
            var list = _c.On(() => (ListView)_c.Shown(c => c is ListView lv && lv.Columns.Count > 0 && lv.Columns[0].Text == "Archived At"));
            _c.Until(() => list.Items.Cast<ListViewItem>().Any(i => i.SubItems[2].Text == "undo.lordalin.test"), "archive listed");
            _c.On(() =>
            {
                // The code dialog gets the user and the current code; the summary that follows is closed.
                var answer = new System.Windows.Forms.Timer { Interval = 200 };
                answer.Tick += (_, _) =>
                {
                    foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != _c.Form && f.Modal).ToList())
                    {
                        var boxes = AppSettingsConsoleHost.All(f).OfType<TextBox>().ToList();
                        if (boxes.Count < 2) { f.DialogResult = DialogResult.OK; continue; }
                        boxes[0].Text = "archive-tester";
                        boxes[1].Text = Lordalin.Helpers.TotpHelper.ComputeCode(Lordalin.Helpers.TotpHelper.Base32Decode(secret), DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
                        AppSettingsConsoleHost.All(f).OfType<Button>().First(b => b.Text == "Verify").PerformClick();
                    }
                };
                answer.Start();
                list.Items.Cast<ListViewItem>().First(i => i.SubItems[2].Text == "undo.lordalin.test").Selected = true;
                list.ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == "Undo archive deletion").PerformClick();
                answer.Stop();
            });
            Assert.Contains(AuditService.LoadRecent(50, "UndoArchiveDeletion"),
                r => r.Details.Contains("Common Name=undo.lordalin.test") && r.Details.EndsWith("AuthUser=archive-tester"));
        }
        finally
        {
            settings.BypassPinRequirement = true;
            AuditService.RemoveTotpUser("archive-tester");
        }
    }

    [Fact]
    public void Help_event_ids_lists_the_windows_event_ids_of_the_catalog()
    {
        _c.On(() =>
        {
            _c.Field<Action<string>>("_navigateToSettingsSection")("Help");
            _c.Field<Action<string>>("_navigateToHelpTopic")("Event IDs");
            AppSettingsConsoleHost.Click(_c.Shown(c => c is Label && c.Tag as string == "Logon"));
        });
        var grid = _c.On(() => _c.Field<List<DataGridView>>("_eventIdGrids").Single(g => g.Visible));
        Assert.Contains(_c.On(() => grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + " " + r.Cells[1].Value).ToList()), r => r == "4624 Security");
    }

    [Fact]
    public void Entering_the_ca_db_sync_card_with_a_granted_right_checks_it_again()
    {
        _c.Open("Database");
        object Get(object o, string name) => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.GetValue(o)!;
        var app = Get(_c.Field<Delegate>("_navigateToAppInnerSection").Target!, "app");
        T F<T>(string name) => (T)Get(app, name);
        var card = F<Panel>("scDbSync");
        // With no service account the check ends at once and refreshes the service status line
        // (in the same step, before the page's 5 s refresh can run).
        string status = _c.On(() =>
        {
            var line = card.Controls.OfType<Label>().Last();
            F<Label>("grantLbl").Text = "✔ Already granted.";
            line.Text = "";
            F<ComboBox>("cmbLiveDbType").Focus();
            F<CheckBox>("chkCaDbSync").Focus();
            return line.Text;
        });
        Assert.StartsWith("CA Sync Service requires an external database", status);
    }

    [Fact]
    public void Foreign_forest_test_fails_with_a_wrong_password_passes_with_the_right_one_and_saves()
    {
        _c.Open("Foreign Forests");
        string Test(string password) => _c.On(() =>
        {
            _c.Field<TextBox>("txtFfDns").Text = "lordalin.test";
            _c.Field<TextBox>("txtFfUser").Text = "pkiadmin";
            _c.Field<TextBox>("txtFfPwd").Text = password;
            AppSettingsConsoleHost.Click(Button("Test Connection"));
            return _c.Field<Label>("lblFfStatus").Text;
        });
        Assert.StartsWith("✗", Test("wrong-password"));
        Assert.StartsWith("✔", Test("Lordalin-Test1"));
        try
        {
            _c.On(() => AppSettingsConsoleHost.Click(Button("Add / Update")));
            var ff = Assert.Single(AppSettings.LoadForeignForests(), f => f.ForestRootDns == "lordalin.test");
            Assert.Equal("pkiadmin", ff.Username);
            Assert.Equal(1, _c.On(() => _c.Field<ListView>("lvForeignForests").Items.Count));
        }
        finally { AppSettings.DeleteForeignForest("lordalin.test"); }
    }
}
