using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Lordalin.Services;

/// <summary>
/// Runs a PowerShell script on a CA server: the script goes to a temporary .ps1 file, which
/// Invoke-Command sends to the server (PowerShell remoting), optionally under the CA's own
/// credentials. The parameters become variables set at the top of the script.
/// </summary>
public static class RemotePsService
{
    public static async Task<(bool Success, string Output)> RunPsFileAsync(
        string server,
        Dictionary<string, object> parameters,
        string script,
        int timeoutSeconds = 60,
        bool useCaCredentials = false,
        string caUsername = "",
        string caPassword = "")
    {
        var body = new StringBuilder();
        foreach (var p in parameters ?? new Dictionary<string, object>())
            body.Append('$').Append(p.Key).Append(" = ").Append(PsLiteral(p.Value)).AppendLine();
        body.AppendLine(script);

        string file = Path.Combine(Path.GetTempPath(), "lordalin-ps-" + Guid.NewGuid().ToString("N") + ".ps1");
        try
        {
            File.WriteAllText(file, body.ToString(), new UTF8Encoding(true));

            bool withCred = useCaCredentials && !string.IsNullOrEmpty(caUsername);
            // The password is read from standard input, so it never appears on a command line.
            string command =
                (withCred
                    ? "$pw = [Console]::In.ReadLine(); " +
                      $"$cred = New-Object System.Management.Automation.PSCredential('{Q(caUsername)}', (ConvertTo-SecureString $pw -AsPlainText -Force)); "
                    : "") +
                $"Invoke-Command -ComputerName '{Q(server)}' -FilePath '{Q(file)}'" +
                (withCred ? " -Credential $cred" : "") + " -ErrorAction Stop";

            var psi = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute        = false,
                RedirectStandardInput  = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                CreateNoWindow         = true,
            };
            foreach (var a in new[] { "-NonInteractive", "-NoProfile", "-ExecutionPolicy", "Bypass", "-Command", command })
                psi.ArgumentList.Add(a);

            return await Task.Run(() =>
            {
                using var proc = new Process { StartInfo = psi };
                proc.Start();
                var outTask = proc.StandardOutput.ReadToEndAsync();
                var errTask = proc.StandardError.ReadToEndAsync();
                if (withCred) proc.StandardInput.WriteLine(caPassword ?? "");
                proc.StandardInput.Close();
                if (!proc.WaitForExit(Math.Max(1, timeoutSeconds) * 1000))
                {
                    try { proc.Kill(true); } catch { }
                    return (false, $"PowerShell on {server} timed out after {timeoutSeconds} seconds.");
                }
                string output = (outTask.GetAwaiter().GetResult() + Environment.NewLine + errTask.GetAwaiter().GetResult()).Trim();
                return (proc.ExitCode == 0, output);
            });
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
        finally
        {
            try { File.Delete(file); } catch { }
        }
    }

    private static string Q(string s) => (s ?? "").Replace("'", "''");

    private static string PsLiteral(object? v) => v switch
    {
        null      => "$null",
        bool b    => b ? "$true" : "$false",
        string s  => "'" + Q(s) + "'",
        IFormattable f when v is int or long or double or decimal or float
                  => f.ToString(null, CultureInfo.InvariantCulture),
        _         => "'" + Q(Convert.ToString(v, CultureInfo.InvariantCulture) ?? "") + "'",
    };
}

/// <summary>
/// The protected password of a CA's own credentials (CaInfo.CredPasswordEnc): DPAPI for the
/// current user, protected the same way ServerCredStore protects server passwords.
/// </summary>
public static class CaCredential
{
    private static readonly byte[] _entropy = Encoding.UTF8.GetBytes("Lordalin-ServerCred-v1");

    /// <summary>The plain password, or "" when none is stored or it cannot be unprotected.</summary>
    public static string Unprotect(string enc)
    {
        if (string.IsNullOrEmpty(enc)) return "";
        try
        {
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(Convert.FromBase64String(enc), _entropy, DataProtectionScope.CurrentUser));
        }
        catch { return ""; }
    }
}
