using System.Diagnostics;
using Microsoft.Win32;
using Lordalin.Models;
using Xunit;

namespace Lordalin.Tests;

/// <summary>The console staying up and keeping its installation on this machine (stand-in directory, Mono registry).</summary>
public class ConsoleOnThisMachineTests
{
    [Fact]
    public void Directory_reads_end_their_connections_with_no_exception_escaping_Novell_s_reader_thread()
    {
        // In a process of its own, as the console runs (the test host swallows exceptions on other threads):
        // each read opens a connection to the stand-in directory and ends it.
        var exe = Path.Combine(AppContext.BaseDirectory, "Lordalin.exe");
        var psi = new ProcessStartInfo("csharp", $"-r:\"{exe}\" -e \"for (int i = 0; i < 300; i++) "
            + "Lordalin.Services.LdapService.GetEnrollmentServicesCaNames(); System.Threading.Thread.Sleep(500); "
            + "Console.Write(Lordalin.Services.LdapService.GetEnrollmentServicesCaNames().Count);\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.DoesNotContain("FATAL", output);
        Assert.Equal("2", output.Trim());
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public void Installation_id_read_empty_is_derived_again_from_the_MachineGuid_and_the_trial_stays()
    {
        using (var c = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            Assert.False(string.IsNullOrEmpty(c?.GetValue("MachineGuid") as string), "MachineGuid is set from /etc/machine-id (.ci/run)");
        var id = AppSettings.GetOrCreateInstallationId();
        Assert.Equal(AppSettings.LicenseStatus.Trial, AppSettings.GetLicenseStatus(id, ""));

        // What Mono's file registry can hand a thread: the installation key without the stored id.
        using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\CLSID\{B4F3A21C-8E9D-4C1A-A7E2-3D5F8C9B1E40}", true)!)
            k.DeleteValue("ThreadingModel", false);

        Assert.Equal(id, AppSettings.GetOrCreateInstallationId());
        Assert.Equal(AppSettings.LicenseStatus.Trial, AppSettings.GetLicenseStatus(id, ""));
    }
}
