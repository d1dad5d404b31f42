using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Lordalin.Models;
using Lordalin.Services;
using Lordalin.Stubs.Ca;
using Xunit;

namespace Lordalin.Tests;

/// <summary>
/// The console started as Program does (trial, PIN set, audit database and stand-in CA store in a temp
/// folder, the stand-in certutil first on PATH), kept on its own UI thread for the Operations tests.
/// Dialogs the console opens are read and closed (answered Yes) as they appear.
/// </summary>
public sealed class OperationsConsole : IDisposable
{
    public const string BackupTaskName = "Backup Lordalin renamed";
    const string Installation = @"SOFTWARE\Classes\CLSID\{B4F3A21C-8E9D-4C1A-A7E2-3D5F8C9B1E40}";
    readonly string _dir = Path.Combine(Path.GetTempPath(), "lordalin-ops-" + Guid.NewGuid().ToString("N"));
    readonly AppSettings _before = AppSettings.Load();
    readonly Dictionary<string, object> _installation;
    readonly string? _storeBefore = Environment.GetEnvironmentVariable(CaStore.EnvStore);
    readonly string? _pathBefore = Environment.GetEnvironmentVariable("PATH");
    readonly Thread _ui;
    volatile bool _stop;
    public MainForm Form = null!;
    public readonly List<string> Dialogs = new();
    public volatile bool HoldDialogs;   // a test looks at an open dialog before closing it itself

    public OperationsConsole()
    {
        Directory.CreateDirectory(_dir);
        Environment.SetEnvironmentVariable(CaStore.EnvStore, Path.Combine(_dir, "ca"));
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(bin.FullName, "stubs", "ca", "bin"))) bin = bin.Parent!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(bin.FullName, "stubs", "ca", "bin") + ":" + _pathBefore);
        CaSeed.Run(true);
        AppSettings.GetLicenseStatus(AppSettings.GetOrCreateInstallationId(), "");
        using (var k = Registry.LocalMachine.OpenSubKey(Installation)!)
            _installation = k.GetValueNames().ToDictionary(n => n, n => k.GetValue(n)!);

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
                s.BypassPinRequirement = true;   // the writes' authenticator code is recorded as DevBypass
                s.Save();
                Program.EnsureEventSource();
                Program.EnsureAuditDatabase();
                AuditService.SetAppKv("TaskNameLordalinBackup", BackupTaskName);
                Form = new MainForm();
                var closer = new System.Windows.Forms.Timer { Interval = 200 };
                closer.Tick += (_, _) =>
                {
                    if (HoldDialogs) return;
                    foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Modal).ToList())
                    {
                        // Mono's message box draws its text itself: it is read from the form's fields.
                        var texts = All(f).Select(c => c.Text).Concat(f.GetType()
                            .GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(x => x.FieldType == typeof(string))
                            .Select(x => (string?)x.GetValue(f) ?? ""));
                        lock (Dialogs) Dialogs.Add(string.Join(" ", texts));
                        f.DialogResult = DialogResult.Yes;
                    }
                };
                closer.Start();
                // Pumped as the start test does (Application.Run returns at once once an earlier form
                // has ended the application on Mono).
                Form.Show();
                ready.Set();
                while (!_stop) { Application.DoEvents(); Thread.Sleep(20); }
                closer.Stop();
                Form.Close();
                Form.Dispose();
            }
            catch (Exception ex) { failure = ex; ready.Set(); }
        });
        _ui.SetApartmentState(ApartmentState.STA);
        _ui.Start();
        ready.Wait(TimeSpan.FromSeconds(60));
        if (failure != null) throw new Exception("Console start failed", failure);
        Until(() => Form.Text.Contains("lordalin.test"));
    }

    public T Run<T>(Func<T> f) => (T)Form.Invoke(f);
    public void Run(Action a) => Form.Invoke(a);

    /// <summary>Waits (up to 60 s) until the condition, read on the UI thread, holds.</summary>
    public void Until(Func<bool> cond)
    {
        var until = DateTime.UtcNow.AddSeconds(60);
        while (!Run(cond) && DateTime.UtcNow < until) Thread.Sleep(100);
        Assert.True(Run(cond));
    }

    public object? Member(string name, params object[] args)
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        var t = typeof(MainForm);
        if (t.GetField(name, Any) is { } fi) return fi.GetValue(Form);
        return t.GetMethod(name, Any)!.Invoke(Form, args);
    }

    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }

    /// <summary>Clicks an Operations section button as the user does.</summary>
    public void OpenSection(string name) => Run(() =>
    {
        var btn = All(Form).OfType<Panel>().First(p => p.Tag as string == name);
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(btn, new object[] { EventArgs.Empty });
    });

    public void Dispose()
    {
        _stop = true;
        _ui.Join(TimeSpan.FromSeconds(30));
        _before.Save();
        using (var k = Registry.LocalMachine.CreateSubKey(Installation)!)
            foreach (var v in _installation) k.SetValue(v.Key, v.Value);
        AuditService.CloseConnections();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(CaStore.EnvStore, _storeBefore);
        Environment.SetEnvironmentVariable("PATH", _pathBefore);
        try { Directory.Delete(_dir, true); } catch { }
    }
}

