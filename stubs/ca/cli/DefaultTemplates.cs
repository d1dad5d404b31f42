// Stand-in for certutil -InstallDefaultTemplates: adds the default certificate templates to the
// directory's Certificate Templates container (the stand-in directory, LORDALIN_LDAP_SERVER, default
// 127.0.0.1:3890). A default template is taken as the stand-in directory's seed writes it
// (stubs/ad/seed.py) and added with Debian's ldapadd; a template that is already there is left as it is.
using System.Diagnostics;

namespace Lordalin.Stubs.Ca.Cli;

public static class DefaultTemplates
{
    // The templates Windows installs as its default set; the seed holds those the stand-in directory uses.
    private static readonly HashSet<string> WindowsDefaults = new(StringComparer.OrdinalIgnoreCase)
    {
        "Administrator", "CA", "CAExchange", "CEPEncryption", "ClientAuth", "CodeSigning", "CrossCA", "CTLSigning",
        "DirectoryEmailReplication", "DomainController", "DomainControllerAuthentication", "EFS", "EFSRecovery",
        "EnrollmentAgent", "EnrollmentAgentOffline", "ExchangeUser", "ExchangeUserSignature", "IPSECIntermediateOffline",
        "IPSECIntermediateOnline", "KerberosAuthentication", "KeyRecoveryAgent", "Machine", "MachineEnrollmentAgent",
        "OCSPResponseSigning", "OfflineRouter", "RASAndIASServer", "SmartcardLogon", "SmartcardUser", "SubCA",
        "User", "UserSignature", "WebServer", "Workstation",
    };

    public static int Install()
    {
        string seed = FindSeed() ?? throw new CaException(unchecked((int)0x80070002),
            "The system cannot find the file specified. 0x80070002 (WIN32: 2 ERROR_FILE_NOT_FOUND) -- stubs/ad/seed.py");
        string certDir = Path.Combine(Environment.GetEnvironmentVariable("LORDALIN_LDAP_DIR") ?? "/tmp/lordalin-ldap", "certs");
        var (seedRc, ldif, seedErr) = Run("python3", new[] { seed, certDir }, null);
        if (seedRc != 0) throw new CaException(unchecked((int)0x80004005), "Unspecified error 0x80004005 -- " + seedErr.Trim());

        string server = Environment.GetEnvironmentVariable("LORDALIN_LDAP_SERVER") ?? "127.0.0.1:3890";
        string user = Environment.GetEnvironmentVariable("LORDALIN_LDAP_USER") ?? "CN=Administrator,CN=Users,DC=lordalin,DC=test";
        string password = Environment.GetEnvironmentVariable("LORDALIN_LDAP_PASSWORD") ?? "Lordalin-Test1";
        int failed = 0;
        foreach (var entry in ldif.Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var dn = entry.TrimStart('\n').Split('\n')[0];
            if (!dn.StartsWith("dn: CN=", StringComparison.OrdinalIgnoreCase) || !dn.Contains(",CN=Certificate Templates,")) continue;
            string cn = dn.Substring(7, dn.IndexOf(',') - 7);
            if (!WindowsDefaults.Contains(cn)) continue;
            var (rc, _, err) = Run("ldapadd", new[] { "-x", "-H", "ldap://" + server + "/", "-D", user, "-w", password }, entry.Trim('\n') + "\n");
            // 68: LDAP_ALREADY_EXISTS, the template is present already.
            if (rc == 0) Console.WriteLine($"{cn}: installed");
            else if (rc == 68) Console.WriteLine($"{cn}: already present");
            else { failed++; Console.WriteLine($"{cn}: FAILED: {err.Trim()}"); }
        }
        if (failed > 0) throw new CaException(unchecked((int)0x80004005), $"Unspecified error 0x80004005 -- {failed} template(s) not installed");
        return 0;
    }

    // seed.py sits in stubs/ad, next to this CLI's stubs/ca folder above its build output.
    private static string? FindSeed()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var f = Path.Combine(d.FullName, "ad", "seed.py");
            if (File.Exists(f)) return f;
        }
        return null;
    }

    private static (int Code, string Out, string Err) Run(string file, string[] args, string? input)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = input != null };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        if (input != null) { p.StandardInput.Write(input); p.StandardInput.Close(); }
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }
}
