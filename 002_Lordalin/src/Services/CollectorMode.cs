/*
 * Runs a one-shot, elevated collection on a Windows server and writes an encrypted package next to
 * the executable. Run reads a session id, an AES key and an IV from session.dat, then detects
 * roles from the CertSvc registry, running services and the IIS config. It gathers registry dumps,
 * command output and file contents into one dictionary keyed by archive path, and steps tied to a
 * role run only when DetectRoles reports that role. The dictionary is zipped in memory, encrypted
 * with AES-CBC, prefixed with a marker and the session id, and saved. Step, Ok and Warn share
 * static state: they print progress and append to a run log that is packaged as collector.log.
 */
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Win32;
using Lordalin.Helpers;

namespace Lordalin.Services;

/// <summary>
/// Offline collector mode — triggered by running Lordalin_Collector.exe --collect
/// as Administrator on a server with no network path to the workstation.
/// Reads session.dat from the same folder as the exe, collects data, encrypts,
/// and drops a .lordalinpkg alongside the exe for the workstation to import.
/// </summary>
public static class CollectorMode
{
    /// <summary>
    /// These ASCII header bytes open every package. The session id bytes follow directly, then the
    /// ciphertext, with no length field or separator between the parts.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("LORDALINPKG");
    /// <summary>
    /// This holds the in-memory run log shared by every Log call. It is cleared at the start of
    /// Run, so a second Run in the same process starts with an empty log. Its text is stored in the
    /// package as collector.log.
    /// </summary>
    private static readonly StringBuilder RunLog = new StringBuilder();
    /// <summary>
    /// Step sets this value and Ok reads it, so the logged OK line names the step that just
    /// finished. Ok then clears it. Warn leaves it as it is, and the next Step overwrites it.
    /// </summary>
    private static string _currentStep = "";

    /// <summary>
    /// This is called only when attaching to a parent console fails, so the collector always ends
    /// up with a console window to write to.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    /// <summary>
    /// Passing -1 asks Windows to attach to the console of the parent process, such as the command
    /// prompt the collector was started from.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int pid);

    /// <summary>
    /// These are the access, sharing and creation flags passed to CreateFileW when the console
    /// devices are opened. FileShareRW is read sharing (1) combined with write sharing (2), so
    /// other users of the console are not locked out.
    /// </summary>
    private const uint GenericRead   = 0x80000000;
    private const uint GenericWrite  = 0x40000000;
    private const uint FileShareRW   = 0x00000003;
    private const uint OpenExisting  = 0x00000003;

