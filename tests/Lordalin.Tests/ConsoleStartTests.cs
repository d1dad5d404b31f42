using System.Windows.Forms;
using System.Diagnostics;
using Lordalin.Models;
using Lordalin.Services;
using Xunit;

namespace Lordalin.Tests;

public class ConsoleStartTests
{
    [Fact]
    public void MainForm_started_as_Program_does_opens_each_tab_on_its_page()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lordalin-start-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Exception? failure = null;
        var before = AppSettings.Load();
        // The installation id and its trial date exist before the form's threads read them.
        AppSettings.GetLicenseStatus(AppSettings.GetOrCreateInstallationId(), "");
        var ui = new Thread(() =>
        {
            try
            {
                StatisticsDocumentationTests.TakeOverWinForms();
                // The first-run PIN dialog is answered beforehand through the program's own settings.
                var s = AppSettings.Load();
                s.AuditDbPath = dir;
                s.SetPin("24681357");
                s.Save();

                // Program.Main's startup steps, in its order.
                Program.EnsureEventSource();
                Program.EnsureAuditDatabase();
                Program.ApplyRetentionPolicy();
                AuditService.RegisterInstallation(typeof(Program).Assembly.GetName().Version?.ToString() ?? "");
                AppSettings.EnsureUpdateSourceUrl();
                ProvisioningImport.ApplyIfPresent();
                Assert.Equal(Path.Combine(dir, "lordalin.db"), AuditService.DbPath);

                using var form = new MainForm();
                form.Show();
                var until = DateTime.UtcNow.AddSeconds(60);
                while (!form.Text.Contains("lordalin.test") && DateTime.UtcNow < until)
                { Application.DoEvents(); Thread.Sleep(50); }
                Assert.Equal("Lordalin — lordalin.test", form.Text);
                Assert.Contains(All(form), c => c.Visible && c.Text.StartsWith("30-day evaluation"));

                var tabs = All(form).OfType<TabControl>().First();
                var names = new[] { "Operations", "Assessment", "Statistics", "Documentation", "Shortcuts", "Settings" };
                Assert.Equal(names.Length, tabs.TabPages.Count);
                for (int i = 0; i < names.Length; i++)
                {
                    tabs.SelectedIndex = i;
                    for (int k = 0; k < 20; k++) { Application.DoEvents(); Thread.Sleep(25); }
                    var page = tabs.SelectedTab!;
                    Assert.Contains(names[i], page.Text);
                    Assert.True(page.Visible, names[i]);
                    Assert.Contains(All(page), c => c.Visible && c.Width > 0 && c.Height > 0 && c is not TabPage);
                }
                form.Close();
            }
            catch (Exception ex) { failure = ex; }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ui.Join();
        before.Save();
        AuditService.CloseConnections();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(dir, true); } catch { }
        if (failure is not null) throw new Exception("Console start failed", failure);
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

/// <summary>Each command-line mode runs Lordalin.exe under mono with its own registry and HOME.</summary>
public class CommandLineModeTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "lordalin-mode-" + Guid.NewGuid().ToString("N"));
    private string Reg  => Path.Combine(_root, "reg");
    private string Home => Path.Combine(_root, "home");
    private string Exe  => Path.Combine(AppContext.BaseDirectory, "Lordalin.exe");
    private string KeyDir => Path.Combine(Reg, "LocalMachine", "software", "brivaria", "lordalin");
    private string AppData => Path.Combine(Home, ".config", "BrivaRia", "Lordalin");

    public CommandLineModeTests()
    {
        // An installed console: its HKLM key (Mono's file registry) and its per-user folder.
        Directory.CreateDirectory(KeyDir);
        File.WriteAllText(Path.Combine(KeyDir, "values.xml"),
            "<values>\n<value name=\"_SetupPwd\" type=\"string\">s3cret</value>\n</values>\n");
        Directory.CreateDirectory(AppData);
        File.WriteAllText(Path.Combine(AppData, "usersettings.json"), "{}");
        // Windows' HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid, from this machine's systemd machine id.
        var crypto = Path.Combine(Reg, "LocalMachine", "software", "microsoft", "cryptography");
        Directory.CreateDirectory(crypto);
        File.WriteAllText(Path.Combine(crypto, "values.xml"), "<values>\n<value name=\"MachineGuid\" type=\"string\">"
            + new Guid(File.ReadAllText("/etc/machine-id").Trim()) + "</value>\n</values>\n");
    }

    public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

    private Process Start(string file, string args, string? stdin = null, params (string, string)[] env)
    {
        var psi = new ProcessStartInfo(file, args)
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Reg;
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        foreach (var (k, v) in env) psi.EnvironmentVariables[k] = v;
        var p = Process.Start(psi)!;
        p.StandardInput.Write(stdin ?? "");
        p.StandardInput.Close();
        return p;
    }

