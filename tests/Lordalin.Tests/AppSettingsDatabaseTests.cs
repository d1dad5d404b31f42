using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Lordalin.Models;
using Lordalin.Services;
using Xunit;

namespace Lordalin.Tests;

/// <summary>
/// App Settings › Database (live database, CA DB sync service, retention and archive) and Data ›
/// Data Locations, run on the console as Program starts it, through the handlers the pages wire.
/// </summary>
public class AppSettingsDatabaseTests : IClassFixture<AppSettingsDatabaseTests.ConsoleFixture>
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static object? F(object o, string name) => o.GetType().GetField(name, Any)!.GetValue(o);
    private static T F<T>(object o, string name) => (T)F(o, name)!;
    private static void SetF(object o, string name, object? v) => o.GetType().GetField(name, Any)!.SetValue(o, v);
    private static object? Call(object o, string name, params object?[] args) => o.GetType().GetMethod(name, Any)!.Invoke(o, args);

    private static void Until(Func<bool> done, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(25); }
    }

    private readonly ConsoleFixture _console;
    public AppSettingsDatabaseTests(ConsoleFixture console) => _console = console;
    private void OnConsole(Action<MainForm, object, string> job) => _console.Run(job);

    /// <summary>
    /// One console for the class: MainForm started after Program's startup steps (PIN set
    /// beforehand, audit database and log folder in a temp folder) on its own UI thread, which
    /// runs each test's job with the App Settings scope (AppSettingsSectionScope) the section builder made. The
    /// installation's registry values are put back at the end.
    /// </summary>
    public sealed class ConsoleFixture : IDisposable
    {
        private const string Installation = @"SOFTWARE\Classes\CLSID\{B4F3A21C-8E9D-4C1A-A7E2-3D5F8C9B1E40}";
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "lordalin-dbpage-" + Guid.NewGuid().ToString("N"));
        private readonly AppSettings _before = AppSettings.Load();
        private readonly Dictionary<string, object> _saved;
        private MainForm? _form;
        private object? _app;

        private readonly System.Collections.Concurrent.BlockingCollection<Action?> _jobs = new();
        private readonly Thread _ui;

        public ConsoleFixture()
        {
            Directory.CreateDirectory(_dir);
            AppSettings.GetLicenseStatus(AppSettings.GetOrCreateInstallationId(), "");
            using (var k = Registry.LocalMachine.OpenSubKey(Installation)!)
                _saved = k.GetValueNames().ToDictionary(n => n, n => k.GetValue(n)!);
            _ui = new Thread(() =>
            {
                StatisticsDocumentationTests.TakeOverWinForms();
                while (true)
                {
                    if (_jobs.TryTake(out var job, 20)) { if (job is null) break; job(); }
                    Application.DoEvents();
                }
            });
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.Start();
            OnUi(() =>
            {
                var s = AppSettings.Load();
                s.AuditDbPath = _dir;
                s.AuditLiveDbType = "SQLite";
                s.SetPin("24681357");
                s.Save();
                Program.EnsureAuditDatabase();
                AuditService.SetAppKv("LogPath", Path.Combine(_dir, "logs"));
                var form = new MainForm();
                form.Show();
                Until(() => form.Text.Contains("lordalin.test"), 60);
                _app = F(F<Delegate>(form, "_navigateToAppInnerSection").Target!, "app")!;
                _form = form;
            });
        }

        private void OnUi(Action job)
        {
            Exception? failure = null;
            using var done = new ManualResetEventSlim();
            _jobs.Add(() => { try { job(); } catch (Exception ex) { failure = ex; } done.Set(); });
            done.Wait();
            if (failure is not null) throw new Exception("Console job failed", failure);
        }

        public void Run(Action<MainForm, object, string> job)
        {
            if (_form is null) throw new InvalidOperationException("The console did not start.");
            OnUi(() => job(_form, _app!, _dir));
        }

        public void Dispose()
        {
            if (_form is not null) OnUi(() => _form.Close());
            _jobs.Add(null);
            _ui.Join();
            _before.Save();
            using (var k = Registry.LocalMachine.CreateSubKey(Installation)!)
                foreach (var v in _saved) k.SetValue(v.Key, v.Value);
            AuditService.CloseConnections();
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            AppLogger.Configure("", false);
            try { Directory.Delete(_dir, true); } catch { }
        }
    }

    [Fact]
    public void Database_use_as_primary_copies_the_sqlite_rows_into_postgresql_and_saves_the_connection()
    {
        var cs = Environment.GetEnvironmentVariable("LORDALIN_TEST_PG");
        if (string.IsNullOrEmpty(cs)) return;
        var pg = new Npgsql.NpgsqlConnectionStringBuilder(cs);
        const string Db = "lordalin_dbpage_test";
        using (var c = new Npgsql.NpgsqlConnection(cs))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "DROP DATABASE IF EXISTS " + Db + " WITH (FORCE)";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "CREATE DATABASE " + Db;
            cmd.ExecuteNonQuery();
        }
        OnConsole((form, app, _) =>
        {
            AuditService.Log("DbPageTest", "Lordalin", "written before the switch", true);
            F<ComboBox>(app, "cmbLiveDbType").SelectedIndex = 3;
            F<TextBox>(app, "txtLiveServer").Text = pg.Host;
            F<TextBox>(app, "txtLivePort").Text = pg.Port.ToString();
            F<TextBox>(app, "txtLiveDb").Text = Db;
            F<TextBox>(app, "txtLiveUser").Text = pg.Username;
            F<TextBox>(app, "txtLivePwd").Text = pg.Password;
            F<CheckBox>(app, "chkLiveRequireTls").Checked = false;
            // The copy is confirmed; the restart that follows is declined (the step before it).
            var answer = new System.Windows.Forms.Timer { Interval = 200 };
            answer.Tick += (_, _) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Modal).ToList())
                    f.DialogResult = All(f).Any(c => c.Text.Contains("Proceed?")) ? DialogResult.Yes : DialogResult.No;
            };
            answer.Start();
            var cb = F<List<(string, CheckBox)>>(app, "primaryCheckboxes")[3].Item2;
            var status = cb.Parent.Controls.OfType<TextBox>().First();
            cb.Checked = true;
            Until(() => status.Text.StartsWith("Done."), 90);
            answer.Stop();
            Assert.StartsWith("Done. PostgreSQL is now the primary database.", status.Text);
            var saved = AppSettings.Load();
            Assert.Equal(("PostgreSQL", pg.Host, Db), (saved.AuditLiveDbType, saved.AuditLiveDbServer, saved.AuditLiveDbName));
            Assert.False(saved.AuditLivePostgresTls);
        });
        var target = new Npgsql.NpgsqlConnectionStringBuilder(cs) { Database = Db };
        using var conn = new Npgsql.NpgsqlConnection(target.ConnectionString);
        conn.Open();
        using var q = conn.CreateCommand();
        q.CommandText = "SELECT COUNT(*) FROM auditlog WHERE action = 'DbPageTest'";
        Assert.Equal(1L, Convert.ToInt64(q.ExecuteScalar()));
    }

    [Fact]
    public void Database_save_stores_retention_archive_and_sync_values_that_the_page_reads_back()
    {
        OnConsole((form, app, _) =>
        {
            // Save & Apply also reads the Application, Organisation, Email and Pending pages'
            // inputs; plain controls stand in for the ones those pages have not created.
            foreach (var owner in new object[] { app, form })
                foreach (var name in new[] { "chkVerboseLogging", "chkDebugMode", "chkAutoUpdate", "txtUpdateUrl", "txtOrgName", "txtOrgCountry",
                                             "txtOrgProvince", "txtOrgCity", "_txtDomains", "_txtOuPattern", "_cmbRitmSubjectField", "_cmbSmtpMode",
                                             "_txtSmtpFrom", "_txtSmtpServer", "_txtSmtpPort", "_txtSmtpUser", "_txtSmtpPassword", "_chkSmtpTls",
                                             "_txtPkiTeamEmail", "_txtCcCertActions" })
                {
                    var field = owner.GetType().GetField(name, Any);
                    if (field != null && field.GetValue(owner) == null) field.SetValue(owner, Activator.CreateInstance(field.FieldType));
                }
            F<NumericUpDown>(app, "numRetentionValue").Value = 30;
            F<ComboBox>(app, "cmbRetentionUnit").SelectedIndex = 0;
            F<NumericUpDown>(app, "numArchiveDays").Value = 45;
            F<NumericUpDown>(app, "numCaLogWarn").Value = 500;
            F<ComboBox>(app, "cmbArchiveType").SelectedIndex = 3;
            F<TextBox>(app, "txtArcServer").Text = "127.0.0.1";
            F<TextBox>(app, "txtArcPort").Text = "5432";
            F<TextBox>(app, "txtArcDb").Text = "lordalin_archive";
            F<CheckBox>(app, "chkCaDbSync").Checked = true;
            F<TextBox>(app, "txtSyncAccount").Text = @"LORDALIN\svc-sync";
            F<CheckBox>(app, "chkSyncGmsa").Checked = true;
            Call(app, "BtnAppSave_Click", null, EventArgs.Empty);

            // The next start: a new page scope built by the same builder reads the stored values.
            var again = Activator.CreateInstance(app.GetType())!;
            SetF(again, "gjy", F(app, "gjy"));
            SetF(again, "parentScope", F(app, "parentScope"));
            Call(form, "BuildAppSettingsDatabasePage", again);
            Assert.Equal((30m, 0, 45m, 500m), (F<NumericUpDown>(again, "numRetentionValue").Value, F<ComboBox>(again, "cmbRetentionUnit").SelectedIndex,
                                                F<NumericUpDown>(again, "numArchiveDays").Value, F<NumericUpDown>(again, "numCaLogWarn").Value));
            Assert.Equal((3, "127.0.0.1", "5432", "lordalin_archive"), (F<ComboBox>(again, "cmbArchiveType").SelectedIndex, F<TextBox>(again, "txtArcServer").Text,
                                                                          F<TextBox>(again, "txtArcPort").Text, F<TextBox>(again, "txtArcDb").Text));
            Assert.True(F<CheckBox>(again, "chkCaDbSync").Checked);
            Assert.True(F<CheckBox>(again, "chkSyncGmsa").Checked);
            Assert.Equal(@"LORDALIN\svc-sync", F<TextBox>(again, "txtSyncAccount").Text);
        });
    }

    [Fact]
    public void Database_archive_test_connects_to_the_archive_server()
    {
        var cs = Environment.GetEnvironmentVariable("LORDALIN_TEST_PG");
        if (string.IsNullOrEmpty(cs)) return;
        var pg = new Npgsql.NpgsqlConnectionStringBuilder(cs);
        OnConsole((form, app, _) =>
        {
            F<ComboBox>(app, "cmbArchiveType").SelectedIndex = 3;
            F<TextBox>(app, "txtArcServer").Text = pg.Host;
            F<TextBox>(app, "txtArcPort").Text = pg.Port.ToString();
            F<TextBox>(app, "txtArcDb").Text = pg.Database;
            F<TextBox>(app, "txtArcUser").Text = pg.Username;
            F<TextBox>(app, "txtArcPwd").Text = pg.Password;
            var result = F<Label>(app, "lblArcTestResult");
            Call(app, "BtnArcTest_Click", null, EventArgs.Empty);
            Until(() => result.Text != "Testing…");
            Assert.Equal("✔ Connected successfully", result.Text);
        });
    }

    [Fact]
    public void Ca_db_sync_enable_service_reaches_the_service_install_and_reports_its_failure()
    {
        OnConsole((form, app, _) =>
        {
            F<TextBox>(app, "txtSyncAccount").Text = @"LORDALIN\svc-sync";
            F<TextBox>(app, "txtSyncPassword").Text = "Lordalin-Test1";
            var sync = F<Panel>(app, "scDbSync");
            var enable = sync.Controls.OfType<Button>().First(b => b.Text.Contains("Enable Service"));
            var status = sync.Controls.OfType<Label>().Last();
            typeof(Button).GetMethod("OnClick", Any)!.Invoke(enable, new object[] { EventArgs.Empty });
            // InstallService (sc.exe, Windows only) fails here: the status turns red and no
            // owner is recorded.
            Until(() => status.ForeColor == Color.FromArgb(160, 30, 30));
            Assert.Equal(Color.FromArgb(160, 30, 30), status.ForeColor);
            Assert.Equal("", AuditService.GetAppKv("CaSyncServiceOwner", ""));
        });
    }

    [Fact]
    public void Data_locations_move_row_moves_the_log_files_and_the_logger_writes_there()
    {
        OnConsole((form, app, dir) =>
        {
            string logs = Path.Combine(dir, "logs"), first = Path.Combine(dir, "moved1"), second = Path.Combine(dir, "moved2");
            AppLogger.Configure(logs, false);
            AppLogger.Info("written before the move");
            // The page lays out its rows when it shows: App Settings unlocked, Data Locations open.
            SetF(form, "_settingsUnlocked", true);
            SetF(form, "_settingsUnlockedAt", DateTime.Now);
            F<Panel>(form, "pnlLocked").Visible = false;
            F<Panel>(form, "pnlUnlocked").Visible = true;
            All(form).OfType<TabControl>().First().SelectedIndex = 5;
            Until(() => false, 1);
            F<Action<string>>(form, "_navigateToAppInnerSection")("Data Locations");
            Until(() => F<Panel>(app, "pnlDataLocInner").Controls.OfType<TextBox>().Any(), 5);
            var row = F<Panel>(app, "pnlDataLocInner").Controls.OfType<TextBox>().First();
            Assert.Equal(logs, row.Text);
            // What the row's Move… runs with the folder chosen in its dialog, twice.
            Call(app, "MoveLogDirectory", first, row);
            Call(app, "MoveLogDirectory", second, row);
            AppLogger.Info("written after the move");
            Assert.Empty(Directory.GetFiles(logs, "lordalin_*.log"));
            Assert.Empty(Directory.GetFiles(first, "lordalin_*.log"));
            var log = Assert.Single(Directory.GetFiles(second, "lordalin_*.log"));
            Assert.Contains("written before the move", File.ReadAllText(log));
            Assert.Contains("written after the move", File.ReadAllText(log));
            Assert.Equal((second, second), (row.Text, AuditService.GetAppKv("LogPath", "")));
        });
    }

    private static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }
}

