using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Lordalin.Models;
using Lordalin.Services;
using Lordalin.Stubs.Ca;
using Xunit;

namespace Lordalin.Tests;

/// <summary>
/// The console's Statistics and Documentation tabs on the stand-in CAs (a seeded store in a temp folder,
/// its certutil first on PATH) and the stand-in directory. The form tests start MainForm as Program does
/// (audit database in a temp folder, PIN set beforehand) with the per-user settings moved aside.
/// </summary>
public class StatisticsDocumentationTests
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
    private const string Ca1 = "LORDALIN-CA1";
    private static readonly Color Increased = Color.FromArgb(224, 248, 224), Decreased = Color.FromArgb(255, 230, 230);

    [Fact]
    public void Issued_counts_are_keyed_by_display_name_for_version_1_names_and_version_2_oids() => WithCa(() =>
    {
        var ca = new CaInfo { CAName = Ca1, CAConfig = @"ca1.lordalin.test\" + Ca1 };
        var counts = AdcsService.GetCertCountsByTemplate(ca, "Active", LdapService.GetTemplateOIDMap());
        // certutil -view: "Machine", "WebServer", "User" (version 1, by name) and "<OID> LordalinWebServer".
        Assert.Equal(new[] { "Computer", "Lordalin Web Server", "User", "Web Server" }, counts.Keys.OrderBy(k => k));
        Assert.All(counts.Values, c => Assert.Equal(1, c));
    });

    [Fact]
    public void Template_name_search_finds_version_1_and_version_2_templates_on_the_CA() => WithCa(() =>
    {
        // The search the EoL fetch and Cert Finder run: a v1 template is kept by name, a v2+ one as "<OID> Name".
        var cas = new List<CaInfo> { new() { CAName = Ca1, CAConfig = @"ca1.lordalin.test\" + Ca1, ServerName = "ca1.lordalin.test" } };
        var templates = LdapService.GetTemplateList();
        int Found(string name) => CertSearchService.SearchAsync(cas, new List<SearchFilter> { new(SearchField.TemplateName, name, SearchConditional.And) },
            "Disposition=20", templates, null, CancellationToken.None).GetAwaiter().GetResult().Results.Count;
        Assert.Equal((1, 1), (Found("Computer"), Found("Lordalin Web Server")));
    });

    [Fact]
    public void Statistics_tab_shows_the_stored_run_and_the_fetch_colours_its_changes_against_it() => WithCa(() =>
        OnForm(() => AuditService.SaveStatisticsRun("Active", new[] { new StatisticsEntryRecord(Ca1, "Computer", 3) }), form =>
        {
            var grid = ShowStatistics(form);
            Assert.Equal(Decreased, Cell(grid, "Computer", Ca1).Style.BackColor);     // 3 stored, 1 now
            Assert.Equal(Increased, Cell(grid, "User", Ca1).Style.BackColor);         // absent, 1 now
        }));

    [Fact]
    public void Ignore_zero_issuance_refilters_the_grid_at_once() => WithCa(() => OnForm(null, form =>
    {
        var grid = ShowStatistics(form);
        Assert.NotNull(Row(grid, "Domain Controller"));                               // pending only: 0 issued
        Field<CheckBox>(form, "_chkAllTemplates").Checked = true;
        Assert.Null(Row(grid, "Domain Controller"));
        Assert.NotNull(Row(grid, "Computer"));
    }));

    [Fact]
    public void Revoked_ticked_in_Columns_gets_the_two_metrics_group_headers_and_a_sort_keeps_TOTAL_first_and_the_legend_last() => WithCa(() => OnForm(null, form =>
    {
        var grid = ShowStatistics(form);
        Tick(form, "_btnAddColumns", "Revoked");
        var groups = Field<List<(string Label, int StartCol, int EndCol)>>(form, "_statsHeaderGroups");
        Wait(() => groups.Count > 0);
        Assert.Equal(new[] { "TOTAL", "LORDALIN-CA1", "LORDALIN-CA2" }, groups.Select(g => g.Label));
        Assert.Contains(grid.Columns.Cast<DataGridViewColumn>(), c => c.HeaderText == "Revoked");

        grid.Sort(grid.Columns["CA_" + Ca1 + "_Active Issuance"], System.ComponentModel.ListSortDirection.Descending);
        Assert.Equal("TOTAL", grid.Rows[0].Cells[0].Value);
        Assert.All(grid.Rows.Cast<DataGridViewRow>().Skip(grid.Rows.Count - 4), r => Assert.Equal("LEGEND", r.Tag));
    }));

    [Fact]
    public void A_CA_unticked_in_CAs_leaves_the_grid() => WithCa(() => OnForm(null, form =>
    {
        var grid = ShowStatistics(form);
        Tick(form, "_btnAddCAs", "LORDALIN-CA2");
        Wait(() => grid.Columns["CA_LORDALIN-CA2_Active Issuance"] == null, 20);
        Assert.NotNull(grid.Columns["CA_" + Ca1 + "_Active Issuance"]);
    }));

    [Fact]
    public void Connect_binds_with_the_typed_account_and_only_then_sets_the_directory_override() => OnUiThread(() =>
    {
        var type = typeof(MainForm).GetNestedType("DomainCredentialDialog", Members)!;
        var dialog = Activator.CreateInstance(type)!;
        TextBox Box(string name, string text) { var t = new TextBox { Text = text }; type.GetField(name)!.SetValue(dialog, t); return t; }
        Box("txtDomain", "lordalin.test");
        Box("txtUser", @"LORDALIN\alice");
        var pass = Box("txtPass", "wrong-password");
        var error = new Label();
        using var dlg = new Form();
        type.GetField("lblError")!.SetValue(dialog, error);
        type.GetField("dlg")!.SetValue(dialog, dlg);
        type.GetField("btnConnect")!.SetValue(dialog, new Button());
        var connect = (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), dialog, type.GetMethod("OnConnectClick", Members)!);
        try
        {
            connect(null!, EventArgs.Empty);
            Assert.StartsWith("Connection failed", error.Text);
            Assert.Null(LdapService.OverrideCredential);

            pass.Text = "Lordalin-Test1";
            connect(null!, EventArgs.Empty);
            Assert.Equal(DialogResult.OK, dlg.DialogResult);
            Assert.Equal("lordalin.test", LdapService.OverrideDomain);
            Assert.Equal(@"LORDALIN\alice", LdapService.OverrideCredential!.UserName);
        }
        finally
        {
            LdapService.OverrideDomain = null;
            LdapService.OverrideCredential = null;
        }
    });

    [Fact]
    public void A_guide_exported_to_PDF_holds_the_page_text()
    {
        var pdf = Path.Combine(Path.GetTempPath(), "lordalin-guide-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            OnForm(null, form =>
            {
                // The Save dialog is answered as a user does; where the desktop has no viewer, its error box is closed.
                using var answer = AnswerDialogs("Save as PDF", pdf, "Export Error");
                Call(form, "DocExportPdf", "pki_security");
            });
            var text = Run("pdftotext", "\"" + pdf + "\" -");
            Assert.Contains("PKI Security Guide", text);
            Assert.Contains("Section 1 — Current Security State and Rebuild Procedures", text);
        }
        finally { File.Delete(pdf); }
    }

    [Fact]
    public void Saving_and_clearing_a_repository_link_each_write_an_audit_row() => OnForm(null, form =>
    {
        var (page, repo) = OpenSecurityGuide(form);
        repo.Text = "https://docs.lordalin.test/security-guide.pdf";
        All(page).OfType<Button>().First(b => b.Text == "💾").PerformClick();
        Wait(() => Actions().Contains("SaveDocRepoUrl"));
        All(page).OfType<Button>().First(b => b.Text == "✕" && b.Visible).PerformClick();
        Wait(() => Actions().Contains("ClearDocRepoUrl"));
        Assert.Equal("", repo.Text);

        static List<string?> Actions()
        {
            var logs = AuditService.GetLogs(50, 0, null, null);
            Assert.True(logs.ValidationPassed, logs.ErrorMessage);
            return logs.Events.Rows.Cast<System.Data.DataRow>().Select(r => r["Action"]?.ToString()).ToList();
        }
    });

    [Fact]
    public void A_guide_with_no_saved_link_shows_the_procedure_link_given_in_the_survey() =>
        OnForm(() => AuditService.CommitSurveyAnswers(new() { ["ir_plan_has_doc"] = "true", ["ir_plan_doc_link"] = "https://docs.lordalin.test/ir-plan.pdf" }), form =>
    {
        Assert.Equal("https://docs.lordalin.test/ir-plan.pdf", OpenSecurityGuide(form).repo.Text);
    });

    // Opens Documentation › Security Guide and returns the page with the guide's Repository box.
    static (TabPage page, TextBox repo) OpenSecurityGuide(Form form)
    {
        var tabs = All(form).OfType<TabControl>().First();
        tabs.SelectedIndex = 3;
        var page = tabs.SelectedTab!;
        Button? guide = null;
        Wait(() => (guide = All(page).OfType<Button>().FirstOrDefault(b => b.Text.Contains("Security Guide"))) != null);
        guide!.PerformClick();
        TextBox? repo = null;
        Wait(() => (repo = All(page).OfType<TextBox>().FirstOrDefault(t => t.Visible && t.Parent!.Controls.OfType<Label>().Any(l => l.Text == "Repository:"))) != null);
        return (page, repo!);
    }

    [Fact]
    public void The_findings_chart_of_a_Word_assessment_report_follows_the_chart_schema()
    {
        var path = Path.Combine(Path.GetTempPath(), "lordalin-report-" + Guid.NewGuid().ToString("N") + ".docx");
        var rows = new List<(string, string, string, string, string, string, string, string, string, string, string, string)>
        {
            ("Critical", "ESC", "ca1.lordalin.test", "Issuing CA", "Templates", "ESC1 template", "ESC1-001", "LDAP", "Enrollee supplies subject", "Remove the flag", "", ""),
            ("Good", "OCS", "ocsp1.lordalin.test", "OCSP", "OCSP", "Responder reachable", "OCS-001", "HTTP", "", "", "", ""),
        };
        try
        {
            ExportService.ExportAssessmentOverviewToDocx(path, rows, null, null, "Lordalin Test", null, null, null,
                "2026-12-13 10:00:00 UTC", "", null, true, null, null, "", "", "");
            using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(path, false);
            var chart = Assert.Single(doc.MainDocumentPart!.ChartParts);
            Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(chart).Select(e => e.Path?.XPath + ": " + e.Description));
        }
        finally { File.Delete(path); }
    }

    // ── helpers ─────────────────────────────────────────────────────────────

    private static DataGridView ShowStatistics(MainForm form)
    {
        // The tab fetches with the CA list and template map the form loads after its title.
        Wait(() => Field<Dictionary<string, string>>(form, "_oidMap").Count > 0);
        var tabs = All(form).OfType<TabControl>().First();
        tabs.SelectedIndex = 2;
        // The first visit fetches on its own and stores the run (both CAs) after building the grid.
        Wait(() => AuditService.LoadLastTwoStatisticsRuns("Active").Item1.Any(e => e.CaName == "LORDALIN-CA2"));
        return Field<DataGridView>(form, "_grid3");
    }

    private static DataGridViewRow? Row(DataGridView grid, string template) =>
        grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Equals(r.Cells[0].Value, template));

    private static DataGridViewCell Cell(DataGridView grid, string template, string ca) =>
        Row(grid, template)!.Cells["CA_" + ca + "_Active Issuance"];

    /// <summary>Opens a Statistics menu with its button and clicks one item, as the mouse does.</summary>
    private static void Tick(MainForm form, string button, string item)
    {
        Field<Button>(form, button).PerformClick();
        // Mono hands the keyboard to the open menu.
        var menu = (ToolStrip)typeof(Application).GetProperty("KeyboardCapture", Members)!.GetValue(null)!;
        menu.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
    }

    private static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Members)!.GetValue(o)!;

    private static object? Call(object o, string name, params object[] args) => o.GetType().GetMethod(name, Members)!.Invoke(o, args);

    private static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }

    private static void Pump(int times)
    {
        for (int i = 0; i < times; i++) { Application.DoEvents(); Thread.Sleep(25); }
    }

    private static void Wait(Func<bool> done, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The console did not get there in time.");
            Pump(1);
        }
    }

    private static string Run(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>Runs <paramref name="test"/> on an STA thread of its own, as the console's forms run.</summary>
    private static void OnUiThread(Action test)
    {
        Exception? failure = null;
        var ui = new Thread(() =>
        {
            try
            {
                TakeOverWinForms();
                test();
            }
            catch (Exception ex) { failure = ex is TargetInvocationException t ? t.InnerException! : ex; }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ui.Join();
        if (failure is not null) throw new Exception("Console test failed", failure);
    }

    /// <summary>
    /// Mono posts every form's awaits to the thread that first touched WinForms (the static invoke control of
    /// WindowsFormsSynchronizationContext), so a test thread that starts forms takes that control over first.
    /// </summary>
    /// <summary>
    /// Answers, from a timer on the calling UI thread (it ticks inside the dialogs' modal loops), the file dialog
    /// titled <paramref name="title"/> with <paramref name="file"/> (typed into its file name box, then Open/Save)
    /// and closes the dialogs titled <paramref name="close"/>, as a user would.
    /// </summary>
    internal static System.Windows.Forms.Timer AnswerDialogs(string title, string file, params string[] close)
    {
        // Mono's file dialog starts in the desktop folder when its last folder is gone, as a user's desktop it exists.
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        var timer = new System.Windows.Forms.Timer { Interval = 300 };
        timer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (f.Text == title && All(f).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown) is { } name)
                {
                    name.Text = file;
                    All(f).OfType<Button>().First(b => b.Text.Replace("&", "") is "Open" or "Save").PerformClick();
                }
                else if (f.Modal && (close.Contains(f.Text) || All(f).Any(c => close.Contains(c.Text)))) f.DialogResult = DialogResult.OK;
            }
        };
        timer.Start();
        return timer;
    }

    internal static void TakeOverWinForms()
    {
        var invoke = new Control();
        invoke.CreateControl();
        typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", Members)?.SetValue(null, invoke);
    }

    private static string RepoRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(d.FullName, "stubs", "ca", "bin"))) d = d.Parent!;
        return d.FullName;
    }

    /// <summary>Runs <paramref name="test"/> with a freshly seeded stand-in CA store and the stand-in certutil first on PATH.</summary>
    internal static void WithCa(Action test)
    {
        var store = Path.Combine(Path.GetTempPath(), "lordalin-ca-" + Guid.NewGuid().ToString("N"));
        var before = Environment.GetEnvironmentVariable(CaStore.EnvStore);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable(CaStore.EnvStore, store);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot(), "stubs", "ca", "bin") + ":" + path);
        try
        {
            CaSeed.Run(true);
            test();
        }
        finally
        {
            Environment.SetEnvironmentVariable(CaStore.EnvStore, before);
            Environment.SetEnvironmentVariable("PATH", path);
            try { Directory.Delete(store, true); } catch { }
        }
    }

    /// <summary>
    /// Starts MainForm after Program's startup steps (database in a temp folder, PIN set beforehand,
    /// <paramref name="seed"/> run on the new database) on an STA thread, runs <paramref name="test"/> on it,
    /// then puts back the settings, the per-user settings file and the installation's registry values.
    /// </summary>
    internal static void OnForm(Action? seed, Action<MainForm> test)
    {
        var dir = Path.Combine(Path.GetTempPath(), "lordalin-form-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var userFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrivaRia", "Lordalin", "usersettings.json");
        var userBackup = File.Exists(userFile) ? File.ReadAllBytes(userFile) : null;
        if (userBackup is not null) File.Delete(userFile);
        var before = AppSettings.Load();
        AppSettings.GetLicenseStatus(AppSettings.GetOrCreateInstallationId(), "");
        const string Installation = @"SOFTWARE\Classes\CLSID\{B4F3A21C-8E9D-4C1A-A7E2-3D5F8C9B1E40}";
        Dictionary<string, object> saved;
        using (var k = Registry.LocalMachine.OpenSubKey(Installation)!)
            saved = k.GetValueNames().ToDictionary(n => n, n => k.GetValue(n)!);
        Exception? failure = null;
        try
        {
            OnUiThread(() =>
            {
                var s = AppSettings.Load();
                s.AuditDbPath = dir;
                s.SetPin("24681357");
                s.Save();
                Program.EnsureEventSource();
                Program.EnsureAuditDatabase();
                Program.ApplyRetentionPolicy();
                AuditService.RegisterInstallation(typeof(Program).Assembly.GetName().Version?.ToString() ?? "");
                seed?.Invoke();
                using var form = new MainForm();
                form.Show();
                Wait(() => form.Text.Contains("lordalin.test"));
                test(form);
                form.Close();
            });
        }
        catch (Exception ex) { failure = ex; }
        before.Save();
        using (var k = Registry.LocalMachine.CreateSubKey(Installation)!)
        {
            // Values the test added (such as the trial scan count) go too.
            foreach (var n in k.GetValueNames().Where(n => !saved.ContainsKey(n))) k.DeleteValue(n);
            foreach (var v in saved) k.SetValue(v.Key, v.Value);
        }
        if (userBackup is not null) File.WriteAllBytes(userFile, userBackup);
        else if (File.Exists(userFile)) File.Delete(userFile);
        AuditService.CloseConnections();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(dir, true); } catch { }
        if (failure is not null) throw failure;
    }
}
