using System.Data;
using System.Drawing;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Lordalin.Models;
using Lordalin.Services;
using Xunit;

namespace Lordalin.Tests;

/// <summary>
/// The console started as Program does (audit database in a temp folder, PIN set beforehand), its
/// message loop on its own STA thread; the tests reach the App Settings closure (AppSettingsSectionScope) through the
/// Application page's context and run the pages' handlers on the UI thread.
/// </summary>
public sealed class ConsoleFixture : IDisposable
{
    private const BindingFlags BF = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private const string Installation = @"SOFTWARE\Classes\CLSID\{B4F3A21C-8E9D-4C1A-A7E2-3D5F8C9B1E40}";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lordalin-general-" + Guid.NewGuid().ToString("N"));
    private readonly AppSettings _before;
    private readonly bool _darkBefore;
    private readonly Dictionary<string, object> _saved;
    private readonly Thread _ui;
    private Exception? _failure;
    private readonly ManualResetEventSlim _ready = new();
    private readonly ManualResetEventSlim _closed = new();
    public MainForm Form = null!;
    public object App = null!;

    public ConsoleFixture() : this(false) { }

    internal ConsoleFixture(bool dark)
    {
        Directory.CreateDirectory(_dir);
        _before = AppSettings.Load();
        _darkBefore = UserSettings.Load().DarkMode;
        AppSettings.GetLicenseStatus(AppSettings.GetOrCreateInstallationId(), "");
        using (var k = Registry.LocalMachine.OpenSubKey(Installation)!)
            _saved = k.GetValueNames().ToDictionary(n => n, n => k.GetValue(n)!);
        var ready = _ready;
        _ui = new Thread(() =>
        {
            try
            {
                StatisticsDocumentationTests.TakeOverWinForms();
                var s = AppSettings.Load();
                s.AuditDbPath = _dir;
                s.SetPin("24681357");
                s.Save();
                Program.EnsureEventSource();
                Program.EnsureAuditDatabase();
                Program.ApplyRetentionPolicy();
                var us = UserSettings.Load();
                us.DarkMode = dark;
                us.Save();
                Form = new MainForm();
                var poll = new System.Windows.Forms.Timer { Interval = 100 };
                poll.Tick += (_, _) => { if (Form.Text.Contains("lordalin.test")) { poll.Stop(); ready.Set(); } };
                poll.Start();
                Application.Run(Form);
            }
            catch (Exception ex) { _failure = ex; }
            ready.Set();
            _closed.Set();
        }) { IsBackground = true };
        _ui.SetApartmentState(ApartmentState.STA);
        _ui.Start();
        ready.Wait(TimeSpan.FromSeconds(90));
        if (_failure is not null) throw new Exception("Console start failed", _failure);
        App = Ui(() => Get(((Delegate)Get(Form, "_refreshAppLogFolder")!).Target!, "pageContext")!);
    }

    public T Ui<T>(Func<T> f) => (T)Form.Invoke(f);
    public void Ui(Action a) => Form.Invoke(a);

    /// <summary>Lets the UI thread run until the condition holds there.</summary>
    public bool WaitFor(Func<bool> cond, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (Ui(cond)) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    public static object? Get(object o, string name) =>
        o.GetType().GetField(name, BF)?.GetValue(o) ?? o.GetType().GetProperty(name, BF)?.GetValue(o);
    public static void Set(object o, string name, object? value) => o.GetType().GetField(name, BF)!.SetValue(o, value);
    public static object? Call(object o, string name, params object?[] args) =>
        o.GetType().GetMethods(BF).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o, args);
    public static void Click(Control c) => Call(c, "OnClick", EventArgs.Empty);

    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }

    public void Dispose()
    {
        try { Ui(() => Form.Close()); } catch { }
        _closed.Wait(TimeSpan.FromSeconds(30));
        _before.Save();
        var us = UserSettings.Load();
        us.DarkMode = _darkBefore;
        us.Save();
        using (var k = Registry.LocalMachine.CreateSubKey(Installation)!)
            foreach (var v in _saved) k.SetValue(v.Key, v.Value);
        AuditService.CloseConnections();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch { }
    }
}