public class OperationsConsoleTests : IClassFixture<OperationsConsole>
{
    readonly OperationsConsole _c;
    public OperationsConsoleTests(OperationsConsole c) => _c = c;

    DataGridView TaskGrid() => OperationsConsole.All(_c.Form).OfType<DataGridView>()
        .First(g => g.Columns.Contains("Script") && g.Columns.Contains("Category"));

    Button ButtonNamed(string text) => OperationsConsole.All(_c.Form).OfType<Button>().First(b => b.Text.Contains(text));

    [Fact]
    public void Opening_Scheduled_Tasks_loads_its_tasks()
    {
        _c.OpenSection("Scheduled Tasks");
        _c.Until(() => TaskGrid().Rows.Count == 6);
    }

    // The page's own Refresh, clicked as a user does: the load ends with the security scan.
    void RefreshTemplates()
    {
        _c.Run(() =>
        {
            var refresh = OperationsConsole.All((Panel)_c.Member("_pnlTmplToolbar")!).OfType<Button>().First(b => b.Text.Contains("Refresh"));
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(refresh, new object[] { EventArgs.Empty });
        });
        _c.Until(() => ((Label)_c.Member("_lblTmplStatus")!).Text.Contains("with security warnings"));
    }

    [Fact]
    public void Templates_refresh_gives_a_published_template_its_security_findings()
    {
        RefreshTemplates();
        // LordalinUserAuth (published on LORDALIN-CA1) takes its subject from the request without manager approval.
        var status = _c.Run(() => ((DataGridView)_c.Member("_gridTemplates")!).Rows.Cast<DataGridViewRow>()
            .Single(r => (string)r.Cells["ShortName"].Value == "LordalinUserAuth").Cells["Status"]);
        Assert.Equal("🔴", _c.Run(() => status.Value));
        Assert.StartsWith("🔴 Subject is supplied by the requester with no CA Manager Approval", _c.Run(() => status.ToolTipText));
    }

    [Fact]
    public void Templates_refresh_counts_one_trial_refresh()
    {
        int used = AppSettings.GetTrialRefreshCount();
        RefreshTemplates();
        Assert.Equal(used + 1, AppSettings.GetTrialRefreshCount());
    }

    [Fact]
    public void Templates_publish_unpublish_and_accept_risk_stay_disabled_in_trial_after_the_licence_state_is_applied()
    {
        _c.Run(() => { _c.Member("ApplyLicenseState"); });
        foreach (var name in new[] { "_btnPublishTemplate", "_btnUnpublishTemplate", "_btnAcceptRisk" })
            Assert.False(_c.Run(() => ((Button)_c.Member(name)!).Enabled), name);
    }