    /// <summary>
    /// On failure this import does not throw. It returns a handle whose IsInvalid is true, and the
    /// last error is kept because SetLastError is set. Run checks IsInvalid before wrapping the
    /// handle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(
        string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        IntPtr lpSecurityAttributes, uint dwCreationDisposition,
        uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    /// <summary>
    /// All collection happens inside a single try. Any exception it does not catch locally ends
    /// collection before a package is written, and control still reaches the final Pause. Two early
    /// checks call Environment.Exit instead, which skips the rest of Run.
    /// </summary>
    public static void Run(string[] args)
    {
        // The log is cleared first, so entries from an earlier Run in the same process are not
        // carried into this package.
        RunLog.Clear();
        // Log writes only to the in-memory buffer, so it works even before a console has been
        // attached.
        Log($"Lordalin Offline Collector — started {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

        // Attach to the parent console; allocate a new one if there is none.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT && !AttachConsole(-1))
            AllocConsole();

        // Re-bind stdout/stdin to the console buffer using explicit handle
        // opens so redirected handles don't interfere.
        try
        {
            // CONOUT$ and CONIN$ name the active console's output and input devices. Opening them
            // directly binds the streams to the console window, even when the inherited standard
            // handles point somewhere else.
            var conOut = CreateFileW(@"CONOUT$", GenericWrite, FileShareRW, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            var conIn  = CreateFileW(@"CONIN$",  GenericRead,  FileShareRW, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            // The same writer serves as both Out and Error, so errors appear in the same window.
            // AutoFlush matters because Step writes without a newline, and its text must show
            // before the step's work starts.
            if (!conOut.IsInvalid)
            {
                var stream = new FileStream(conOut, FileAccess.Write);
                var writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true };
                Console.SetOut(writer);
                Console.SetError(writer);
            }
            // If the input device cannot be opened, Console.In is left as it was.
            if (!conIn.IsInvalid)
                Console.SetIn(new StreamReader(new FileStream(conIn, FileAccess.Read), Encoding.UTF8));
        }
        catch { /* console re-bind is best-effort */ }

        // This banner goes to the console only and is not copied into the run log.
        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine();
        Console.WriteLine("  ╔══════════════════════════════════════════════╗");
        Console.WriteLine("  ║        Lordalin Offline Collector               ║");
        Console.WriteLine("  ╚══════════════════════════════════════════════╝");
        Console.ResetColor();
        Console.WriteLine();

        try
        {
            // ── Must be elevated ──────────────────────────────────────────────
            if (!IsElevated())
            {
                // Without elevation, the collector prints the instructions, waits for a key and
                // exits with code 1. Nothing is collected and no package is written.
                Warn("This collector must be run as Administrator.");
                Warn("Open an Administrator command prompt, navigate to this folder,");
                Warn("and run:  Lordalin_Collector.exe --collect");
                Log("FAIL: not running as Administrator — exiting.");
                Console.WriteLine();
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey(true);
                Environment.Exit(1);
            }
            Log("OK  : elevation confirmed (Administrator)");

            // ── Read session.dat from exe folder ──────────────────────────────
            string baseDir   = AppContext.BaseDirectory;
            // AppContext.BaseDirectory is the folder that holds the executable, so session.dat
            // must sit next to the exe. The current working directory is not used for this lookup.
            string sessionFile = Path.Combine(baseDir, "session.dat");
            if (!File.Exists(sessionFile))
            {
                Warn("session.dat not found in " + baseDir);
                Warn("Run this exe from the folder it was downloaded into.");
                Pause(); Environment.Exit(1);
            }

            // GetProperty throws if a property is missing, and FromBase64String throws on
            // malformed text. Either failure lands in the outer catch before any data is
            // collected. A key or IV of the wrong length is only detected much later, when it is
            // assigned to the Aes object.
            var root = JsonDocument.Parse(File.ReadAllText(sessionFile)).RootElement;
            string sessionId = root.GetProperty("sessionId").GetString()!;
            byte[] aesKey    = Convert.FromBase64String(root.GetProperty("aesKey").GetString()!);
            byte[] aesIv     = Convert.FromBase64String(root.GetProperty("aesIv").GetString()!);
            Log("OK  : session.dat loaded — session " + sessionId);
            Log("INFO: hostname = " + Environment.MachineName);
            Log("INFO: domain   = " + Environment.UserDomainName);

            Info("Session : " + sessionId);
            Info("Host    : " + Environment.MachineName);
            Console.WriteLine();

            // Each key is the entry path inside the zip and each value is that entry's text. Keys
            // are compared case-insensitively, so a later write to the same path replaces the
            // earlier content. For example, certutil/store_My.txt is written by the CA block and
            // again by the NDES block.
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // ── Detect roles ──────────────────────────────────────────────────
            Step("Detecting roles...");
            // caNames is filled as a side effect. It drives the per-CA certutil loop and is
            // written into the manifest.
            var roles = DetectRoles(out var caNames);
            var roleStr = string.Join(",", roles);
            Ok(roleStr);

            // ── System info ───────────────────────────────────────────────────
            Step("System information...");
            var sysInfo = CollectSystemInfo();
            // sysInfo is kept because the manifest later reads its osCaption and osBuild entries.
            files["system/system_info.json"] = Json(sysInfo);
            Ok();

            // ── Windows features ──────────────────────────────────────────────
            Step("Windows features...");
            // RunCmd returns stdout, or stderr when stdout is blank, or an "(error: …)" string
            // when the process cannot start. Whichever it returns is stored verbatim, so a failed
            // command leaves its error text in the entry instead of JSON.
            files["system/windows_features.json"] = RunCmd("powershell",
                @"-NoProfile -Command ""Get-WindowsFeature | Where-Object Installed | Select-Object Name,DisplayName | ConvertTo-Json -Depth 3""");
            Ok();

            // ── System identity ───────────────────────────────────────────────
            Step("Computer system (PartOfDomain for AD-context controls)...");
            // The PowerShell try/catch prints an empty string on failure, so this entry holds
            // either the text form of the boolean or nothing.
            files["system/part_of_domain.txt"] = RunCmd("powershell",
                @"-NoProfile -Command ""try { (Get-CimInstance Win32_ComputerSystem -ErrorAction Stop).PartOfDomain.ToString() } catch { '' }""");
            Ok();

            // ── Latest hotfix ──────────────────────────────────────────────────
            Step("Latest hotfix (for OS-017 patch currency)...");
            // Only hotfixes with an InstalledOn value are considered. The newest one is printed as
            // a UTC round-trip ("o") timestamp, and nothing is printed when none qualify or the
            // query fails.
            files["system/last_hotfix.txt"] = RunCmd("powershell",
                @"-NoProfile -Command ""try {  $h = Get-CimInstance Win32_QuickFixEngineering -ErrorAction Stop |       Where-Object { $_.InstalledOn } |       Sort-Object InstalledOn -Descending |       Select-Object -First 1;  if ($h) { $h.InstalledOn.ToUniversalTime().ToString('o') }} catch { '' }""");
            Ok();

            // ── Registry: security hive/Winlogon/LSA/SMB/WDigest/CredSSP/firewall/etc. ─
            Step("Security registry...");
            // Only keys that exist and could be read appear in this JSON, keyed by their path
            // relative to HKLM.
            files["registry/security.json"] = Json(CollectSecurityRegistry());
            Ok();

            // ── Registry: Cryptography / SChannel (cipher & protocol controls) ──
            Step("Cryptography / SChannel registry...");
            // The depth counts subkey levels below the named key. With 3, the dump reaches three
            // levels of nested subkeys, and anything deeper is left out.
            files["registry/cryptography.json"] = Json(DumpKeyRecursive(
                @"SOFTWARE\Microsoft\Cryptography", 3));
            files["registry/schannel.json"] = Json(DumpKeyRecursive(
                @"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL", 4));
            Ok();

            // ── Audit policy ──────────────────────────────────────────────────
            Step("Audit policy...");
            // The auditpol text output is stored as-is. Parsing it is left to whatever reads the
            // package.
            files["system/audit_policy.txt"] = RunCmd("auditpol", "/get /category:*");
            Ok();

            // ── Local security policy (secedit /export) ───────────────────────
            Step("Local security policy export (secedit) for OS-018 lockout values...");
            try
            {
                // A GUID in "N" format (32 hex digits) gives each run its own temp file name. The
                // command's console output is discarded; only whether the file appears matters.
                string tmpInf = Path.Combine(Path.GetTempPath(),
                    $"lordalin-secedit-{Guid.NewGuid():N}.inf");
                RunCmd("secedit", $"/export /cfg \"{tmpInf}\" /quiet");
                if (File.Exists(tmpInf))
                {
                    files["system/secedit_local.inf"] = File.ReadAllText(tmpInf);
                    // Deleting the temp file is best-effort, and a failure here does not fail the
                    // step.
                    try { File.Delete(tmpInf); } catch { }
                    Ok();
                }
                else
                {
                    // The entry is still written, as an empty string, so the archive has a
                    // secedit_local.inf entry whether or not the export worked.
                    files["system/secedit_local.inf"] = "";
                    Ok("(secedit export produced no file)");
                }
            }
            catch (Exception ex)
            {
                files["system/secedit_local.inf"] = "";
                Warn("secedit export failed: " + ex.Message);
            }

            // ── Local admins ──────────────────────────────────────────────────
            Step("Local administrators...");
            // The raw text of net localgroup is stored. Member names are not parsed out here.
            files["system/local_admins.txt"] = RunCmd("net", "localgroup Administrators");
            Ok();

            // ── Services ──────────────────────────────────────────────────────
            Step("Services...");
            // A failure inside CollectServices yields an empty JSON array rather than stopping the
            // run.
            files["system/services.json"] = Json(CollectServices());
            Ok();

            // ── Firewall ──────────────────────────────────────────────────────
            Step("Firewall profiles...");
            files["system/firewall_profiles.json"] = RunCmd("powershell",
                @"-NoProfile -Command ""Get-NetFirewallProfile | Select-Object Name,Enabled,DefaultInboundAction,DefaultOutboundAction | ConvertTo-Json -Depth 3""");
            Ok();

            // ── Installed products ──────────────────────────────────────────────
            Step("Installed products...");
            // Products from both the 64-bit and 32-bit uninstall views are merged, with duplicates
            // removed by display name.
            files["registry/installed_products.json"] = Json(CollectInstalledProducts());
            Ok();

            // ── GPO data ──────────────────────────────────────────────────────
            Step("GPO data (Registry.pol)...");
            // CollectGpoData returns JSON on success or a parenthesised message on failure, and
            // the leading "(" is how failure is recognised. For example, "(GPO collection failed:
            // X)" stores an empty entry and prints "skipped — GPO collection failed: X", because
            // [1..^1] drops the outer parentheses. Successful JSON starts with "{", so it cannot
            // be mistaken for failure.
            var gpoData = CollectGpoData();
            files["gpo/gpo_settings.json"] = gpoData.StartsWith("(") ? "" : gpoData;
            Ok(gpoData.StartsWith("(") ? "skipped — " + gpoData[1..^1] : "");

            // ── CAPolicy.inf ──────────────────────────────────────────────────
            Step("CAPolicy.inf...");
            // CAPolicy.inf is read from the Windows directory. An empty string is stored when the
            // file is absent.
            string capInf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "CAPolicy.inf");
            files["system/capolicy.inf"] = File.Exists(capInf) ? File.ReadAllText(capInf) : "";
            Ok();

            // ── RSAT tools ────────────────────────────────────────────────────
            Step("RSAT tools...");
            // Each listed tool gets an Installed flag from a file-existence check.
            files["system/rsat_tools.json"] = Json(CollectRsatTools());
            Ok();

            // ── Role-specific data ────────────────────────────────────────────

            if (roles.Contains("CA"))
            {
                // CA registry configuration
                Step("CA registry configuration...");
                // The whole CertSvc Configuration tree is dumped five levels deep. Its subkeys are
                // the same CA names DetectRoles found.
                files["registry/certsvc_config.json"] = Json(DumpKeyRecursive(
                    @"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration", 5));
                Ok();

                // CertEnroll INF content
                Step("CertEnroll INF files...");
                // CollectCertEnrollInfs reads the .inf files in CertEnroll, keyed by file name.
                files["system/certenroll_inf.json"] = Json(CollectCertEnrollInfs());
                Ok();

                // certutil for each CA
                foreach (var caName in caNames)
                {
                    // The -config value is the machine name, a backslash, then the CA name. For
                    // example, host SRV1 with CA "Corp CA" gives SRV1\Corp CA.
                    string fqdn = Environment.MachineName + "\\" + caName;
                    // Splitting on every character that is invalid in a file name and rejoining
                    // with "-" turns each such character into a hyphen. For example, "Corp:Root
                    // CA" becomes "Corp-Root CA". Two CA names that map to the same result
                    // overwrite each other's entries.
                    string safe  = string.Join("-", caName.Split(Path.GetInvalidFileNameChars()));
                    Step($"  certutil: {caName}...");
                    // Six certutil queries run for each CA, each stored under a name that includes
                    // the cleaned CA name.
                    files[$"certutil/ca_info_{safe}.txt"]     = RunCertutil($"-config \"{fqdn}\" -CAInfo");
                    files[$"certutil/ca_getreg_{safe}.txt"]   = RunCertutil($"-config \"{fqdn}\" -getreg CA");
                    files[$"certutil/ca_auditfilter_{safe}.txt"] = RunCertutil($"-config \"{fqdn}\" -getreg CA\\AuditFilter");
                    files[$"certutil/ca_templates_{safe}.txt"]= RunCertutil($"-config \"{fqdn}\" -CATemplates");
                    files[$"certutil/ca_crls_{safe}.txt"]     = RunCertutil($"-config \"{fqdn}\" -getreg CA\\CRLPeriod");
                    files[$"certutil/ca_chain_{safe}.txt"]    = RunCertutil($"-config \"{fqdn}\" -getCert CA");
                    Ok();
                }

                // Local cert stores
                Step("Certificate stores...");
                // The Root, CA and My machine stores are listed once, whatever the number of CAs.
                foreach (string store in new[] { "Root", "CA", "My" })
                    files[$"certutil/store_{store}.txt"] = RunCertutil($"-store {store}");
                Ok();
            }

            // Every web-facing role DetectRoles can report needs the IIS data, so this block runs
            // for any of them.
            if (roles.Contains("IIS") || roles.Contains("OCSP") || roles.Contains("CDP")
                || roles.Contains("CEWS") || roles.Contains("CEPS") || roles.Contains("NDES"))
            {
                // IIS config
                Step("IIS configuration...");
                // SpecialFolder.System resolves to the System32 directory, which is where the
                // inetsrv configuration lives.
                string applicationHost = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    @"inetsrv\config\applicationHost.config");
                // A missing file is stored as a parenthesised marker rather than an empty string.
                // The enrollment web.config step later checks for the leading "(" and skips
                // parsing.
                files["iis/applicationHost.config"] = File.Exists(applicationHost)
                    ? File.ReadAllText(applicationHost) : "(IIS applicationHost.config not found)";

                string administration = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    @"inetsrv\config\administration.config");
                files["iis/administration.config"] = File.Exists(administration)
                    ? File.ReadAllText(administration) : "";

                // The InetStp and CES registry trees are dumped to fixed depths; a missing key
                // gives an empty object.
                files["registry/iis.json"] = Json(DumpKeyRecursive(@"SOFTWARE\Microsoft\InetStp", 3));
                files["registry/ces.json"] = Json(DumpKeyRecursive(@"SOFTWARE\Microsoft\CES", 2));
                Ok();

                // IIS application pool identities.
                Step("IIS application pool accounts...");
                // The script maps each application pool name to its account. Built-in identity
                // types map to their NT AUTHORITY names, SpecificUser maps to the configured user
                // name, any other pool with a user name uses it, and the rest fall back to IIS
                // AppPool\<pool>. With no pools it prints {}. The verbatim pieces join into one
                // line, so each statement ends with ";", and every doubled quote becomes one quote
                // inside the -Command argument.
                files["iis/apppool_accounts.json"] = RunCmd("powershell",
                    @"-NoProfile -Command ""Import-Module WebAdministration -ErrorAction SilentlyContinue;" +
                    @"$pools = Get-WebConfiguration 'system.applicationHost/applicationPools/add' -ErrorAction SilentlyContinue;" +
                    @"if ($pools) {" +
                    @"  $out = @{};" +
                    @"  foreach ($p in $pools) {" +
                    @"    $it = $p.processModel.identityType;" +
                    @"    $un = $p.processModel.userName;" +
                    @"    $id = if ($it -eq 'LocalSystem') { 'NT AUTHORITY\SYSTEM' }" +
                    @"          elseif ($it -eq 'LocalService') { 'NT AUTHORITY\LOCAL SERVICE' }" +
                    @"          elseif ($it -eq 'NetworkService') { 'NT AUTHORITY\NETWORK SERVICE' }" +
                    @"          elseif ($it -eq 'SpecificUser') { $un }" +
                    @"          elseif ($un) { $un }" +
                    @"          else { 'IIS AppPool\' + $p.name };" +
                    @"    $out[$p.name] = $id;" +
                    @"  };" +
                    @"  $out | ConvertTo-Json -Depth 2" +
                    @"} else { '{}' }""");
                Ok();

                // The file inventory runs only for the CDP role, while the rest of the IIS data
                // runs for any web role.
                if (roles.Contains("CDP"))
                {
                    // Web-root / CertEnroll file inventory (file names only).
                    Step("CDP web-root file inventory (for CDP-003 delta CRL detection)...");
                    // These fixed folders are scanned at the top level only, and only file names
                    // are kept.
                    var roots = new[]
                    {
                        @"C:\inetpub\wwwroot",
                        @"C:\inetpub\wwwroot\pki",
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"CertSrv\CertEnroll"),
                    };
                    var names = new List<string>();
                    // Each folder has its own try, so one missing or unreadable folder does not
                    // stop the others.
                    foreach (var webRoot in roots)
                    {
                        try
                        {
                            if (!Directory.Exists(webRoot)) continue;
                            names.AddRange(Directory.GetFiles(webRoot, "*", SearchOption.TopDirectoryOnly)
                                .Select(Path.GetFileName)
                                .Where(n => !string.IsNullOrEmpty(n))!);
                        }
                        catch { }
                    }
                    // Names are de-duplicated case-insensitively before they are written, one per
                    // line. The count shown below is taken before that, so a name present in two
                    // folders is counted twice.
                    files["system/cdp_files.txt"] = string.Join("\n",
                        names.Distinct(StringComparer.OrdinalIgnoreCase));
                    Ok($"{names.Count} file(s)");
                }

                // WebHosting certs (IIS TLS certificate store)
                Step("WebHosting certificate store blobs...");
                // This captures the raw certificate bytes from the registry store, Base64-encoded
                // and keyed by subkey name.
                files["registry/webhosting_certs.json"] = Json(CollectCertStoreBlobs(
                    @"SOFTWARE\Microsoft\SystemCertificates\WebHosting\Certificates"));
                Ok();
            }

