using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Lordalin.Models;
using Lordalin.Services;
using Xunit;

namespace Lordalin.Tests;

/// <summary>The Assessment Overview's Run Assessment, clicked as a user does, in a trial install.</summary>
public class OverviewAssessmentTests
{
    private const string Installation = @"SOFTWARE\Classes\CLSID\{B4F3A21C-8E9D-4C1A-A7E2-3D5F8C9B1E40}";

    [Fact]
    public void Run_Assessment_finishes_each_run_and_the_trial_cap_refuses_the_sixth()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lordalin-assess-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Exception? failure = null;
        var before = AppSettings.Load();
        AppSettings.GetLicenseStatus(AppSettings.GetOrCreateInstallationId(), "");
        // The trial scan count lives with the installation's values: they are put back afterwards.
        Dictionary<string, object> saved;
        using (var k = Registry.LocalMachine.OpenSubKey(Installation)!)
            saved = k.GetValueNames().ToDictionary(n => n, n => k.GetValue(n)!);
        var ui = new Thread(() =>
        {
            try
            {
                StatisticsDocumentationTests.TakeOverWinForms();
                // Mono's WindowsFormsSynchronizationContext posts to the first UI thread of the
                // process; this thread's awaits resume here instead, drained by Pump.
                SynchronizationContext.SetSynchronizationContext(Queue);
                var s = AppSettings.Load();
                s.AuditDbPath = dir;
                s.SetPin("24681357");
                s.Save();
                Program.EnsureAuditDatabase();
                AppSettings.SavePkiServer("ca1.lordalin.test", "Issuing CA");
                int start = AppSettings.GetTrialScanCount();
                Assert.True(start <= 2, "trial scans already used: " + start);

                using var form = new MainForm();
                form.Show();
                var until = DateTime.UtcNow.AddSeconds(60);
                while (!form.Text.Contains("lordalin.test") && DateTime.UtcNow < until) Pump(1);
                var tabs = All(form).OfType<TabControl>().First();
                tabs.SelectedIndex = 1;
                Pump(20);

                var run = Field<Button>(form, "_btnRunAssessment");
                var overlay = Field<Panel>(form, "_pnlAssessOverlay");
                for (int n = start + 1; n <= 6; n++)
                {
                    run.PerformClick();
                    until = DateTime.UtcNow.AddSeconds(40);
                    while (Field<bool>(form, "_assessmentRunning") && DateTime.UtcNow < until) Pump(1);
                    Pump(5);
                    Assert.False(Field<bool>(form, "_assessmentRunning"), $"run {n} still running: {Field<Label>(form, "_lblOvStatus").Text} / {Field<Label>(form, "_statusLabel").Text}");
                    Assert.False(overlay.Visible, $"overlay after run {n}");
                    Assert.NotEmpty(Field<System.Collections.IList>(form, "_overviewFindings"));
                    // Runs 1-4 leave Run enabled; the fifth uses the last trial scan and the sixth is refused.
                    Assert.Equal(Math.Min(n, 5), AppSettings.GetTrialScanCount());
                    Assert.Equal(n < 5, run.Enabled);
                }
                form.Close();
            }
            catch (Exception ex) { failure = ex; }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ui.Join();
        before.Save();
        using (var k = Registry.LocalMachine.CreateSubKey(Installation)!)
        {
            foreach (var n in k.GetValueNames().Where(n => !saved.ContainsKey(n))) k.DeleteValue(n);
            foreach (var v in saved) k.SetValue(v.Key, v.Value);
        }
        AuditService.CloseConnections();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(dir, true); } catch { }
        if (failure is not null) throw new Exception("Run Assessment failed", failure);
    }

    [Fact]
    public void Built_in_templates_of_the_directory_read_as_default_and_the_Lordalin_ones_as_custom()
    {
        var templates = LdapService.GetTemplateList().ToDictionary(t => t.ShortName);
        foreach (var name in new[] { "User", "Machine", "WebServer", "DomainController", "SubCA" })
            Assert.False(templates[name].IsCustomTemplate, name);
        Assert.True(templates["LordalinWebServer"].IsCustomTemplate);
        Assert.True(templates["LordalinUserAuth"].IsCustomTemplate);
    }

    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    private static readonly QueueContext Queue = new();

    private static void Pump(int ticks)
    {
        for (int i = 0; i < ticks; i++)
        {
            Application.DoEvents();
            if (SynchronizationContext.Current != Queue) SynchronizationContext.SetSynchronizationContext(Queue);
            while (Queue.Work.TryDequeue(out var w)) w.Item1(w.Item2);
            Thread.Sleep(25);
        }
    }

    private sealed class QueueContext : SynchronizationContext
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> Work = new();
        public override void Post(SendOrPostCallback d, object? state) => Work.Enqueue((d, state));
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