    [Fact]
    public void A_CA_registry_value_click_opens_its_explanation_flyout()
    {
        AppSettings.SavePkiServer("reg9.lordalin.test", "Issuing CA");
        try
        {
            _c.Run(() => { _c.Member("OpenServerDetail", "reg9.lordalin.test", null!, "registry"); });
            object View() => ((System.Collections.IDictionary)_c.Member("_serverDetailViews")!)["CAs"]!;
            T Of<T>(string name) => (T)View().GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(View())!;
            _c.Until(() => ((System.Collections.IDictionary)_c.Member("_serverDetailViews")!).Contains("CAs") && Of<string>("inlineRegRole") == "CA"
                && Of<RichTextBox>("rtbRegPath").Text.Contains("reg9.lordalin.test — "));
            // Mono reads no remote registry (the page says so): the row is the one a read of the CertSvc key adds.
            _c.Run(() =>
            {
                var grid = Of<DataGridView>("dgvRegValues");
                grid.Rows.Add("CRLPeriod", "String", "Weeks");
                typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, grid.Rows.Count - 1) });
            });
            Assert.Equal("CRLPeriod", _c.Run(() => Of<Label>("lblRegFlyTitle").Text));
            Assert.True(_c.Run(() => Of<Panel>("pnlRegFlyout").Visible));
        }
        finally
        {
            // Back on the Operations tab, where the other tests click.
            _c.Run(() => ((TabControl)_c.Member("_tabs")!).SelectedIndex = 0);
            AppSettings.DeletePkiServer("reg9.lordalin.test");
        }
    }

    [Fact]
    public void Selecting_a_scheduled_task_enables_Manage_Task()
    {
        _c.OpenSection("Scheduled Tasks");
        _c.Until(() => TaskGrid().Rows.Count == 6);
        _c.Run(() => { var g = TaskGrid(); g.ClearSelection(); g.CurrentCell = g.Rows[2].Cells[0]; });
        Assert.True(_c.Run(() => ButtonNamed("Manage Task").Enabled));
    }

    [Fact]
    public void Acme_client_generate_is_refused_in_trial_with_the_full_licence_message()
    {
        int before = AcmeClientStore.Load().Count;
        _c.Run(() => { _c.Member("CreateAcmeClientAsync"); });
        lock (_c.Dialogs) Assert.Contains(_c.Dialogs, d => d.Contains("ACME client credentials require a full Lordalin license."));
        Assert.Equal(before, AcmeClientStore.Load().Count);
    }

    [Fact]
    public void Restart_CA_Service_stays_disabled_while_the_opt_in_is_off()
    {
        AuditService.SetAppKv("AllowCaServiceRestart", "0");
        _c.OpenSection("Scheduled Tasks");
        _c.OpenSection("Health View");
        Assert.False(_c.Run(() => ButtonNamed("Restart CA Service").Enabled));
    }

    [Fact]
    public void Health_warning_band_fills_the_toolbar_up_to_the_restart_button_after_each_resize()
    {
        _c.OpenSection("Health View");
        var gaps = _c.Run(() =>
        {
            var restart = ButtonNamed("Restart CA Service");
            var warn = (Label)_c.Member("_lblHealthWarn")!;
            int width = _c.Form.Width;
            var seen = new List<int>();
            foreach (var w in new[] { width + 120, width + 60 })
            {
                _c.Form.Width = w;
                Application.DoEvents();
                seen.Add(restart.Left - warn.Right);
            }
            _c.Form.Width = width;
            return seen;
        });
        Assert.Equal(new[] { 10, 10 }, gaps);
    }

    ListView Results() => OperationsConsole.All(_c.Form).OfType<ListView>().First(l => l.Columns.Cast<ColumnHeader>().Any(h => h.Text == "Serial Number"));

    void SearchAllCertificates(string commonName = "*")
    {
        _c.OpenSection("Cert Finder");
        _c.Run(() =>
        {
            var search = (Button)_c.Member("_btnCertSearch")!;
            var section = search.Parent!;
            while (section.Parent != null && !OperationsConsole.All(section).OfType<ListView>().Any()) section = section.Parent;
            OperationsConsole.All(section).OfType<TextBox>().First(t => t.Parent!.Controls.OfType<ComboBox>().Any(c => c.Text == "Common Name")).Text = commonName;
            search.PerformClick();
        });
        _c.Until(() => Results().Items.Count > 0);
    }

    [Fact]
    public void Cert_finder_export_stays_disabled_in_trial_after_a_search()
    {
        SearchAllCertificates();
        Assert.False(_c.Run(() => ButtonNamed("Export CSV").Enabled));
    }

    [Fact]
    public void Cert_finder_delete_goes_through_DeleteFromCaDb()
    {
        SearchAllCertificates();
        string target = _c.Run(() =>
        {
            var list = Results();
            var item = list.Items.Cast<ListViewItem>().First(i => i.Text == "LORDALIN-CA1");
            item.Selected = true;
            typeof(ContextMenuStrip).GetMethod("OnOpening", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(list.ContextMenuStrip, new object[] { new CancelEventArgs() });
            list.ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == "Delete from CA DB…").PerformClick();
            return $"RequestID={item.SubItems[1].Text}; CA=LORDALIN-CA1";
        });
        _c.Until(() => AuditService.LoadRecent(50, "DeleteFromCaDb").Any(r => r.Target == target && r.Success));
        Assert.DoesNotContain(AuditService.LoadRecent(50, "DeleteCertRow"), r => r.Target.Contains("LORDALIN-CA1"));
    }

    [Fact]
    public void Revoke_dialog_with_the_email_part_open_leaves_its_buttons_clear_of_the_body()
    {
        var settings = (UserSettings)_c.Member("_userSettings")!;
        (settings.SmtpMode, settings.SmtpServer, settings.SmtpFrom) = ("Relay", "127.0.0.1", "pki@lordalin.test");
        SearchAllCertificates();
        Form? Dialog() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Revoke Certificate");
        TextBox Body() => OperationsConsole.All(Dialog()!).OfType<TextBox>().First(t => t.Multiline);
        _c.HoldDialogs = true;
        try
        {
            _c.Form.BeginInvoke((Action)(() =>
            {
                var list = Results();
                list.Items.Cast<ListViewItem>().First(i => i.SubItems[i.SubItems.Count - 1].Text == "20").Selected = true;
                typeof(ContextMenuStrip).GetMethod("OnOpening", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .Invoke(list.ContextMenuStrip, new object[] { new CancelEventArgs() });
                list.ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == "Revoke Certificate…").PerformClick();
            }));
            // The Shown handler has sized the body (at least 164 px) with the e-mail part open.
            _c.Until(() => Dialog() != null && Body().Visible && Body().Height >= 164);
            var (body, buttons) = _c.Run(() => (Body().Bounds,
                OperationsConsole.All(Dialog()!).OfType<Panel>().First(p => p.Dock == DockStyle.Bottom).Bounds));
            Assert.True(body.Bottom <= buttons.Top, $"body {body} runs over the buttons {buttons}");
        }
        finally
        {
            _c.Run(() => { if (Dialog() is { } d) d.DialogResult = DialogResult.Cancel; });
            _c.HoldDialogs = false;
        }
    }

    // Runs SQL on the console's database; notAfter, when given, is bound as @na.
    static void Sql(string text, string? notAfter = null)
    {
        using var conn = AuditService.OpenLiveConnectionPublic();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = text;
        if (notAfter != null)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = "@na";
            p.Value = notAfter;
            cmd.Parameters.Add(p);
        }
        cmd.ExecuteNonQuery();
    }

    [Fact]
    public void Cert_finder_and_Review_CRL_read_the_synced_rows_of_their_status()
    {
        // NotAfter as the sync service stores it ("yyyy-MM-dd HH:mm:ss UTC"); 904 has expired.
        Sql("INSERT INTO CaCertSync (SourceCa, RequestId, SerialNumber, CommonName, NotAfter, RequestDisposition, RequestStatus, FirstSeenUtc, LastSyncedUtc) VALUES " +
            "('ca1.lordalin.test', 901, '0901', 'synced.lordalin.test', '2030-06-01 08:00:00 UTC', 20, 'Issued', '', ''), ('ca1.lordalin.test', 902, '0902', 'synced.lordalin.test', '2030-06-02 09:30:00 UTC', 21, 'Revoked', '', ''), " +
            "('ca1.lordalin.test', 903, '0903', 'synced.lordalin.test', '', 9, 'Pending', '', ''), ('ca1.lordalin.test', 904, '0904', 'synced.lordalin.test', '2020-01-01 00:00:00 UTC', 20, 'Issued', '', '')");
        AuditService.SetAppKv("CaDbSyncEnabled", "1");
        var status = (ComboBox)_c.Member("_cmbCertFinderStatus")!;
        string[] Rows() => _c.Run(() => Results().Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text).OrderBy(x => x).ToArray());
        try
        {
            // Active + Revoked, the status the page opens with: the issued and the revoked rows, not the pending one,
            // each under the name of the CA whose server keyed it.
            SearchAllCertificates("synced.lordalin.test");
            Assert.Equal(new[] { "LORDALIN-CA1|901", "LORDALIN-CA1|902", "LORDALIN-CA1|904" }, Rows());
            // Active Only drops the expired row.
            _c.Run(() => status.SelectedIndex = 1);
            SearchAllCertificates("synced.lordalin.test");
            Assert.Equal(new[] { "LORDALIN-CA1|901" }, Rows());
            // Review CRL's revoked map of LORDALIN-CA1 holds the revoked row the sync service keyed by its server, with its date.
            _c.OpenSection("Review CRL");
            var crls = (ListBox)_c.Member("_lstReviewCrls")!;
            _c.Until(() => crls.Items.Count > 0);
            _c.Run(() => crls.SelectedIndex = crls.Items.Cast<string>().ToList().FindIndex(l => l.StartsWith("LORDALIN-CA1")));
            _c.Until(() => _c.Member("_reviewCrlItem") != null);
            var load = _c.Run(() => (Task)_c.Member("LoadRevokedMapAsync", _c.Member("_reviewCrlItem")!)!);
            load.Wait();
            var map = (System.Collections.IDictionary)load.GetType().GetProperty("Result")!.GetValue(load)!;
            Assert.Equal(new[] { CrlInspector.NormalizeSerial("0902") }, map.Keys.Cast<string>().ToArray());
            Assert.Equal<DateTime?>(new DateTime(2030, 6, 2, 9, 30, 0, DateTimeKind.Utc).ToLocalTime(), (((DateTime? NotAfter, bool, bool))map[CrlInspector.NormalizeSerial("0902")]!).NotAfter);
        }
        finally
        {
            _c.Run(() => status.SelectedIndex = 0);
            AuditService.SetAppKv("CaDbSyncEnabled", "0");
            Sql("DELETE FROM CaCertSync WHERE CommonName = 'synced.lordalin.test'");
        }
    }

    [Fact]
    public void Review_CRL_record_dialog_shows_the_record_s_fields()
    {
        _c.OpenSection("Review CRL");
        var crls = (ListBox)_c.Member("_lstReviewCrls")!;
        _c.Until(() => crls.Items.Count > 0);
        _c.Run(() => crls.SelectedIndex = crls.Items.Cast<string>().ToList().FindIndex(l => l.StartsWith("LORDALIN-CA1")));
        _c.Until(() => _c.Member("_reviewCrlItem") != null);
        // The listed CRL is the shared directory's; the record shown is a revoked one of this console's CA.
        var serial = CaStore.Read("LORDALIN-CA1").Requests.First(r => r.Disposition == CaAuthority.DB_DISP_REVOKED).SerialNumber;
        _c.Run(() => { _c.Member("ShowCrlCertDetail", _c.Member("_reviewCrlItem")!, serial, null!); });
        _c.Until(() => { lock (_c.Dialogs) return _c.Dialogs.Any(d => d.Contains(serial) && d.Contains("Requester Name") && d.Contains("Certificate Template")); });
    }

    // A certificate of the template, valid for the given days, issued by the stand-in CA.
    static void Issue(string ca, string template, int days, string cn)
    {
        using (CaStore.Lock(ca))
        {
            var db = CaStore.Read(ca);
            db.Templates.First(t => t.Name == template).ValidityDays = days;
            using var key = System.Security.Cryptography.RSA.Create();
            key.KeySize = 2048;
            var csr = CaCrypto.CreateCsr(key, CaCrypto.EncodeName("CN=" + cn), new List<(string, bool, byte[])>());
            CaAuthority.Submit(db, Convert.ToBase64String(csr), "CertificateTemplate:" + template, @"LORDALIN\WS01$");
            CaStore.Save(db);
        }
    }

    [Fact]
    public void Fetch_expiring_certs_lists_each_CA_s_certificates_of_the_ticked_template_only()
    {
        Issue("LORDALIN-CA1", "Machine", 20, "eol-pc1.lordalin.test");
        Issue("LORDALIN-CA2", "Machine", 20, "eol-pc2.lordalin.test");
        Issue("LORDALIN-CA1", "User", 20, "eol-user1");
        AuditService.SetAppKv("CertExpiryTemplates", "Computer");
        _c.Run(() => { _c.Member("BtnFetchEol_Click", null!, EventArgs.Empty); });
        _c.Until(() => ((Label)_c.Member("lblEolStatus")!).Text.Contains("expiring within 60 days"));
        // The seeded Computer certificate (365 days) lies outside the window, the User one is not ticked.
        var rows = _c.Run(() => ((DataGridView)_c.Member("grid")!).Rows.Cast<DataGridViewRow>()
            .Select(r => $"{r.Cells["CA"].Value}|{r.Cells["Template"].Value}|{r.Cells["CommonName"].Value}")
            .OrderBy(x => x).ToList());
        Assert.Equal(new[] { "LORDALIN-CA1|Computer|eol-pc1.lordalin.test", "LORDALIN-CA2|Computer|eol-pc2.lordalin.test" }, rows);
    }

    [Fact]
    public void Fetch_expiring_certs_lists_synced_rows_under_their_CA_s_name_by_the_template_s_short_name()
    {
        // The sync service keys rows by the CA's server and stores the CA's own template value (Computer's is Machine).
        Sql("INSERT INTO CaCertSync (SourceCa, RequestId, SerialNumber, CommonName, NotAfter, Template, RequestDisposition, RequestStatus, FirstSeenUtc, LastSyncedUtc) VALUES " +
            "('ca2.lordalin.test', 905, '0905', 'eol-synced-pc', @na, 'Machine', 20, 'Issued', '', ''), ('ca2.lordalin.test', 906, '0906', 'eol-synced-user', @na, 'User', 20, 'Issued', '', '')",
            DateTime.UtcNow.AddDays(10).ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
        AuditService.SetAppKv("CaDbSyncEnabled", "1");
        AuditService.SetAppKv("CertExpiryTemplates", "Computer;User");
        try
        {
            _c.Run(() => { _c.Member("BtnFetchEol_Click", null!, EventArgs.Empty); });
            _c.Until(() => ((Label)_c.Member("lblEolStatus")!).Text.Contains("expiring within 60 days"));
            var rows = _c.Run(() => ((DataGridView)_c.Member("grid")!).Rows.Cast<DataGridViewRow>()
                .Select(r => $"{r.Cells["CA"].Value}|{r.Cells["Template"].Value}|{r.Cells["CommonName"].Value}")
                .Where(x => x.Contains("eol-synced")).OrderBy(x => x).ToList());
            Assert.Equal(new[] { "LORDALIN-CA2|Computer|eol-synced-pc", "LORDALIN-CA2|User|eol-synced-user" }, rows);
        }
        finally
        {
            AuditService.SetAppKv("CaDbSyncEnabled", "0");
            Sql("DELETE FROM CaCertSync WHERE CommonName LIKE 'eol-synced%'");
        }
    }

    [Fact]
    public void Backup_page_shows_the_saved_task_name_and_registers_it_in_the_task_folder()
    {
        var panel = (Panel)_c.Member("_backupTabPanel")!;
        _c.Run(() =>
        {
            var boxes = OperationsConsole.All(panel).OfType<TextBox>().ToList();
            Assert.Equal(OperationsConsole.BackupTaskName, boxes[0].Text);
            boxes[1].Text = "/tmp/backup.ps1";
            boxes[2].Text = "/tmp/backup";
            // The page is not on screen, so the click is raised as the button's own OnClick.
            var create = OperationsConsole.All(panel).OfType<Button>().First(b => b.Text == "Create Task");
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(create, new object[] { EventArgs.Empty });
        });
        // schtasks does not exist here: the create is audited as faulted, on the task's full path.
        _c.Until(() => AuditService.LoadRecent(50, "CreateLocalTask")
            .Any(r => r.Target == ScheduledTasksService.TaskFolder + OperationsConsole.BackupTaskName));
    }

    [Fact]
    public void Pending_request_of_a_computer_account_is_checked_against_its_directory_host()
    {
        // CA2$ is in the directory as ca2.lordalin.test; its pending request names another host.
        string id;
        using (CaStore.Lock("LORDALIN-CA1"))
        {
            var db = CaStore.Read("LORDALIN-CA1");
            using var key = System.Security.Cryptography.RSA.Create();
            key.KeySize = 2048;
            var csr = CaCrypto.CreateCsr(key, CaCrypto.EncodeName("CN=web9.lordalin.test"),
                new List<(string, bool, byte[])> { (CaCrypto.OidSan, false, CaCrypto.BuildSan(new[] { "dns:web9.lordalin.test" })) });
            id = CaAuthority.Submit(db, Convert.ToBase64String(csr), "CertificateTemplate:DomainController", @"LORDALIN\CA2$").RequestId.ToString();
            CaStore.Save(db);
        }
        var settings = (UserSettings)_c.Member("_userSettings")!;
        var domains = settings.AuthorizedDomains;
        settings.AuthorizedDomains = new List<string> { "lordalin.test" };
        try
        {
            var load = _c.Run(() => (Task)_c.Member("LoadPendingAsync")!);
            _c.Until(() => load.IsCompleted);
            var errors = _c.Run(() =>
            {
                var detail = ((System.Collections.IDictionary)_c.Member("_pendingDetails")!)[id]!;
                return ((List<string>)detail.GetType().GetProperty("Errors")!.GetValue(detail)!).ToList();
            });
            Assert.Contains(@"SAN doesn't match AD record for CA2$ (ca2.lordalin.test)", errors);
        }
        finally
        {
            settings.AuthorizedDomains = domains;
            using (CaStore.Lock("LORDALIN-CA1"))
            {
                var db = CaStore.Read("LORDALIN-CA1");
                CaAuthority.DenyPending(db, int.Parse(id));
                CaStore.Save(db);
            }
        }
    }

    [Fact]
    public void Cert_finder_detail_follows_the_selection_to_another_row_of_the_same_CA()
    {
        SearchAllCertificates();
        // As Ctrl+clicks do: a second row of the same CA is added to the selection, then the first one is taken out.
        string second = _c.Run(() =>
        {
            var rows = Results().Items.Cast<ListViewItem>().Where(i => i.Text == "LORDALIN-CA1").Take(2).ToArray();
            rows[0].Selected = true;
            rows[1].Selected = true;
            rows[0].Selected = false;
            return rows[1].SubItems[1].Text;
        });
        var shown = _c.Run(() => OperationsConsole.All(_c.Form).OfType<ListView>()
            .First(l => l.Columns.Count == 2 && l.Columns[0].Text == "Field").Items.Cast<ListViewItem>()
            .First(i => i.Text == "Request ID").SubItems[1].Text);
        Assert.Equal(second, shown);
    }

    [Fact]
    public void Cert_finder_full_detail_opens_a_collapsed_section_on_its_header_click()
    {
        SearchAllCertificates();
        var cert = _c.Run(() => ((ValueTuple<CertSearchResult, string, string, string>)Results().Items.Cast<ListViewItem>().First(i => i.Text == "LORDALIN-CA1").Tag!).Item1);
        var load = _c.Run(() => (Task)_c.Member("ShowCertDetailsAsync", cert)!);
        _c.Until(() => load.IsCompleted);
        var rows = _c.Run(() =>
        {
            var sections = (Panel)_c.Member("_pnlCertSections")!;
            var issuer = sections.Controls.OfType<Panel>().Select(p => p.Tag).First(t => t?.GetType().Name == "CertDetailSection"
                && ((Label)t.GetType().GetProperty("Header")!.GetValue(t)!).Text == "Issuer")!;
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(issuer.GetType().GetProperty("Header")!.GetValue(issuer), new object[] { EventArgs.Empty });
            return ((List<(Control lbl, Control val)>)issuer.GetType().GetProperty("Rows")!.GetValue(issuer)!)
                .Select(r => (r.lbl.Parent == sections && r.lbl.Visible) + " " + r.lbl.Text).ToList();
        });
        Assert.Equal(new[] { "True CA Name" }, rows);
    }
}