            if (roles.Contains("OCSP"))
            {
                Step("OCSP configuration...");
                // The OCSP service registry tree is dumped four levels deep, and the certutil
                // -scinfo output is stored alongside it.
                files["registry/ocsp.json"] = Json(DumpKeyRecursive(@"SYSTEM\CurrentControlSet\Services\OCSPSvc", 4));
                files["certutil/ocsp_config.txt"] = RunCertutil("-scinfo");
                Ok();

                // OCSP signing certificates live in the CA certificate store
                // (CA\Certificates), not WebHosting.
                Step("OCSP CA certificate store blobs...");
                files["registry/ocsp_ca_certs.json"] = Json(CollectCertStoreBlobs(
                    @"SOFTWARE\Microsoft\SystemCertificates\CA\Certificates"));
                Ok();
            }

            if (roles.Contains("NDES"))
            {
                Step("NDES registry...");
                // The MSCEP registry tree is dumped four levels deep. The same key's top-level
                // values also appear in security.json.
                files["registry/ndes.json"] = Json(DumpKeyRecursive(
                    @"SOFTWARE\Microsoft\Cryptography\MSCEP", 4));
                Ok();
                Step("NDES certificate store (My)...");
                // This writes the same entry and command as the CA block, so on a host that is
                // both CA and NDES the My store output is stored once.
                files["certutil/store_My.txt"] = RunCertutil("-store My");
                Ok();

                // NDES certificate private key ACLs: enumerate the EKU-filtered
                // certificates in the My store, resolve each private key file
                // and dump its ACL.
                Step("NDES certificate private key ACLs...");
                // Each matching certificate is handled in its own try/catch, so one unreadable key
                // does not stop the rest. A certificate is reported only when its key file exists
                // under MachineKeys: first a "Thumbprint:" line, then the icacls output for that
                // file. The lines are joined with `n, which is PowerShell's newline escape.
                files["system/ndes_cert_key_acls.txt"] = RunCmd("powershell",
                    @"-NoProfile -Command ""$out = @();" +
                    @"$certs = Get-ChildItem Cert:\LocalMachine\My -ErrorAction SilentlyContinue |" +
                    @"  Where-Object { $_.EnhancedKeyUsageList -match '1.3.6.1.4.1.311.20.2.1|1.3.6.1.5.5.7.3.4' };" +
                    @"foreach ($cert in $certs) {" +
                    @"  try {" +
                    @"    $tp = $cert.Thumbprint;" +
                    @"    $ki = $cert.PrivateKey.CspKeyContainerInfo;" +
                    @"    $kf = [System.IO.Path]::Combine(" +
                    @"      $env:ProgramData, 'Microsoft\Crypto\RSA\MachineKeys', $ki.UniqueKeyContainerName);" +
                    @"    if (Test-Path $kf) {" +
                    @"      $out += ""Thumbprint: $tp"";" +
                    @"      $out += (icacls $kf 2>&1);" +
                    @"    }" +
                    @"  } catch {}" +
                    @" };" +
                    @"$out -join ""`n""""");
                Ok();
            }

            if (roles.Contains("CEWS") || roles.Contains("CEPS") || roles.Contains("NDES"))
            {
                // Parse enrollment web.config files from IIS
                Step("Enrollment virtual app web.config files...");
                // This reuses the applicationHost.config text stored earlier. That text is always
                // present here, because every role that enters this block also enters the IIS
                // block above.
                string applicationHostConfig = files.TryGetValue("iis/applicationHost.config", out var ahc) ? ahc! : "";
                // An empty string or the "(…not found)" marker means there is no XML to parse, so
                // the step is reported as skipped.
                if (!string.IsNullOrEmpty(applicationHostConfig) && !applicationHostConfig.StartsWith("("))
                {
                    try
                    {
                        // XDocument.Parse throws on malformed XML. The catch below then warns, and
                        // no webconfigs.json entry is written.
                        var appHostDoc = System.Xml.Linq.XDocument.Parse(applicationHostConfig);
                        var webConfigs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        int wcCount = 0;
                        foreach (var site in appHostDoc.Descendants("site"))
                        {
                            // A site with no name attribute is keyed as "site" plus its id, for
                            // example "site3". With neither attribute it is plain "site".
                            var siteName = (string?)site.Attribute("name") ?? $"site{(string?)site.Attribute("id")}";
                            foreach (var app in site.Elements("application"))
                            {
                                var path = (string?)app.Attribute("path") ?? "";
                                var pathClean = path.TrimStart('/');
                                // A path counts as an enrollment application when it contains
                                // CES_, ADPolicyProvider_CEP_ or mscep anywhere, or equals certsrv
                                // exactly, ignoring case. "/CertSrv" matches only through the
                                // exact rule, while "/CertSrv/mscep" matches through the substring
                                // rule.
                                bool isEnrollApp = pathClean.IndexOf("CES_", StringComparison.OrdinalIgnoreCase) >= 0
                                  || pathClean.IndexOf("ADPolicyProvider_CEP_", StringComparison.OrdinalIgnoreCase) >= 0
                                  || pathClean.IndexOf("mscep", StringComparison.OrdinalIgnoreCase) >= 0
                                  || pathClean.Equals("certsrv", StringComparison.OrdinalIgnoreCase);
                                if (!isEnrollApp) continue;
                                // Only the first virtualDirectory of each application is used to
                                // locate its web.config.
                                var vd = app.Descendants("virtualDirectory").FirstOrDefault();
                                // Environment variables in the physical path, such as
                                // %SystemDrive%, are expanded so the path can be checked on disk.
                                var physPath = Environment.ExpandEnvironmentVariables((string?)vd?.Attribute("physicalPath") ?? "");
                                if (string.IsNullOrEmpty(physPath)) continue;
                                string webConfigFile = Path.Combine(physPath, "web.config");
                                if (File.Exists(webConfigFile))
                                {
                                    // The key joins the site name with the untrimmed path. For
                                    // example, "Default Web Site" and "/CertSrv" give "Default Web
                                    // Site/CertSrv".
                                    string vdKey = siteName + path;
                                    webConfigs[vdKey] = File.ReadAllText(webConfigFile);
                                    wcCount++;
                                }
                            }
                        }
                        files["iis/webconfigs.json"] = Json(webConfigs);
                        Ok($"{wcCount} web.config file(s)");
                    }
                    catch (Exception wcEx)
                    {
                        Warn($"web.config collection failed: {wcEx.Message}");
                    }
                }
                else
                {
                    Ok("skipped (applicationHost.config not available)");
                }

                // The enrollment-server dump from AD is taken only for CEWS and CEPS, not for an
                // NDES-only host.
                if (roles.Contains("CEWS") || roles.Contains("CEPS"))
                {
                    Step("Enrollment server URLs (AD)...");
                    files["certutil/enrollment_servers.txt"] = RunCertutil("-dumpES");
                    Ok();
                }
            }

            // ── Manifest ──────────────────────────────────────────────────────
            Log($"OK  : collection complete — {files.Count} data files gathered");
            // The log is written here so the collector.log key already exists when the entry count
            // is logged below. It is overwritten after that line is added.
            files["collector.log"] = RunLog.ToString();
            // caNames is serialised as a JSON array. osVersion and osBuild are empty when the
            // CurrentVersion key could not be read, and the collector version falls back to "1.0"
            // when the assembly has no version.
            files["manifest.json"] = Json(new Dictionary<string, object>
            {
                ["sessionId"]    = sessionId,
                ["hostname"]     = Environment.MachineName,
                ["domain"]       = Environment.UserDomainName,
                ["roles"]        = roleStr,
                ["osVersion"]    = sysInfo.GetValueOrDefault("osCaption", ""),
                ["osBuild"]      = sysInfo.GetValueOrDefault("osBuild", ""),
                ["caNames"]      = caNames,
                ["collectedAt"]  = DateTime.UtcNow.ToString("o"),
                ["collectorVer"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0"
            });
            Log($"INFO: writing package — {files.Count} entries");
            // This rewrite brings the "writing package" line into the stored log. Anything logged
            // after this point, such as the packaging and encryption OK lines, is not in the
            // package.
            files["collector.log"] = RunLog.ToString();

            // ── Package ───────────────────────────────────────────────────────
            Step("Packaging...");
            // The third ZipArchive argument keeps zipMs open. The archive's directory is written
            // only when the inner using block disposes the ZipArchive, so ToArray must come after
            // that block to get a complete zip.
            using var zipMs = new MemoryStream();
            using (var zip = new ZipArchive(zipMs, ZipArchiveMode.Create, true))
            {
                foreach (var (name, content) in files)
                {
                    // Entry names keep their "/" separators, so files such as system/services.json
                    // sit in folders inside the archive.
                    var entry  = zip.CreateEntry(name, CompressionLevel.Optimal);
                    using var ws = entry.Open();
                    // Each entry's text is written as UTF-8 without a byte-order mark, since
                    // GetBytes adds none.
                    var bytes  = Encoding.UTF8.GetBytes(content);
                    ws.Write(bytes, 0, bytes.Length);
                }
            }
            var zipData = zipMs.ToArray();
            Ok();

            // ── Encrypt with embedded AES key ─────────────────────────────────
            Step("Encrypting...");
            using var aes = Aes.Create();
            // The Key setter throws if the decoded key is not 16, 24 or 32 bytes, and the IV must
            // be 16 bytes. A bad session.dat therefore fails here, after all the data has been
            // collected.
            aes.Key     = aesKey;
            aes.IV      = aesIv;
            aes.Mode    = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var enc = aes.CreateEncryptor();
            // PKCS7 padding always adds between 1 and 16 bytes, so the ciphertext is the zip
            // length rounded up to the next multiple of 16. For example, 1000 bytes become 1008,
            // and 1024 bytes become 1040.
            var encrypted = enc.TransformFinalBlock(zipData, 0, zipData.Length);
            Ok();

            // ── Write .lordalinpkg alongside the exe ───────────────────────────
            Step("Writing package...");
            // The package is the 11 magic bytes, then the session id as ASCII, then the
            // ciphertext. The IV is not written into the package, so decryption needs both the key
            // and the IV from session.dat.
            var pkgData = Magic
                .Concat(Encoding.ASCII.GetBytes(sessionId))
                .Concat(encrypted)
                .ToArray();

            // The timestamp is local time to the minute. A second run on the same host within the
            // same minute overwrites the earlier file.
            string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmm");
            string outFile = Path.Combine(baseDir, $"Collection_{Environment.MachineName}_{timestamp}.lordalinpkg");
            File.WriteAllBytes(outFile, pkgData);
            Ok();

            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("  Collection complete!");
            Console.ResetColor();
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("  Output : " + outFile);
            Console.ResetColor();
            Console.WriteLine();
            Console.WriteLine("  Copy this file to the Lordalin workstation and import it via");
            Console.WriteLine("  Assessment > Offline Collector > Import.");
            Console.WriteLine();
        }
        catch (Exception ex)
        {
            // A failure anywhere in collection, encryption or writing lands here. The full
            // exception is printed and no package file is written.
            Console.WriteLine();
            Log("FAIL: unhandled exception — " + ex.Message);
            Warn("Collection failed: " + ex.Message);
            Console.WriteLine(ex.ToString());
        }

        // This is reached after success and after a caught failure, so the window stays open until
        // a key is pressed.
        Pause();
    }

    // ── Helpers (self-contained — no dependency on app services) ──────────────

    private static List<string> DetectRoles(out List<string> caNames)
    {
        // The CA role is set only when the CertSvc Configuration key has at least one subkey, and
        // each subkey name is taken as a CA name. Web roles are considered only when W3SVC reports
        // RUNNING. They come from running services or from plain substring matches on the whole
        // applicationHost.config text. A host with a CA subkey "Corp CA" and no running W3SVC
        // returns ["CA"]; a host with nothing found returns ["MGMT"].
        var roles   = new List<string>();
        caNames     = new List<string>();

        // CertSvc registry config
        using var certCfg = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration");
        if (certCfg != null) { caNames.AddRange(certCfg.GetSubKeyNames()); if (caNames.Count > 0) roles.Add("CA"); }

        // IIS-based roles
        if (ServiceRunning("W3SVC"))
        {
            if (ServiceRunning("OCSPSvc")) roles.Add("OCSP");
            // OCSP and NDES are first taken from their services. The config-file checks below can
            // add OCSP again only when the service check did not.
            if (ServiceRunning("mscep"))   roles.Add("NDES");

            // Check applicationHost for CEP/CES
            string ahc = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                @"inetsrv\config\applicationHost.config");
            if (File.Exists(ahc))
            {
                // Matching is a case-insensitive substring test over the whole file. For example,
                // any occurrence of "/pki" anywhere in the config marks CDP.
                string content = File.ReadAllText(ahc);
                if (content.Contains("OCSP", StringComparison.OrdinalIgnoreCase)  && !roles.Contains("OCSP"))  roles.Add("OCSP");
                if (content.Contains("CEWS", StringComparison.OrdinalIgnoreCase) || content.Contains("ADPolicyProvider", StringComparison.OrdinalIgnoreCase)) { if (!roles.Contains("CEWS")) roles.Add("CEWS"); }
                if (content.Contains("CEPS", StringComparison.OrdinalIgnoreCase) || content.Contains("KEP",  StringComparison.OrdinalIgnoreCase)) { if (!roles.Contains("CEPS")) roles.Add("CEPS"); }
                if (content.Contains("/CRL", StringComparison.OrdinalIgnoreCase) || content.Contains("/pki", StringComparison.OrdinalIgnoreCase)) { if (!roles.Contains("CDP")) roles.Add("CDP"); }
            }

            // IIS is added only when W3SVC is running and no specific web role was found. A CA
            // host with W3SVC running and no matches therefore returns ["CA", "IIS"].
            if (!roles.Any(r => r is "OCSP" or "NDES" or "CEWS" or "CEPS" or "CDP"))
                roles.Add("IIS");
        }

        if (roles.Count == 0) roles.Add("MGMT");
        return roles;
    }

    private static bool ServiceRunning(string name)
    {
        // The test looks for "RUNNING" anywhere in the sc output. If sc fails, RunCmd returns
        // error text or stderr without that word, so the result is false.
        try { return RunCmd("sc", $"query {name}").Contains("RUNNING", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    private static Dictionary<string, string> CollectSystemInfo()
    {
        // These fields come from the runtime environment and are always present. The registry
        // fields below are added only when the CurrentVersion key opens.
        var info = new Dictionary<string, string>
        {
            ["hostname"]         = Environment.MachineName,
            ["domain"]           = Environment.UserDomainName,
            ["collectedAt"]      = DateTime.UtcNow.ToString("o"),
            ["dotnetVer"]        = Environment.Version.ToString(),
            ["osArch"]           = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
        };

        using var ntVersion = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        if (ntVersion != null)
        {
            // Every registry value is stored through ToString. Numeric values such as UBR and
            // InstallDate become decimal strings, and a missing value becomes "".
            info["osCaption"]          = ntVersion.GetValue("ProductName")?.ToString() ?? "";
            info["osBuild"]            = ntVersion.GetValue("CurrentBuildNumber")?.ToString() ?? "";
            info["osVersion"]          = ntVersion.GetValue("CurrentVersion")?.ToString() ?? "";
            info["displayVersion"]     = ntVersion.GetValue("DisplayVersion")?.ToString() ?? "";
            info["ubr"]                = ntVersion.GetValue("UBR")?.ToString() ?? "";
            info["registeredOwner"]    = ntVersion.GetValue("RegisteredOwner")?.ToString() ?? "";
            info["installDate"]        = ntVersion.GetValue("InstallDate")?.ToString() ?? "";
            // InstallationType is what distinguishes "Server Core" from "Server
            // (with Desktop Experience)".
            info["installationType"]   = ntVersion.GetValue("InstallationType")?.ToString() ?? "";
        }

        return info;
    }

    private static Dictionary<string, object> CollectSecurityRegistry()
    {
        // These are single-level dumps of values only, with no subkeys. A path that does not exist
        // or cannot be read is left out of the result entirely.
        var paths = new[]
        {
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon",
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Audit",
            @"SYSTEM\CurrentControlSet\Control\Terminal Server",
            @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp",
            @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters",
            @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters",
            @"SYSTEM\CurrentControlSet\Control\Lsa",
            @"SYSTEM\CurrentControlSet\Control\Lsa\pku2u",
            @"SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
            @"SOFTWARE\Policies\Microsoft\Windows\CredentialsDelegation",
            @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile",
            @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\PublicProfile",
            @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\DomainProfile",
            @"SOFTWARE\Policies\Microsoft\WindowsFirewall\DomainProfile",
            @"SOFTWARE\Policies\Microsoft\WindowsFirewall\FirewallRules",
            @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules",
            @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient",
            @"SOFTWARE\Policies\Microsoft\FVE",
            @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU",
            @"SOFTWARE\Microsoft\Update Services\Server\Setup",
            @"SOFTWARE\Policies\Microsoft\Windows\Audit",
            @"SYSTEM\CurrentControlSet\Services\Netlogon\Parameters",
            @"SYSTEM\CurrentControlSet\Services\Spooler",
            @"SYSTEM\CurrentControlSet\Services\CertSvc",
            @"SOFTWARE\Microsoft\Cryptography\MSCEP",
            @"SOFTWARE\Microsoft\Cryptography\MSCEP\RAInfo",
            @"SOFTWARE\Microsoft\Cryptography\MSCEP\CAInfo",
            @"SOFTWARE\Microsoft\Cryptography\MSCEP\MachineEnrollmentFacility",
            @"SOFTWARE\Microsoft\MicrosoftIntune\NDESConnector",
            @"SOFTWARE\Microsoft\Windows Advanced Threat Protection",
            @"SOFTWARE\Microsoft\Windows Advanced Threat Protection\Status",
            @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL",
            // IIS, crash control, VBS / HVCI and Local Administrator
            // Password Solution.
            @"SYSTEM\CurrentControlSet\Services\W3SVC",
            @"SYSTEM\CurrentControlSet\Control\CrashControl",
            @"SYSTEM\CurrentControlSet\Control\DeviceGuard",
            @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\LAPS",
            @"SOFTWARE\Policies\Microsoft Services\AdmPwd",
            // PowerShell logging.
            @"SOFTWARE\Policies\Microsoft\Windows\PowerShell\ScriptBlockLogging",
            @"SOFTWARE\Policies\Microsoft\Windows\PowerShell\ModuleLogging",
            @"SOFTWARE\Policies\Microsoft\Windows\PowerShell\ModuleLogging\ModuleNames",
            @"SOFTWARE\Policies\Microsoft\Windows\PowerShell\Transcription",
            // Certificate auto-enrollment and CertSrv.
            @"SOFTWARE\Policies\Microsoft\Cryptography\AutoEnrollment",
            @"SOFTWARE\Microsoft\Cryptography\AutoEnrollment",
            @"SOFTWARE\Microsoft\CertSrv",
            // AD DS.
            @"SYSTEM\CurrentControlSet\Services\NTDS",
            @"SYSTEM\CurrentControlSet\Services\NTDS\Parameters",
            // DNS server.
            @"SYSTEM\CurrentControlSet\Services\DNS",
            // Kerberos KDC.
            @"SYSTEM\CurrentControlSet\Services\Kdc",
            // Other server roles.
            @"SYSTEM\CurrentControlSet\Services\DHCPServer",
            @"SYSTEM\CurrentControlSet\Services\vmms",
            @"SYSTEM\CurrentControlSet\Services\vmcompute",
            @"SYSTEM\CurrentControlSet\Services\hvservice",
            @"SYSTEM\CurrentControlSet\Services\TermServLicensing",
            @"SYSTEM\CurrentControlSet\Services\WDSServer",
            @"SYSTEM\CurrentControlSet\Services\WINS",
            @"SYSTEM\CurrentControlSet\Services\RemoteAccess",
            // Role services (NDES / OCSP) and endpoint agents.
            @"SYSTEM\CurrentControlSet\Services\NDESConnector",
            @"SYSTEM\CurrentControlSet\Services\OcspSvc",
            @"SYSTEM\CurrentControlSet\Services\Sense",
            @"SYSTEM\CurrentControlSet\Services\MsSense",
            @"SYSTEM\CurrentControlSet\Services\CsFalconService",
            @"SYSTEM\CurrentControlSet\Services\SentinelAgent",
            @"SYSTEM\CurrentControlSet\Services\SentinelStaticEngine",
            @"SYSTEM\CurrentControlSet\Services\CbDefense",
            @"SYSTEM\CurrentControlSet\Services\CbDefenseSensor",
            @"SYSTEM\CurrentControlSet\Services\cyserver",
            @"SYSTEM\CurrentControlSet\Services\CybereasonActiveProbe",
            @"SYSTEM\CurrentControlSet\Services\tmbmsrv",
            @"SYSTEM\CurrentControlSet\Services\EIConnector",
            @"SYSTEM\CurrentControlSet\Services\SplunkForwarder",
            @"SYSTEM\CurrentControlSet\Services\AzureMonitorAgent",
            @"SYSTEM\CurrentControlSet\Services\HealthService",
            @"SYSTEM\CurrentControlSet\Services\WazuhSvc",
            @"SYSTEM\CurrentControlSet\Services\WsusService",
        };

        // Keys are the HKLM-relative paths, so whoever reads the data can look up each key by the
        // same string used here.
        var result = new Dictionary<string, object>();
        foreach (var p in paths)
        {
            var dump = DumpKeyIfExists(p);
            if (dump != null) result[p] = dump;
        }
        return result;
    }

    private static List<object> CollectInstalledProducts()
    {
        // seen deduplicates by DisplayName, ignoring case. The native Uninstall view is scanned
        // first, so its entry wins over a 32-bit entry with the same name.
        var results = new List<object>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var paths = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        };
        foreach (var basePath in paths)
        {
            // Each view has its own try, and so does each subkey, so one unreadable entry skips
            // only that entry.
            try
            {
                using var parentKey = Registry.LocalMachine.OpenSubKey(basePath);
                if (parentKey == null) continue;
                foreach (var subName in parentKey.GetSubKeyNames())
                {
                    try
                    {
                        using var sub = parentKey.OpenSubKey(subName);
                        if (sub == null) continue;
                        var name    = sub.GetValue("DisplayName")?.ToString() ?? "";
                        var version = sub.GetValue("DisplayVersion")?.ToString() ?? "";
                        var vendor  = sub.GetValue("Publisher")?.ToString() ?? "";
                        // Entries without a DisplayName are skipped. The name check comes before
                        // the dedupe check, so blank names never take a slot in seen.
                        if (string.IsNullOrEmpty(name)) continue;
                        if (!seen.Add(name)) continue;
                        results.Add(new { DisplayName = name, DisplayVersion = version, Publisher = vendor });
                    }
                    catch { }
                }
            }
            catch { }
        }
        return results;
    }

    private static string CollectGpoData()
    {
        try
        {
            // Each item in gpoList records one GPO from the local Group Policy state cache,
            // together with the per-machine registry settings read from SYSVOL for that GPO.
            var gpoList = new List<object>();
            // Get domain name from Netlogon registry or environment
            string domain = "";
            try
            {
                using var netlogon = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\Netlogon\Parameters");
                // The domain is taken from Netlogon's DnsDomainName first, then Netlogon's Domain,
                // then Environment.UserDomainName.
                domain = netlogon?.GetValue("DnsDomainName")?.ToString() ?? "";
                if (string.IsNullOrEmpty(domain))
                    domain = netlogon?.GetValue("Domain")?.ToString() ?? "";
            }
            catch { }
            if (string.IsNullOrEmpty(domain)) domain = Environment.UserDomainName;

            // GPO metadata from local cache — DisplayName, link and applied order.
            using var gpoStateKey = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\State\Machine\GPObjects");
            if (gpoStateKey != null)
            {
                foreach (var guid in gpoStateKey.GetSubKeyNames())
                {
                    try
                    {
                        using var obj = gpoStateKey.OpenSubKey(guid);
                        if (obj == null) continue;
                        string displayName = obj.GetValue("DisplayName")?.ToString() ?? guid;
                        string link        = obj.GetValue("GPOLink")?.ToString() ?? "";
                        // A missing AppliedOrder becomes 0. Convert.ToInt32 handles the boxed
                        // registry value.
                        int order          = Convert.ToInt32(obj.GetValue("AppliedOrder") ?? 0);

                        // Read the GPO's per-machine Registry.pol from SYSVOL via UNC.
                        var regSettings = new List<object>();
                        if (!string.IsNullOrEmpty(domain))
                        {
                            // With domain D and GPO key G, the path is
                            // \\D\SYSVOL\D\Policies\G\Machine\Registry.pol. The GPO key name is
                            // inserted as it is.
                            var uncPath = $@"\\{domain}\SYSVOL\{domain}\Policies\{guid}\Machine\Registry.pol";
                            // Any exception while reading one GPO is swallowed by the catch below,
                            // and that GPO is left out of the list.
                            foreach (var s in ServerScanService.ParseRegistryPol(uncPath))
                                regSettings.Add(new { Key = s.Key, ValueName = s.ValueName, Type = s.Type, Data = s.Data });
                        }
                        gpoList.Add(new { Guid = guid, DisplayName = displayName, Link = link, Order = order, RegistrySettings = regSettings });
                    }
                    catch { }
                }
            }

            // Local machine policy: Registry.pol, security template and audit policy.
            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string localPolPath = Path.Combine(windowsDir, @"System32\GroupPolicy\Machine\Registry.pol");
            var localRegistry = new List<object>();
            // This parse has no inner try. An exception here reaches the outer catch, and the
            // whole result, including the GPO list built above, becomes the failure string.
            foreach (var s in ServerScanService.ParseRegistryPol(localPolPath))
                localRegistry.Add(new { Key = s.Key, ValueName = s.ValueName, Type = s.Type, Data = s.Data });

            string securityTemplateContent = "";
            string auditPolicyCsvContent   = "";
            try
            {
                string gptTmpl = Path.Combine(windowsDir, @"System32\GroupPolicy\Machine\Microsoft\Windows NT\SecEdit\GptTmpl.inf");
                if (File.Exists(gptTmpl)) securityTemplateContent = File.ReadAllText(gptTmpl);
            }
            catch { }
            try
            {
                string auditCsv = Path.Combine(windowsDir, @"System32\GroupPolicy\Machine\Microsoft\Windows NT\Audit\audit.csv");
                if (File.Exists(auditCsv)) auditPolicyCsvContent = File.ReadAllText(auditCsv);
            }
            catch { }

            // The anonymous object is serialised with its property names as declared, such as
            // GpoList and RegistrySettings.
            return Json(new { GpoList = gpoList, RegistrySettings = localRegistry, SecurityTemplateContent = securityTemplateContent, AuditPolicyCsvContent = auditPolicyCsvContent });
        }
        catch (Exception ex)
        {
            // The surrounding parentheses mark this return as a failure; Run checks for them.
            return $"(GPO collection failed: {ex.Message})";
        }
    }

    // Walks a registry certificate store key and returns, for each certificate
    // subkey, the Base64 of its "Blob" value.
    private static Dictionary<string, string> CollectCertStoreBlobs(string storePath)
    {
        // Keys are the certificate subkey names, compared case-insensitively. A subkey whose Blob
        // is missing or not binary is skipped, and a missing store gives an empty map.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(storePath);
            if (key == null) return map;
            foreach (var sub in key.GetSubKeyNames())
            {
                try
                {
                    using var certKey = key.OpenSubKey(sub);
                    var blob = certKey?.GetValue("Blob") as byte[];
                    if (blob != null) map[sub] = Convert.ToBase64String(blob);
                }
                catch { }
            }
        }
        catch { }
        return map;
    }

    private static List<object> CollectRsatTools()
    {
        // Each tuple holds a display name, a grouping label and a path relative to the Windows
        // directory. Only the path is checked.
        var tools = new[]
        {
            ("Active Directory Users & Computers", "Active Directory", @"System32\dsa.msc"),
            ("Active Directory Domains & Trusts",  "Active Directory", @"System32\domain.msc"),
            ("Active Directory Sites & Services",  "Active Directory", @"System32\dssite.msc"),
            ("Active Directory Admin Center",       "Active Directory", @"System32\dsac.exe"),
            ("ADSI Edit",                           "Active Directory", @"System32\adsiedit.msc"),
            ("Schema Master",                       "Active Directory", @"System32\schmmgmt.dll"),
            ("Certification Authority",             "PKI",              @"System32\certsrv.msc"),
            ("Certificate Templates",               "PKI",              @"System32\certtmpl.msc"),
            ("Enterprise PKI (pkiview)",            "PKI",              @"System32\pkiview.msc"),
            ("Online Responder",                    "PKI",              @"System32\ocsp.msc"),
            ("DNS Manager",                         "DNS & DHCP",       @"System32\dnsmgmt.msc"),
            ("DHCP Manager",                        "DNS & DHCP",       @"System32\dhcpmgmt.msc"),
            ("Group Policy Management",             "Group Policy",     @"System32\gpmc.msc"),
            ("Group Policy Object Editor",          "Group Policy",     @"System32\gpedit.msc"),
            ("Network Policy Server",               "Network",          @"System32\nps.msc"),
            ("Routing & Remote Access",             "Network",          @"System32\rrasmgmt.msc"),
            ("Remote Desktop Gateway",              "Remote Desktop",   @"System32\tsgateway.msc"),
            ("Remote Desktop Licensing",            "Remote Desktop",   @"System32\licmgr.exe"),
            ("DFS Management",                      "File Services",    @"System32\dfsmgmt.msc"),
            ("Share & Storage Mgmt",                "File Services",    @"System32\storagemanager.msc"),
            ("iSCSI Initiator",                     "Storage",          @"System32\iscsicpl.exe"),
            ("Hyper-V Manager",                     "Virtualization",   @"System32\virtmgmt.msc"),
            ("Failover Cluster Manager",            "Clustering",       @"System32\clcfgmgr.dll"),
            ("Windows Server Backup",               "Backup",           @"System32\wbadmin.msc"),
            ("BitLocker Management",                "Security",         @"System32\bde.msc"),
            ("Performance Monitor",                 "Monitoring",       @"System32\perfmon.msc"),
            ("Event Viewer",                        "Monitoring",       @"System32\eventvwr.msc"),
            ("Task Scheduler",                      "Monitoring",       @"System32\taskschd.msc"),
        };
        string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var result = new List<object>();
        // Installed is true only when the file exists. Any exception from the check leaves it
        // false.
        foreach (var (name, package, file) in tools)
        {
            bool exists = false;
            try { exists = File.Exists(Path.Combine(winDir, file)); } catch { }
            result.Add(new { Name = name, Package = package, Installed = exists });
        }
        return result;
    }

    private static Dictionary<string, string> CollectCertEnrollInfs()
    {
        // Only .inf files directly in CertEnroll are read, keyed by file name. A file that cannot
        // be read is skipped.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            string certEnrollDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                @"CertSrv\CertEnroll");
            if (!Directory.Exists(certEnrollDir)) return result;
            foreach (var infFile in Directory.GetFiles(certEnrollDir, "*.inf"))
            {
                try { result[Path.GetFileName(infFile)] = File.ReadAllText(infFile); }
                catch { }
            }
        }
        catch { }
        return result;
    }

    private static List<object> CollectServices()
    {
        var services = new List<object>();
        try
        {
            // The output is split into one block per service wherever a blank line appears,
            // accepting either CRLF or LF line endings.
            var raw = RunCmd("sc", "query type= all state= all bufsize= 65536");
            foreach (var block in raw.Split(new[] { "\r\n\r\n", "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string svcName    = "";
                string displayName = "";
                string state       = "";
                foreach (var line in block.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var trimmed = line.Trim();
                    // The [13..] slices skip the 13 characters of "SERVICE_NAME:" or
                    // "DISPLAY_NAME:". For example, "SERVICE_NAME: Spooler" gives "Spooler".
                    if (trimmed.StartsWith("SERVICE_NAME:", StringComparison.OrdinalIgnoreCase))
                        svcName = trimmed[13..].Trim();
                    else if (trimmed.StartsWith("DISPLAY_NAME:", StringComparison.OrdinalIgnoreCase))
                        displayName = trimmed[13..].Trim();
                    else if (trimmed.StartsWith("STATE", StringComparison.OrdinalIgnoreCase) && trimmed.Contains(":"))
                    {
                        // For the line "STATE : 4  RUNNING", the text after the colon splits into
                        // "4" and "RUNNING", and the second part becomes the state. A value with a
                        // single part is kept whole.
                        var val = trimmed[(trimmed.IndexOf(':') + 1)..].Trim();
                        // "4  RUNNING" or "RUNNING"
                        var parts = val.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        state = parts.Length > 1 ? parts[1] : val;
                    }
                }
                // Blocks without a SERVICE_NAME line, such as an error message, are dropped. The
                // JSON uses the lower-case property names written here.
                if (!string.IsNullOrEmpty(svcName))
                    services.Add(new { name = svcName, displayName, state });
            }
        }
        catch { }
        return services;
    }

    private static Dictionary<string, string> DumpKey(string path)
    {
        // This returns an empty dictionary both when the key is missing and when reading fails.
        // The unnamed default value is stored as "(Default)". Values are rendered through
        // ToString, so an array-typed value appears as its type name, for example System.String[].
        var result = new Dictionary<string, string>();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            if (key == null) return result;
            foreach (var name in key.GetValueNames())
            {
                var val = key.GetValue(name);
                result[string.IsNullOrEmpty(name) ? "(Default)" : name] = val?.ToString() ?? "";
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// This differs from DumpKey only in returning null for a missing or unreadable key.
    /// CollectSecurityRegistry relies on that to leave out absent keys instead of writing empty
    /// objects.
    /// </summary>
    private static Dictionary<string, string>? DumpKeyIfExists(string path)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            if (key == null) return null;
            var result = new Dictionary<string, string>();
            foreach (var name in key.GetValueNames())
            {
                var val = key.GetValue(name);
                result[string.IsNullOrEmpty(name) ? "(Default)" : name] = val?.ToString() ?? "";
            }
            return result;
        }
        catch { return null; }
    }

    private static Dictionary<string, object> DumpKeyRecursive(string path, int depth)
    {
        // Value names and subkeys share one dictionary. Subkeys are stored under "[name]", which
        // keeps them apart from ordinary value names.
        var result = new Dictionary<string, object>();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            if (key == null) return result;

            foreach (var name in key.GetValueNames())
            {
                var val = key.GetValue(name);
                result[string.IsNullOrEmpty(name) ? "(Default)" : name] = val?.ToString() ?? "";
            }

            // With depth 2 on key K, the result holds the values of K, of K\A and of K\A\B, but
            // not of K\A\B\C. An exception partway through keeps whatever was added before it.
            if (depth > 0)
                foreach (var subName in key.GetSubKeyNames())
                    result[$"[{subName}]"] = DumpKeyRecursive($@"{path}\{subName}", depth - 1);
        }
        catch { }
        return result;
    }

    private static string RunCmd(string exe, string args)
    {
        try
        {
            // Both output streams are redirected, and stdout is decoded as UTF-8. No window is
            // shown.
            using var p = new System.Diagnostics.Process();
            p.StartInfo = new System.Diagnostics.ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            p.Start();
            // ReadToEnd returns only when the process closes its output, so the 30-second
            // WaitForExit applies after both streams have been fully read. The exit code is not
            // examined.
            var stdout = p.StandardOutput.ReadToEnd();
            var stderr = p.StandardError.ReadToEnd();
            p.WaitForExit(30000);
            // stderr is returned only when stdout is blank and stderr is not. For example, a
            // command that prints only an error message returns that message.
            return string.IsNullOrWhiteSpace(stdout) && !string.IsNullOrWhiteSpace(stderr) ? stderr : stdout;
        }
        catch (Exception ex) { return $"(error: {ex.Message})"; }
    }

    /// <summary>
    /// All certutil calls share RunCmd's return rules, so a failure shows up as text inside the
    /// stored entry.
    /// </summary>
    private static string RunCertutil(string args) => RunCmd("certutil", args);

    private static bool IsElevated()
    {
        try
        {
            // This checks the current token against the built-in Administrators role. Any
            // exception counts as not elevated.
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            var p = new System.Security.Principal.WindowsPrincipal(id);
            return p.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// New options are built on each call. Output is indented, and property names stay as declared.
    /// </summary>
    private static string Json(object obj) =>
        JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = true });

    private static void Step(string msg)
    {
        // The trimmed message is kept so Ok can log it. The padded console text has no newline, so
        // Ok, or a Warn, finishes the line.
        _currentStep = msg.Trim();
        Console.ForegroundColor = ConsoleColor.DarkGray;
        Console.Write($"  {msg,-46}");
        Console.ResetColor();
    }

    private static void Ok(string extra = "")
    {
        Console.ForegroundColor = ConsoleColor.Green;
        // The console shows " OK", or the extra text in its place. The log keeps the step name
        // together with the extra text.
        Console.WriteLine(string.IsNullOrEmpty(extra) ? " OK" : " " + extra);
        Console.ResetColor();
        Log("OK  : " + _currentStep + (string.IsNullOrEmpty(extra) ? "" : " — " + extra));
        _currentStep = "";
    }

    private static void Warn(string msg)
    {
        // Warnings appear on the console and in the run log with a WARN prefix. Unlike Ok, this
        // leaves _currentStep unchanged.
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine("  ⚠  " + msg);
        Console.ResetColor();
        Log("WARN: " + msg);
    }

    private static void Info(string msg)
    {
        // Info messages go to the console only and are never written to the run log.
        Console.ForegroundColor = ConsoleColor.White;
        Console.WriteLine("  " + msg);
        Console.ResetColor();
    }

    private static void Log(string msg)
        => RunLog.AppendLine($"[{DateTime.Now:HH:mm:ss}] {msg}");

    private static void Pause()
    {
        Console.WriteLine();
        Console.WriteLine("  Press any key to exit...");
        // Passing true reads the key without echoing it to the console.
        Console.ReadKey(true);
    }
}