    private static string Finish(Process p, int seconds = 120)
    {
        var output = p.StandardOutput.ReadToEndAsync();
        var error  = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(seconds * 1000))
        {
            try { p.Kill(); } catch { }
            Assert.Fail($"{p.StartInfo.FileName} {p.StartInfo.Arguments} did not exit: {error.Result}");
        }
        return output.Result;
    }

    [Fact]
    public void Reset_removes_the_key_and_the_user_folder()
    {
        Finish(Start("mono", $"\"{Exe}\" --reset"));
        Assert.False(Directory.Exists(KeyDir));
        Assert.False(Directory.Exists(AppData));
    }

    [Fact]
    public void Setup_permissions_creates_the_keys_and_event_source_and_encrypts_the_setup_password()
    {
        var evt = Path.Combine(_root, "eventlog");
        Finish(Start("mono", $"\"{Exe}\" --setup-permissions", null, ("MONO_EVENTLOG_TYPE", "local:" + evt)));
        Assert.True(Directory.Exists(Path.Combine(evt, "Application", "Lordalin")));
        Assert.True(Directory.Exists(Path.Combine(Reg, "LocalMachine", "software", "classes", "clsid")));
        var values = File.ReadAllText(Path.Combine(KeyDir, "values.xml"));
        Assert.DoesNotContain("_SetupPwd", values);
        Assert.DoesNotContain("s3cret", values);
        Assert.Contains("AuditLiveDbPasswordEnc", values);
    }

    [Fact]
    public void Uninstall_confirmed_on_its_form_removes_the_key_user_folder_and_program_data()
    {
        // ProgramData is /usr/share on Mono: the run gets its own, bound over it in a private mount namespace.
        var pd = Path.Combine(_root, "programdata");
        Directory.CreateDirectory(Path.Combine(pd, "Lordalin", "database"));
        File.WriteAllText(Path.Combine(pd, "Lordalin", "database", "lordalin.db"), "");
        var p = Start("unshare", "-m sh -c 'mkdir -p /usr/share/BrivaRia && mount --bind \"$PD\" /usr/share/BrivaRia && exec mono \"$EXE\" --uninstall'",
            null, ("PD", pd), ("EXE", Exe));
        // Enter answers each window (Yes on the confirmation form, OK on the result box); sent again
        // until the window is gone, in case it arrived before the window took input.
        foreach (var title in new[] { "Final Confirmation", "Uninstall Complete" })
        {
            Finish(Start("xdotool", $"search --sync --name \"{title}\""), 60);
            for (int i = 0; i < 20 && Finish(Start("xdotool", $"search --name \"{title}\"")).Trim().Length > 0; i++)
            {
                Finish(Start("xdotool", $"search --name \"{title}\" windowfocus key Return"));
                Thread.Sleep(1000);
            }
            // The window closes on the key press, and xdotool then fails before its key release: the
            // key is released here, or the X server repeats Return into the forms of later tests.
            Finish(Start("xdotool", "keyup Return"));
        }
        Finish(p);
        Assert.False(Directory.Exists(KeyDir));
        Assert.False(Directory.Exists(AppData));
        Assert.False(Directory.Exists(Path.Combine(pd, "Lordalin")));
    }

    [Fact]
    public void Collect_writes_a_package_the_console_imports()
    {
        var dir = Path.Combine(_root, "audit");
        AuditService.Configure("SQLite", null, dir);
        var sessionDat = Path.Combine(AppContext.BaseDirectory, "session.dat");
        string? pkg = null;
        try
        {
            var kit = Path.Combine(_root, "kit.zip");
            var session = CollectorService.GenerateDownload(kit);
            using (var z = System.IO.Compression.ZipFile.OpenRead(kit))
                using (var f = File.Create(sessionDat)) z.GetEntry("session.dat")!.Open().CopyTo(f);

            var output = Finish(Start("mono", $"\"{Exe}\" --collect", "\n"));
            Assert.Contains("Collection complete!", output);
            pkg = Directory.GetFiles(AppContext.BaseDirectory, "Collection_*.lordalinpkg").Single();

            var result = CollectorService.Import(pkg);
            Assert.True(result.Success, result.Error);
            Assert.Equal(session.SessionId, result.SessionId);
            Assert.Equal(Environment.MachineName, result.Hostname, ignoreCase: true);
        }
        finally
        {
            File.Delete(sessionDat);
            if (pkg is not null) File.Delete(pkg);
            AuditService.CloseConnections();
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        }
    }
}