public class OperationsServicesTests
{
    [Fact]
    public void Health_data_carries_each_CA_s_CRL_expiry_after_publish()
    {
        var store = Path.Combine(Path.GetTempPath(), "lordalin-ca-" + Guid.NewGuid().ToString("N"));
        var before = Environment.GetEnvironmentVariable(CaStore.EnvStore);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable(CaStore.EnvStore, store);
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(bin.FullName, "stubs", "ca", "bin"))) bin = bin.Parent!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(bin.FullName, "stubs", "ca", "bin") + ":" + path);
        try
        {
            CaSeed.Run(true);   // publishes each CA's CRL (certutil -crl)
            var cas = new List<CaInfo>
            {
                new() { CAName = "LORDALIN-CA1", CAConfig = @"ca1.lordalin.test\LORDALIN-CA1", ServerName = "ca1.lordalin.test" },
                new() { CAName = "LORDALIN-CA2", CAConfig = @"ca2.lordalin.test\LORDALIN-CA2", ServerName = "ca2.lordalin.test" },
            };
            foreach (var h in HealthService.GetCAHealthData(cas))
            {
                var next = CaStore.Read(h.CAName).CrlNextUpdateUtc!.Value.ToLocalTime();
                Assert.True(h.CRLExpiry.HasValue, h.CAName);
                Assert.InRange((h.CRLExpiry!.Value - next).TotalMinutes, -1, 1);
                Assert.InRange(h.CRLDaysLeft, 6, 8);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable(CaStore.EnvStore, before);
            Environment.SetEnvironmentVariable("PATH", path);
            try { Directory.Delete(store, true); } catch { }
        }
    }

    [Fact]
    public void A_created_template_gets_a_registered_OID_and_is_listed()
    {
        var name = "OpsTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var model = new TemplateModel { Name = name, DisplayName = name };
        string configNC = LdapService.GetConfigNC();
        try
        {
            LdapService.CreateCertificateTemplate(model);
            var listed = LdapService.GetTemplateList().Single(t => t.ShortName == name);
            Assert.StartsWith("1.3.6.1.4.1.311.21.8.", listed.OID);
            Assert.Equal(2, listed.SchemaVersion);
            Assert.Equal(0x00020000, listed.GeneralFlags);
            Assert.Contains(listed.OID, LdapService.GetTemplateOids(configNC));
        }
        finally
        {
            // The shared stand-in directory is left as seeded: the template and its CN=OID object go.
            LdapService.DeleteCertificateTemplate(name, Array.Empty<string>());
            using var oids = new System.DirectoryServices.DirectoryEntry("LDAP://CN=OID,CN=Public Key Services,CN=Services," + configNC);
            using var s = new System.DirectoryServices.DirectorySearcher(oids, "(displayName=" + name + ")");
            foreach (System.DirectoryServices.SearchResult r in s.FindAll())
                using (var e = r.GetDirectoryEntry()) e.DeleteTree();
        }
    }
}