/// <summary>App Settings › Application, Organisation, Doc Template, Email / SMTP; Logs.</summary>
public class AppSettingsGeneralTests : IClassFixture<ConsoleFixture>
{
    private readonly ConsoleFixture _c;
    public AppSettingsGeneralTests(ConsoleFixture c) => _c = c;

    private static object? Get(object o, string n) => ConsoleFixture.Get(o, n);

    [Fact]
    public void Load_versions_lists_the_versions_of_the_update_source_and_nothing_for_a_source_that_does_not_answer()
    {
        int port = FreePort();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        http.BeginGetContext(r =>
        {
            var ctx = http.EndGetContext(r);
            var body = Encoding.UTF8.GetBytes("{\"versions\":[{\"version\":\"1.0.0.0\",\"manifest\":\"1.0/manifest.json\"},{\"version\":\"1.2.0\",\"manifest\":\"1.2/manifest.json\"}]}");
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }, null);
        var combo = (ComboBox)Get(_c.App, "cmbVersionSelect")!;
        string[] Items() => combo.Items.Cast<object>().Select(o => o.ToString()!).ToArray();

        _c.Ui(() => { ((TextBox)Get(_c.App, "txtUpdateUrl")!).Text = $"http://127.0.0.1:{port}/"; ConsoleFixture.Call(_c.App, "BtnLoadVersions_Click", null, EventArgs.Empty); });
        Assert.True(_c.WaitFor(() => combo.Items.Count == 2 && ((Button)Get(_c.App, "btnLoadVersions")!).Enabled));
        Assert.Equal(new[] { "v1.2.0", "v1.0.0.0  ← current" }, _c.Ui(Items));
        Assert.True(_c.Ui(() => ((Button)Get(_c.App, "btnInstallVersion")!).Enabled));

        _c.Ui(() => { ((TextBox)Get(_c.App, "txtUpdateUrl")!).Text = $"http://127.0.0.1:{FreePort()}/"; ConsoleFixture.Call(_c.App, "BtnLoadVersions_Click", null, EventArgs.Empty); });
        Assert.True(_c.WaitFor(() => combo.Items.Count == 1));
        Assert.Equal("(no versions — channel URL required)", _c.Ui(() => combo.Items[0].ToString()));
        Assert.False(_c.Ui(() => ((Button)Get(_c.App, "btnInstallVersion")!).Enabled));
    }

    [Fact]
    public void Verbose_logging_switch_decides_whether_verbose_lines_reach_the_log_file()
    {
        var chk = (CheckBox)Get(_c.App, "chkVerboseLogging")!;
        string Marker(bool on)
        {
            string m = "verbose-probe-" + Guid.NewGuid().ToString("N");
            _c.Ui(() => chk.Checked = on);
            AppLogger.Verbose(m);
            return m;
        }
        string off = Marker(false), on = Marker(true);
        _c.Ui(() => chk.Checked = false);
        string log = string.Join("\n", Directory.GetFiles(AppLogger.EffectiveLogDir, "lordalin_*.log")
            .Select(f => { using var r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)); return r.ReadToEnd(); }));
        Assert.Contains(on, log);
        Assert.DoesNotContain(off, log);
    }

    [Fact]
    public void Email_settings_are_saved_and_reach_the_smtp_server_by_the_test_button_and_the_decline_mail()
    {
        using var smtp = new SmtpStub();
        var form = _c.Form;
        _c.Ui(() =>
        {
            ((ComboBox)Get(form, "_cmbSmtpMode")!).SelectedIndex = 1;   // Relay
            ((TextBox)Get(form, "_txtSmtpFrom")!).Text = "pki@lordalin.test";
            ((TextBox)Get(form, "_txtSmtpServer")!).Text = "127.0.0.1";
            ((TextBox)Get(form, "_txtSmtpPort")!).Text = smtp.Port.ToString();
            ((TextBox)Get(form, "_txtPkiTeamEmail")!).Text = "team@lordalin.test";
            FillDatabasePageInputs();
            ConsoleFixture.Call(_c.App, "BtnAppSave_Click", null, EventArgs.Empty);
        });
        var saved = _c.Ui(UserSettings.Load);
        Assert.Equal(("Relay", "127.0.0.1", smtp.Port, "pki@lordalin.test"), (saved.SmtpMode, saved.SmtpServer, saved.SmtpPort, saved.SmtpFrom));

        var send = _c.Ui(() => ConsoleFixture.All(form).OfType<Button>().First(b => b.Text == "Send Test"));
        _c.Ui(() => ConsoleFixture.Click(send));
        Assert.True(_c.WaitFor(() => send.Enabled && smtp.Mails.Count == 1));
        Assert.Equal(("pki@lordalin.test", "team@lordalin.test"), smtp.Mails[0]);

        _c.Ui(() => ConsoleFixture.Call(form, "SendDeclineEmail", "alice@lordalin.test", "Declined", "body"));
        Assert.Equal(("pki@lordalin.test", "alice@lordalin.test"), smtp.Mails[1]);
    }

    [Fact]
    public void Custom_subject_box_opens_the_test_subject_and_clearing_it_restores_the_default()
    {
        var sections = ((string, string, Panel)[])Get(_c.App, "innerSections")!;
        var page = sections.First(s => s.Item1 == "Email / SMTP").Item3;
        var box = _c.Ui(() => page.Controls.OfType<CheckBox>().First(b => b.Text == "Custom subject"));
        var subject = _c.Ui(() => (TextBox)page.Controls[page.Controls.IndexOf(box) - 1]);
        Assert.Equal((false, "Lordalin Test Email"), _c.Ui(() => (subject.Enabled, subject.Text)));
        _c.Ui(() => box.Checked = true);
        Assert.True(_c.Ui(() => subject.Enabled));
        _c.Ui(() => { subject.Text = "Quarterly relay check"; box.Checked = false; });
        Assert.Equal((false, "Lordalin Test Email"), _c.Ui(() => (subject.Enabled, subject.Text)));
    }

    [Fact]
    public void Organisation_name_and_logo_are_saved_to_the_database()
    {
        string logo = Path.Combine(Path.GetTempPath(), "lordalin-logo-" + Guid.NewGuid().ToString("N") + ".png");
        using (var bmp = new Bitmap(8, 8)) bmp.Save(logo);
        _c.Ui(() =>
        {
            ((TextBox)Get(_c.App, "txtOrgName")!).Text = "Lordalin Test Org";
            ConsoleFixture.Set(_c.App, "orgLogoStaged", logo);
            ConsoleFixture.Call(_c.App, "RefreshOrgLogoPreview");
            FillDatabasePageInputs();
            ConsoleFixture.Call(_c.App, "BtnAppSave_Click", null, EventArgs.Empty);
        });
        Assert.Equal("Lordalin Test Org", _c.Ui(() => AuditService.GetAppKv("OrgName", "")));
        Assert.Equal(File.ReadAllBytes(logo), _c.Ui(() => AuditService.GetAppBlob("OrgLogo").Data));
        Assert.Equal(Path.GetFileName(logo), _c.Ui(() => ((Label)Get(_c.App, "lblOrgLogoFile")!).Text));
        File.Delete(logo);
    }

    // A .docx whose app properties name the company "Contoso PKI".
    static string NewDocTemplate()
    {
        string docx = Path.Combine(Path.GetTempPath(), "lordalin-tpl-" + Guid.NewGuid().ToString("N") + ".docx");
        using (var zip = ZipFile.Open(docx, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("docProps/app.xml").Open()))
            w.Write("<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/extended-properties\"><Company>Contoso PKI</Company></Properties>");
        return docx;
    }

    [Fact]
    public void Doc_template_preview_shows_the_template_company_and_clear_returns_to_the_default()
    {
        string docx = NewDocTemplate();
        var customer = (Label)Get(_c.App, "lblMockCustomer")!;
        _c.Ui(() => { ConsoleFixture.Set(_c.App, "docTemplateStaged", docx); ConsoleFixture.Call(_c.App, "RefreshDtPreview"); });
        Assert.Equal("Contoso PKI", _c.Ui(() => customer.Text));
        _c.Ui(() => ConsoleFixture.Call(_c.App, "BtnDtClear_Click", null, EventArgs.Empty));
        Assert.Equal("Customer Organisation", _c.Ui(() => customer.Text));
        File.Delete(docx);
    }

    [Fact]
    public void Saved_logo_comes_back_under_its_own_name_at_the_next_start_and_a_cleared_one_stays_cleared()
    {
        string logo = Path.Combine(Path.GetTempPath(), "lordalin-logo-" + Guid.NewGuid().ToString("N") + ".png");
        using (var bmp = new Bitmap(8, 8)) bmp.Save(logo);
        // The Organisation page built again, as the console's start builds it, after each save.
        void SaveAndStart() { FillDatabasePageInputs(); ConsoleFixture.Call(_c.App, "BtnAppSave_Click", null, EventArgs.Empty); ConsoleFixture.Call(_c.Form, "BuildAppSettingsOrganisationPage", _c.App); }
        string FileLabel() => ((Label)Get(_c.App, "lblOrgLogoFile")!).Text;
        _c.Ui(() => { ConsoleFixture.Set(_c.App, "orgLogoStaged", logo); SaveAndStart(); SaveAndStart(); });
        Assert.Equal(Path.GetFileName(logo), _c.Ui(FileLabel));
        _c.Ui(() => { ConsoleFixture.Call(_c.App, "OnClearOrgLogoClick", null, EventArgs.Empty); SaveAndStart(); });
        Assert.Equal("(no logo selected)", _c.Ui(FileLabel));
        File.Delete(logo);
    }

    [Fact]
    public void Saved_doc_template_is_shown_again_at_the_next_start_by_its_page_and_the_organisation_notice_and_clear_removes_it()
    {
        string docx = NewDocTemplate();
        _c.Ui(() =>
        {
            ConsoleFixture.Set(_c.App, "docTemplateStaged", docx);
            FillDatabasePageInputs();
            ConsoleFixture.Call(_c.App, "BtnAppSave_Click", null, EventArgs.Empty);
            ConsoleFixture.Set(_c.App, "docTemplateStaged", "");
            ConsoleFixture.Call(_c.Form, "BuildAppSettingsDocTemplatePage", _c.App);
        });
        Assert.Equal(Path.GetFileName(docx), _c.Ui(() => ((Label)Get(_c.App, "lblDtFile")!).Text));
        // The Organisation page as built at start, shown: its notice names the template.
        var org = _c.Ui(() => (Panel)ConsoleFixture.Call(_c.Form, "BuildAppSettingsOrganisationPage", _c.App)!);
        _c.Ui(() => org.Visible = true);
        Assert.True(_c.Ui(() => ConsoleFixture.All(org).Any(c => c.Text == "✔  Template loaded: " + Path.GetFileName(docx))));
        _c.Ui(() => { ConsoleFixture.Call(_c.App, "BtnDtClear_Click", null, EventArgs.Empty); ConsoleFixture.Call(_c.App, "BtnAppSave_Click", null, EventArgs.Empty); });
        Assert.Null(_c.Ui(() => AuditService.GetAppBlob("DocTemplate").Data));
        File.Delete(docx);
    }

    [Fact]
    public void Organisation_page_has_a_card_that_opens_doc_template()
    {
        var sections = ((string, string, Panel)[])Get(_c.App, "innerSections")!;
        var org = sections.First(s => s.Item1 == "Organisation").Item3;
        _c.Ui(() => ConsoleFixture.Click(ConsoleFixture.All(org).OfType<Label>().First(l => l.Text == "Doc Template")));
        var crumbs = (Panel)Get(_c.App, "pnlBreadcrumb")!;
        Assert.Equal("Doc Template", _c.Ui(() => crumbs.Controls.Cast<Control>().Last().Text));
    }

    [Fact]
    public void Timing_spinners_sit_on_the_application_page_and_set_what_health_view_and_the_settings_lock_read()
    {
        NumericUpDown Num(string name) => (NumericUpDown)Get(_c.Form, name)!;
        Assert.Same(Get(_c.App, "scApp"), _c.Ui(() => Num("numHealthRefresh").Parent));
        _c.Ui(() => { Num("numHealthRefresh").Value = 45; Num("numLockout").Value = 12; Num("numEvtDays").Value = 30; });
        Assert.Equal((45, 12d, 30), _c.Ui(() => ((int)Get(_c.Form, "HealthAutoRefreshSeconds")!, ((TimeSpan)Get(_c.Form, "SettingsGracePeriod")!).TotalMinutes, (int)Get(_c.Form, "HealthEventsDays")!)));
        // Typed past the ranges the settings accept (1-240 minutes, 1-90 days) and left, as a user does:
        // the spinners stop at the edge, and what they show is what the settings lock and the CA events read.
        (string, double, string, int) Typed(string lockout, string days) => _c.Ui(() =>
        {
            Num("numLockout").Text = lockout; ConsoleFixture.Call(Num("numLockout"), "ValidateEditText");
            Num("numEvtDays").Text = days; ConsoleFixture.Call(Num("numEvtDays"), "ValidateEditText");
            return (Num("numLockout").Text, ((TimeSpan)Get(_c.Form, "SettingsGracePeriod")!).TotalMinutes, Num("numEvtDays").Text, (int)Get(_c.Form, "HealthEventsDays")!);
        });
        Assert.Equal(("240", 240d, "90", 90), Typed("500", "120"));
        Assert.Equal(("1", 1d, "1", 1), Typed("0", "0"));
    }

    [Fact]
    public void Activation_row_shows_the_trial_days_as_the_licence_refresh_writes_them()
    {
        string text = _c.Ui(() => ((Label)Get(_c.Form, "_lblAppSettingsActStatus")!).Text);
        Assert.StartsWith("⏱ 30-day evaluation — ", text);
    }

    [Fact]
    public void Logs_default_query_lists_an_event_logged_after_the_page_was_built()
    {
        // The Query button's search (_logsRefresh) holds the page's pickers and grid.
        var query = (Action)Get(_c.Form, "_logsRefresh")!;
        var dtpTo = (DateTimePicker)Captured(query.Target!, "dtpTo")!;
        var grid = (DataGridView)Captured(query.Target!, "grid")!;
        // The page was built at start: an event logged later lies after its "To" time.
        _c.Ui(() => dtpTo.Value = DateTime.Now.AddMinutes(-5));
        string target = "logs-probe-" + Guid.NewGuid().ToString("N");
        _c.Ui(() => AuditService.Log("LogsProbe", target, "made after the page was built"));
        _c.Ui(query);
        Assert.True(_c.Ui(() => grid.Rows.Cast<DataGridViewRow>().Any(r => r.Cells.Cast<DataGridViewCell>().Any(c => (c.Value?.ToString() ?? "") == target))));
    }

    // A variable captured by a closure, looked up through the closure's enclosing scopes.
    private static object? Captured(object closure, string name)
    {
        foreach (var f in closure.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (f.Name == name) return f.GetValue(closure);
            if (f.FieldType.Name.Contains("DisplayClass") && f.GetValue(closure) is { } outer && Captured(outer, name) is { } found) return found;
        }
        return null;
    }

    // BtnAppSave_Click reads the Database page's inputs too; they are given here
    // as plain controls where that page has not made them.
    private void FillDatabasePageInputs()
    {
        var form = _c.Form;
        if (Get(form, "_txtAuditDbSettings") is null) ConsoleFixture.Set(form, "_txtAuditDbSettings", new TextBox { Text = Path.GetDirectoryName(AuditService.DbPath)! });
        foreach (var (name, make) in new (string, Func<object>)[]
        {
            ("chkCaDbSync", () => new CheckBox()), ("txtSyncAccount", () => new TextBox()), ("chkSyncGmsa", () => new CheckBox()),
            ("numRetentionValue", () => new NumericUpDown()), ("cmbRetentionUnit", () => new ComboBox()),
            ("numArchiveDays", () => new NumericUpDown { Maximum = 10000, Value = 90 }), ("numCaLogWarn", () => new NumericUpDown()),
            ("cmbArchiveType", () => new ComboBox()), ("txtArcServer", () => new TextBox()), ("txtArcPort", () => new TextBox()),
            ("txtArcDb", () => new TextBox()), ("txtArcUser", () => new TextBox()), ("cmbArcAuthMode", () => new ComboBox()),
            ("txtArcPwd", () => new TextBox()),
        })
            if (Get(_c.App, name) is null) ConsoleFixture.Set(_c.App, name, make());
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>A plain SMTP listener on 127.0.0.1 (no STARTTLS) that keeps each mail's sender and first recipient.</summary>
    private sealed class SmtpStub : IDisposable
    {
        private readonly TcpListener _l = new(IPAddress.Loopback, 0);
        public readonly List<(string From, string To)> Mails = new();
        public int Port => ((IPEndPoint)_l.LocalEndpoint).Port;

        public SmtpStub()
        {
            _l.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using var c = _l.AcceptTcpClient();
                        using var s = c.GetStream();
                        var r = new StreamReader(s, Encoding.ASCII);
                        var w = new StreamWriter(s, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                        w.WriteLine("220 stub");
                        string from = "", to = "";
                        string? line;
                        while ((line = r.ReadLine()) != null)
                        {
                            string u = line.ToUpperInvariant();
                            if (u.StartsWith("EHLO")) { w.WriteLine("250-stub"); w.WriteLine("250 OK"); }
                            else if (u.StartsWith("MAIL FROM:")) { from = line.Substring(10).Trim(' ', '<', '>'); w.WriteLine("250 OK"); }
                            else if (u.StartsWith("RCPT TO:")) { if (to == "") to = line.Substring(8).Trim(' ', '<', '>'); w.WriteLine("250 OK"); }
                            else if (u == "DATA")
                            {
                                w.WriteLine("354 go");
                                while ((line = r.ReadLine()) != null && line != ".") { }
                                lock (Mails) Mails.Add((from, to));
                                w.WriteLine("250 OK");
                            }
                            else if (u == "QUIT") { w.WriteLine("221 bye"); break; }
                            else w.WriteLine(u.StartsWith("HELO") ? "250 OK" : "502 no");
                        }
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => _l.Stop();
    }
}

/// <summary>Dark mode switched on before the console starts.</summary>
public class DarkModeStartTests
{
    [Fact]
    public void Console_starts_dark_when_dark_mode_was_switched_on()
    {
        using var c = new ConsoleFixture(true);
        Assert.True(c.Ui(() => (bool)ConsoleFixture.Get(c.Form, "IsDarkMode")!));
        // The walk turns the light page backgrounds into the dark background colour.
        Assert.True(c.Ui(() => ConsoleFixture.All(c.Form).OfType<Panel>().Any(p => p.BackColor == Color.FromArgb(28, 28, 35))));
    }
}