public class OperationsScheduledTaskWindowTests : IClassFixture<OperationsConsole>
{
    readonly OperationsConsole _c;
    public OperationsScheduledTaskWindowTests(OperationsConsole c) => _c = c;

    [Fact]
    public void Manage_Task_on_a_CA_task_shows_one_tab_per_CA_with_its_state_and_buttons()
    {
        // A schtasks first on PATH that lists the CA backup task on ca1 only and fails every other call.
        var bin = Path.Combine(Path.GetTempPath(), "lordalin-schtasks-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "schtasks"),
            "#!/bin/sh\ncase \"$*\" in *\"/S ca1.lordalin.test /FO CSV\"*) echo '\"CA1\",\"Backup CA\",\"N/A\",\"Ready\"';; *) exit 1;; esac\n");
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "schtasks"))!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        AuditService.SetAppKv("TaskNameBackupCa", "Backup CA");
        Form? Window() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.StartsWith("Scheduled Task Management"));
        try
        {
            _c.OpenSection("Scheduled Tasks");
            var grid = _c.Run(() => OperationsConsole.All(_c.Form).OfType<DataGridView>().First(g => g.Columns.Contains("Script")));
            _c.Until(() => grid.Rows.Count == 6);
            _c.Run(() =>
            {
                grid.ClearSelection();
                grid.CurrentCell = grid.Rows[0].Cells[0];
                OperationsConsole.All(_c.Form).OfType<Button>().First(b => b.Text.Contains("Manage Task")).PerformClick();
            });
            _c.Until(() => Window() != null && OperationsConsole.All(Window()!).OfType<TabControl>().Any());
            var tabs = _c.Run(() => OperationsConsole.All(Window()!).OfType<TabControl>().Single().TabPages.Cast<TabPage>()
                .Select(p => p.Text + "|" + OperationsConsole.All(p).OfType<Label>().Last().Text + "|"
                    + string.Join(",", OperationsConsole.All(p).OfType<Button>().Select(b => b.Text.Trim()))).ToArray());
            Assert.Equal(new[]
            {
                "LORDALIN-CA1|✔  Installed on ca1.lordalin.test|✎  Modify,🗑  Remove,▶  Run",
                "LORDALIN-CA2|✗  Not installed on ca2.lordalin.test|✚  Add Task",
            }, tabs);
        }
        finally
        {
            _c.Run(() => Window()?.Close());
            AuditService.SetAppKv("TaskNameBackupCa", "");
            Environment.SetEnvironmentVariable("PATH", path);
            try { Directory.Delete(bin, true); } catch { }
        }
    }

    // Manage Task on the CA backup task installed on ca1, with a schtasks first on PATH that lists it there,
    // answers the given cases as the real tool does and fails every other call; the test gets ca1's tab.
    void OnCa1BackupTask(string cases, Action<TabPage> test)
    {
        var bin = Path.Combine(Path.GetTempPath(), "lordalin-schtasks-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "schtasks"), "#!/bin/sh\ncase \"$*\" in *\"/S ca1.lordalin.test /FO CSV\"*) echo '\"CA1\",\"Backup CA\",\"N/A\",\"Ready\"';;\n"
            + cases + "\n*) exit 1;; esac\n");
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "schtasks"))!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        AuditService.SetAppKv("TaskNameBackupCa", "Backup CA");
        Form? Window() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.StartsWith("Scheduled Task Management"));
        try
        {
            _c.OpenSection("Scheduled Tasks");
            var grid = _c.Run(() => OperationsConsole.All(_c.Form).OfType<DataGridView>().First(g => g.Columns.Contains("Script")));
            _c.Until(() => grid.Rows.Count == 6);
            _c.Run(() =>
            {
                grid.ClearSelection();
                grid.CurrentCell = grid.Rows[0].Cells[0];
                OperationsConsole.All(_c.Form).OfType<Button>().First(b => b.Text.Contains("Manage Task")).PerformClick();
            });
            _c.Until(() => Window() != null && OperationsConsole.All(Window()!).OfType<TabControl>().Any());
            test(_c.Run(() => OperationsConsole.All(Window()!).OfType<TabControl>().Single().TabPages[0]));
        }
        finally
        {
            _c.HoldDialogs = false;
            _c.Run(() => Window()?.Close());
            AuditService.SetAppKv("TaskNameBackupCa", "");
            Environment.SetEnvironmentVariable("PATH", path);
            try { Directory.Delete(bin, true); } catch { }
        }
    }

    [Fact]
    public void Manage_Task_fills_the_installed_task_s_form_from_its_monthly_schedule()
    {
        // schtasks /Query /XML prints the task's definition: monthly, on the 15th.
        OnCa1BackupTask("*\"/TN Backup CA /XML\"*) echo '<Task xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><Triggers><CalendarTrigger>"
            + "<StartBoundary>2025-01-15T03:30:00</StartBoundary><ScheduleByMonth><DaysOfMonth><Day>15</Day></DaysOfMonth></ScheduleByMonth>"
            + "</CalendarTrigger></Triggers></Task>';;", page =>
        {
            string Schedule()
            {
                var dom = OperationsConsole.All(page).OfType<Label>().First(l => l.Text == "Day of Month:");
                return OperationsConsole.All(page).OfType<ComboBox>().First(c => c.Items.Contains("Monthly")).Text + " "
                    + dom.Parent!.Controls[dom.Parent.Controls.IndexOf(dom) + 1].Text;
            }
            _c.Until(() => Schedule() == "Monthly 15");
        });
    }

    [Fact]
    public void Run_on_a_CA_task_reports_the_failing_last_result_of_the_finished_run()
    {
        // schtasks lists Last Result only in its verbose (/V) list.
        OnCa1BackupTask("*\"/Run /S ca1.lordalin.test /TN Backup CA\"*) echo 'SUCCESS: Attempted to run the scheduled task \"Backup CA\".';;\n"
            + "*\"/TN Backup CA /FO LIST /V\"*) echo 'TaskName: \\Backup CA'; echo 'Status: Ready'; echo 'Last Result: 1';;\n"
            + "*\"/TN Backup CA /FO LIST\"*) echo 'TaskName: \\Backup CA'; echo 'Status: Ready';;", page =>
        {
            _c.Run(() => OperationsConsole.All(page).OfType<Button>().First(b => b.Text.Contains("Run")).PerformClick());
            AuditEntry? Ran() => AuditService.LoadRecent(50, "RunScheduledTask").FirstOrDefault(r => r.Target == "Backup CA");
            _c.Until(() => Ran() != null);
            Assert.Equal(("Server=ca1.lordalin.test; Result=1", false), (Ran()!.Details, Ran()!.Success));
        });
    }

    [Fact]
    public void Remove_that_schtasks_refuses_on_a_CA_is_audited_and_shown_as_failed()
    {
        OnCa1BackupTask("*\"/Delete /S ca1.lordalin.test /TN Backup CA /F\"*) echo 'ERROR: Access is denied.'; exit 1;;", page =>
        {
            // The scope prompt is answered "This CA only" here; the confirmation is answered Yes by the console's closer.
            _c.HoldDialogs = true;
            _c.Form.BeginInvoke(new Action(() => OperationsConsole.All(page).OfType<Button>().First(b => b.Text.Contains("Remove")).PerformClick()));
            Form? Scope() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Apply to…");
            _c.Until(() => Scope() != null);
            _c.Run(() => OperationsConsole.All(Scope()!).OfType<Button>().First(b => b.Text.StartsWith("This CA only")).PerformClick());
            _c.HoldDialogs = false;
            _c.Until(() => AuditService.LoadRecent(50, "RemoveTask").Any(r => r.Target == "Backup CA"));
            var removed = AuditService.LoadRecent(50, "RemoveTask").Single(r => r.Target == "Backup CA");
            Assert.Equal(("Server=ca1.lordalin.test; Failed: ERROR: Access is denied.", false), (removed.Details, removed.Success));
            Assert.Equal("✗ Remove failed on ca1.lordalin.test: ERROR: Access is denied.", _c.Run(() => OperationsConsole.All(page).OfType<Label>().Last().Text));
        });
    }
}
