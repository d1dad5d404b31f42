/*
 * Builds a configuration snapshot of one Windows server by opening its HKLM hive, directly when
 * the name is this machine or "localhost" and through the remote registry otherwise, and filling a
 * single ServerCollectionData. Registry values are swept into typed buckets keyed
 * "path#valueName"; around them the code adds subkey lists, installed products, IIS pools,
 * bindings and web.config text, Group Policy settings parsed from Registry.pol files, and
 * certificate entries. Each stage has its own catch, so a failing stage leaves its part empty and
 * the scan goes on. Certificates are first decoded from store Blob values through
 * ExtractCertDerFromBlob and BuildCertificateEntry, then topped up by a PowerShell query when an
 * entry has no EKU text. Null is returned only when the hive cannot be opened or an exception
 * escapes the per-stage handlers.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Lordalin.Models;

namespace Lordalin.Services;

/// <summary>
/// Collects live registry, WMI, IIS, Group Policy and certificate store data from a
/// remote (or local) server. Remote hosts are read through
/// <see cref="Microsoft.Win32.RegistryKey.OpenRemoteBaseKey"/>; the local host is read
/// through <see cref="Microsoft.Win32.Registry.LocalMachine"/> directly.
/// </summary>
public static class ServerScanService
{
    /// <summary>
    /// Returns a filled ServerCollectionData, or null when the registry hive cannot be opened or an
    /// exception escapes the per-stage catches. The role string controls the extra certificate,
    /// WebHosting and key-ACL stages further down.
    /// </summary>
    public static ServerCollectionData? CollectFromServer(string server, string role)
    {
        // Log lines carry only the anonymised form of the server name, while data.Hostname below
        // stores the name exactly as passed in.
        var serverAnon = AppLogger.AnonServer(server);
        // The stopwatch handle from VerboseStart is closed by VerboseEnd on each of the three exit
        // paths, with a success flag of true only on the normal return.
        var sw = AppLogger.VerboseStart("CollectFromServer " + serverAnon + " role=" + role);
        // Declared outside both try blocks so the finally at the end can reach it; it stays null
        // only if the first try fails, and that path returns before the second try is entered.
        RegistryKey? hklm = null;
        // ToUnc reads this flag when it is called rather than when it is declared, so it must not
        // be called before the first try has assigned it.
        bool isLocalServer = false;

        // Maps a local drive path on the target (e.g. C:\inetpub) to its admin share
        // when the target is remote.
        string ToUnc(string localPath)
        {
            // Rewrites only paths that start with a drive letter and colon and have at least three
            // characters: for remote host SRV1, "C:\inetpub\wwwroot\web.config" becomes
            // "\\SRV1\C$\inetpub\wwwroot\web.config", while "C:" or a relative path passes through
            // unchanged.
            if (!isLocalServer && localPath.Length >= 3 && localPath[1] == ':')
                return $@"\\{server}\{localPath[0]}$\{localPath.Substring(3)}";
            // On the local host the drive path is used as it is, since the file is on this
            // machine.
            return localPath;
        }

        try
        {
            // The name comparison is textual and case-insensitive, so "srv1" matches a machine
            // named SRV1, but a fully qualified name or an IP address of this machine takes the
            // remote-registry path.
            isLocalServer = server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                         || server.Equals("localhost", StringComparison.OrdinalIgnoreCase);
            AppLogger.Verbose($"  CollectFromServer {serverAnon} local={isLocalServer}");
            // Any exception thrown while opening the remote hive is caught below and turns the
            // whole scan into a null result.
            hklm = isLocalServer
                ? Microsoft.Win32.Registry.LocalMachine
                : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server);
        }
        catch (Exception ex)
        {
            AppLogger.Verbose($"  CollectFromServer {serverAnon} registry-open failed [{ex.GetType().Name}]");
            AppLogger.VerboseEnd(sw, "CollectFromServer " + serverAnon, false);
            // Callers get null, not a partly filled object, when the hive is unreachable.
            return null;
        }

        // Everything from here on writes into one data object; only an exception outside the
        // per-stage catches reaches the outer catch and discards it.
        try
        {

            // CollectedAt is local time in "yyyy-MM-ddTHH:mm:ss" form with no offset.
            var data = new ServerCollectionData
            {
                Hostname = server,
                Role = role,
                CollectedAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                CollectorVersion = "Lordalin-LiveScan",
            };

            // SweepKey swallows its own failures, so a path missing on this server adds nothing
            // and the loop goes on; this sweep must run before the OS version fields are read from
            // RegStrings further down.
            foreach (var path in _sweepPaths)
                SweepKey(hklm, path, data);

            // Service-existence sweep entries — populates RegExists without
            // relying on any particular value being present.
            foreach (var path in _serviceExistenceKeys)
                SweepKey(hklm, path, data);

            // CertSvc service sub-key enumeration.
            // Populate RegSubKeys for the Configuration container and every
            // sub-key beneath it, and sweep each CA key and its CSP sub-key.
            try
            {
                // The using declaration keeps the Configuration key open until the end of this try
                // block, which spans the whole per-CA loop.
                using var certSvcCfg = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration");
                // When CertSvc has no Configuration key, nothing from this stage is recorded, not
                // even in RegExists.
                if (certSvcCfg != null)
                {
                    const string cfgPath = @"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration";
                    // Added directly because this container is not in the sweep lists.
                    data.RegExists.Add(cfgPath);
                    // Stored even when the list is empty, unlike the per-CA subkey lists below,
                    // which are stored only when non-empty.
                    data.RegSubKeys[cfgPath] = new List<string>(certSvcCfg.GetSubKeyNames());

                    // The subkey names are read a second time here rather than reused from the
                    // list just stored.
                    foreach (var caName in certSvcCfg.GetSubKeyNames())
                    {
                        const string cspSuffix = @"\CSP";
                        // For a CA subkey named "MyCA" the paths are
                        // "...\CertSvc\Configuration\MyCA" and
                        // "...\CertSvc\Configuration\MyCA\CSP".
                        var caPath = cfgPath + @"\" + caName;
                        var cspPath = caPath + cspSuffix;

                        // SweepKey opens each path again from hklm by its full name and records
                        // every value under "path#valueName".
                        SweepKey(hklm, caPath, data);   // populates RegExists["...\caName"]
                        SweepKey(hklm, cspPath, data);  // populates RegExists["...\caName\CSP"]

                        // A failure on one CA only drops that CA's subkey list; the loop carries
                        // on with the next CA.
                        try
                        {
                            using var caKey = hklm.OpenSubKey(caPath);
                            if (caKey != null)
                            {
                                var caSubKeys = caKey.GetSubKeyNames();
                                // A path missing from RegSubKeys therefore means either no subkeys
                                // or an unreadable key; the two cases are not told apart.
                                if (caSubKeys.Length > 0)
                                    data.RegSubKeys[caPath] = new List<string>(caSubKeys);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // OCSP service keys: the Parameters sub-keys (each swept one level deeper)
            // and the Responder AuditFilter DWORD.
            const string ocspPxPath        = @"SYSTEM\CurrentControlSet\Services\OCSPSvc\Parameters";
            // The Responder key is not swept; only the AuditFilter value is read from it below.
            const string ocspRespPath      = @"SYSTEM\CurrentControlSet\Services\OCSPSvc\Responder";
            // Uses the same "path#valueName" form that SweepKey writes, so consumers can look up
            // this DWORD like any swept value.
            const string ocspAuditFilterPath = @"SYSTEM\CurrentControlSet\Services\OCSPSvc\Responder#AuditFilter";
            // The Parameters stage and the Responder stage have separate catches, so a failure in
            // one does not skip the other.
            try
            {
                using (var ocspPx = hklm.OpenSubKey(ocspPxPath))
                {
                    if (ocspPx != null)
                    {
                        // Recorded here as well as by the SweepKey call below.
                        data.RegExists.Add(ocspPxPath);
                        var ocspSubKeys = ocspPx.GetSubKeyNames();
                        // Stored only when the key has subkeys.
                        if (ocspSubKeys.Length > 0)
                            data.RegSubKeys[ocspPxPath] = new List<string>(ocspSubKeys);

                        // The Parameters key's own values are swept, then each of its direct
                        // subkeys is swept one level down; deeper levels are not visited.
                        SweepKey(hklm, ocspPxPath, data);

                        foreach (var snapName in ocspSubKeys)
                        {
                            var snapPath = ocspPxPath + @"\" + snapName;
                            SweepKey(hklm, snapPath, data);
                        }
                    }
                }
            }
            catch { }

            // A value of any type other than a 32-bit integer leaves no entry in RegDWords.
            try
            {
                using (var ocspResp = hklm.OpenSubKey(ocspRespPath))
                {
                    if (ocspResp != null)
                    {
                        data.RegExists.Add(ocspRespPath);
                        var afVal = ocspResp.GetValue("AuditFilter");
                        // The registry API returns REG_DWORD values boxed as int, so the pattern
                        // match keeps only those; a QWORD or a string value is ignored.
                        if (afVal is int afInt)
                            data.RegDWords[ocspAuditFilterPath] = afInt;
                    }
                }
            }
            catch { }

            // CA certificate store: enumerate key names and read Blob binaries.
            try
            {
                // Reads the CA\Certificates store under HKLM, one subkey per certificate.
                const string rootStorePath = @"SOFTWARE\Microsoft\SystemCertificates\CA\Certificates";
                using var rootStoreKey = hklm.OpenSubKey(rootStorePath);
                if (rootStoreKey != null)
                {
                    data.RegExists.Add(rootStorePath);
                    // Each subkey name is recorded exactly as it appears in the registry; no
                    // spaces are stripped and the case is not changed here.
                    var thumbs = rootStoreKey.GetSubKeyNames();
                    if (thumbs.Length > 0)
                        data.RegSubKeys[rootStorePath] = new List<string>(thumbs);
                    // Each certificate has its own catch, so one unreadable entry does not stop
                    // the rest.
                    foreach (var thumb in thumbs)
                    {
                        try
                        {
                            var thumbPath = rootStorePath + @"\" + thumb;
                            // Opened relative to the store key; a subkey removed between listing
                            // and opening yields null, which the null-conditional below handles.
                            using var thumbKey = rootStoreKey.OpenSubKey(thumb);
                            var blobVal = thumbKey?.GetValue("Blob") as byte[];
                            // Only byte-array values are stored, as Base64 under "path\name#Blob"
                            // built from the raw subkey name; a Blob of any other type is skipped.
                            if (blobVal != null)
                                data.RegBinaries[thumbPath + "#Blob"] = Convert.ToBase64String(blobVal);
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // Both the native and the WOW6432Node uninstall roots are read, in that order; a
            // product listed under both keeps the version and publisher from the first root.
            foreach (var uninstallRoot in _uninstallPaths)
            {
                try
                {
                    using var uninstallKey = hklm.OpenSubKey(uninstallRoot);
                    // A missing root is skipped without counting as an error.
                    if (uninstallKey == null) continue;

                    // Each product subkey has its own catch, so one unreadable product does not
                    // stop the listing.
                    foreach (var subName in uninstallKey.GetSubKeyNames())
                    {
                        try
                        {
                            using var productKey = uninstallKey.OpenSubKey(subName);
                            if (productKey == null) continue;

                            // All three values are converted to text and cleaned of XML-invalid
                            // characters; a missing value becomes an empty string.
                            var displayName    = StripXmlInvalid(productKey.GetValue("DisplayName")?.ToString()    ?? "");
                            var displayVersion = StripXmlInvalid(productKey.GetValue("DisplayVersion")?.ToString() ?? "");
                            var publisher      = StripXmlInvalid(productKey.GetValue("Publisher")?.ToString()      ?? "");

                            // Subkeys without a DisplayName are left out of both lists, even when
                            // they have a version or a publisher.
                            if (!string.IsNullOrEmpty(displayName))
                            {
                                // Case-insensitive linear duplicate check: "Foo Agent" and "FOO
                                // AGENT" count as one product, and the first spelling seen is
                                // kept.
                                if (!data.InstalledProducts.Contains(displayName, StringComparer.OrdinalIgnoreCase))
                                    data.InstalledProducts.Add(displayName);
                                // Entries are de-duplicated by name alone, so the first version
                                // and publisher seen for a name are kept and later ones are
                                // dropped.
                                if (!data.InstalledProductEntries.Any(e => e.DisplayName.Equals(displayName, StringComparison.OrdinalIgnoreCase)))
                                    data.InstalledProductEntries.Add(new InstalledProductEntry
                                    {
                                        DisplayName    = displayName,
                                        DisplayVersion = displayVersion,
                                        Publisher      = publisher,
                                    });
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // OS version fields for the executive brief.
            data.OsBuildNumber       = data.RegStr(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild")      ?? "";
            // RegStr reads what the CurrentVersion sweep put in RegStrings, so these four fields
            // are right only because that path is in _sweepPaths and was swept earlier; a missing
            // value gives "".
            data.OsDisplayVersion    = data.RegStr(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion")    ?? "";
            data.OsProductName       = data.RegStr(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName")       ?? "";
            data.OsInstallationType  = data.RegStr(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType") ?? "";

            // Domain-vs-Workgroup membership, read from Win32_ComputerSystem via WMI
            // on the scanned host.
            try
            {
                // "." addresses the local WMI namespace; a remote host is addressed by the name as
                // passed in.
                var wmiTarget = isLocalServer ? "." : server;
                // A 10-second timeout is set on the connection options used for this scope.
                var connOpts  = new ConnectionOptions { Timeout = TimeSpan.FromSeconds(10) };
                var wmiScope  = new ManagementScope($@"\\{wmiTarget}\root\cimv2", connOpts);
                // An unreachable host or denied access throws here and is caught below, leaving
                // PartOfDomain at whatever value it already had.
                wmiScope.Connect();
                using var searcher = new ManagementObjectSearcher(
                    wmiScope, new SelectQuery("SELECT PartOfDomain FROM Win32_ComputerSystem"));
                // Only the PartOfDomain property is requested, which keeps the query small.
                foreach (ManagementBaseObject mo in searcher.Get())
                {
                    // The first result carrying a boolean sets the field and ends the loop; a null
                    // or non-boolean property is passed over.
                    if (mo["PartOfDomain"] is bool partOfDomain)
                    {
                        data.PartOfDomain = partOfDomain;
                        break;
                    }
                }
                // Prints "(unknown)" when no result gave a boolean.
                AppLogger.Verbose($"  CollectFromServer {serverAnon}: PartOfDomain=" + (data.PartOfDomain?.ToString() ?? "(unknown)"));
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, never its message.
                AppLogger.Verbose($"  CollectFromServer {serverAnon}: PartOfDomain WMI query failed [{ex.GetType().Name}] — falling back to Netlogon-derived signal.");
            }

            // CAPolicy.inf content.
            try
            {
                // The remote path goes through the admin$ share, which maps to the Windows
                // directory, so both branches point at the same file location on the target.
                string caPolicyPath = isLocalServer
                    ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "CAPolicy.inf")
                    : $@"\\{server}\admin$\CAPolicy.inf";
                // When the file is absent CaPolicyInfContent keeps its previous value; read errors
                // are swallowed by the catch.
                if (System.IO.File.Exists(caPolicyPath))
                    data.CaPolicyInfContent = StripXmlInvalid(System.IO.File.ReadAllText(caPolicyPath));
            } catch { }

            // IIS sites, application pools and bindings.
            try
            {
                // IisService.GetInfo is treated as successful only when its Error is null;
                // otherwise every IIS field keeps its previous value.
                var iisInfo = IisService.GetInfo(server);
                // All four IIS sub-stages and the double-escaping read share this one catch, so an
                // exception in one skips the ones after it.
                if (iisInfo.Error == null)
                {
                    // Set before any pool or site is read, so it stays true even when a later
                    // sub-stage throws.
                    data.IisInstalled = true;

                    // App pool identity accounts.
                    // For ApplicationPoolIdentity the runtime account is derived: IIS AppPool\<PoolName>.
                    // Built-in principals are stored as their NT AUTHORITY account.
                    foreach (var pool in iisInfo.AppPools)
                    {
                        // Derive the concrete principal for this app pool.
                        string iisPrincipal = pool.ProcessModel?.IdentityType switch
                        {
                            "LocalSystem"              => "NT AUTHORITY\\SYSTEM",
                            "LocalService"             => "NT AUTHORITY\\LOCAL SERVICE",
                            "NetworkService"           => "NT AUTHORITY\\NETWORK SERVICE",
                            "ApplicationPoolIdentity"  => !string.IsNullOrEmpty(pool.ProcessModel?.UserName)
                                                             ? pool.ProcessModel!.UserName
                                                             : $@"IIS AppPool\{pool.Name}",
                            _                          => pool.ProcessModel?.UserName ?? pool.ProcessModel?.IdentityType ?? $@"IIS AppPool\{pool.Name}",
                        };
                        // TryAdd keeps the first account seen for a pool name; a null ProcessModel
                        // falls to the default arm, which gives "IIS AppPool\<name>", for example
                        // "IIS AppPool\DefaultAppPool".
                        if (!string.IsNullOrEmpty(iisPrincipal))
                            data.IisAppPoolAccounts.TryAdd(pool.Name, iisPrincipal);
                    }

                    // Site/application → AppPool mapping. Key: "<siteName><appPath>",
                    // e.g. "Default Web Site/ca" or "Default Web Site/".
                    foreach (var site in iisInfo.Sites)
                    {
                        // Applications without a pool are skipped, and when two apps build the
                        // same key the first mapping wins.
                        foreach (var app in site.Apps)
                        {
                            // The key is the plain concatenation of site name and application
                            // path, with no separator added.
                            if (!string.IsNullOrEmpty(app.AppPool))
                                data.IisAppToPool.TryAdd(site.Name + app.Path, app.AppPool);
                        }
                    }

                    // Read the web.config file of each application's root virtual directory.
                    foreach (var site in iisInfo.Sites)
                    {
                        // Only the root virtual directory of each application is checked;
                        // web.config files in nested virtual directories are not read.
                        foreach (var app in site.Apps)
                        {
                            // The root virtual directory is the one whose path is exactly "/".
                            var rootVDir = app.VirtualDirs.FirstOrDefault(v => v.Path == "/");
                            // Applications without a root directory or a physical path are
                            // skipped.
                            if (rootVDir == null || string.IsNullOrEmpty(rootVDir.PhysicalPath)) continue;

                            // For remote host SRV1, a physical path of "C:\inetpub\wwwroot" yields
                            // "\\SRV1\C$\inetpub\wwwroot\web.config"; a path without a drive
                            // letter is left unchanged by ToUnc.
                            var webConfigPath = ToUnc(System.IO.Path.Combine(rootVDir.PhysicalPath, "web.config"));
                            // A missing or unreachable file is skipped quietly.
                            if (!System.IO.File.Exists(webConfigPath)) continue;

                            try
                            {
                                // Each file has its own catch, so one unreadable web.config does
                                // not stop the others.
                                var xml  = System.IO.File.ReadAllText(webConfigPath);
                                var key  = site.Name + app.Path;
                                // Uses the same "<siteName><appPath>" key as IisAppToPool, so a
                                // config can be joined to its pool; a later app with the same key
                                // overwrites the earlier text.
                                data.WebConfigFiles[key] = StripXmlInvalid(xml);
                            }
                            catch { }
                        }
                    }

                    // Binding certificate thumbprints and HTTP/HTTPS binding URLs.
                    foreach (var site in iisInfo.Sites)
                    {
                        foreach (var b in site.Bindings)
                        {
                            // Thumbprints are normalised by removing spaces and upper-casing, the
                            // same form used for the store entries later in the scan, so the two
                            // can be matched.
                            if (!string.IsNullOrEmpty(b.CertThumbprint))
                                data.IisHttpsBindingThumbprints.Add(b.CertThumbprint.Replace(" ", "").ToUpperInvariant());

                            // A null protocol becomes "", and only "http" and "https" after
                            // trimming and lower-casing produce a URL.
                            var proto = (b.Protocol ?? "").Trim().ToLowerInvariant();
                            if (proto is "http" or "https")
                            {
                                // BindingInformation format: "ip:port:hostheader" (e.g. ":80:", "*:443:host.example.com")
                                var parts = (b.BindingInformation ?? "").Split(':');
                                // A missing or empty IP part becomes "*".
                                var ip   = parts.Length >= 1 && !string.IsNullOrEmpty(parts[0]) ? parts[0] : "*";
                                // A missing port falls back to 443 for https and 80 for http.
                                var port = parts.Length >= 2 && !string.IsNullOrEmpty(parts[1]) ? parts[1] : (proto == "https" ? "443" : "80");
                                var host = parts.Length >= 3 && !string.IsNullOrEmpty(parts[2]) ? parts[2] : ip;
                                var bindingUrl = $"{proto}://{host}:{port}";
                                // The duplicate check is exact and case-sensitive, and the list
                                // collects bindings from every site, not only the default one.
                                if (!data.IisDefaultSiteBindings.Contains(bindingUrl))
                                    data.IisDefaultSiteBindings.Add(bindingUrl);
                            }
                        }
                    }

                    // Double escaping: only an explicit false maps to 0.
                    var de = IisService.GetAllowDoubleEscaping(server);
                    // true gives 1 and false gives 0; any other result of the call also gives 1.
                    data.IisAllowDoubleEscaping = de != false ? 1 : 0;
                }
            } catch { }

            // Autoenrollment registry policy (HKLM: SOFTWARE\Policies and SOFTWARE\Microsoft)
            try
            {
                // Both paths are read, and each value is stored under its own path, so the policy
                // and the local setting can both be present.
                foreach (var aePath in new[]
                {
                    @"SOFTWARE\Policies\Microsoft\Cryptography\AutoEnrollment",
                    @"SOFTWARE\Microsoft\Cryptography\AutoEnrollment",
                })
                {
                    // The using declaration disposes the key at the end of each loop pass.
                    using var k = hklm.OpenSubKey(aePath);
                    // A missing key is skipped without being recorded in RegExists.
                    if (k == null) continue;
                    data.RegExists.Add(aePath);
                    var aeVal = k.GetValue("AEPolicy");
                    // Only a 32-bit integer AEPolicy is kept, stored as "<path>#AEPolicy".
                    if (aeVal is int aeInt)
                        data.RegDWords[aePath + "#AEPolicy"] = aeInt;
                }
            } catch { }

            // Applied Group Policy Objects — reads the machine-scope GPO list from the
            // registry. Populates AppliedGpos and LocalPolicySettings.
            try
            {
                // Each subkey under this key describes one GPO applied to the machine.
                const string gpoRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\State\Machine\GPObjects";
                using var gpoKey = hklm.OpenSubKey(gpoRoot);
                if (gpoKey != null)
                {
                    // The domain comes from the machine running the scan, not from the scanned
                    // host, and is used only to build SYSVOL paths; when it is empty, GPO settings
                    // stay empty.
                    var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                    // Each GPO has its own catch, so one bad entry is skipped without stopping the
                    // list.
                    foreach (var gpoGuid in gpoKey.GetSubKeyNames())
                    {
                        try
                        {
                            using var gpoEntry = gpoKey.OpenSubKey(gpoGuid);
                            if (gpoEntry == null) continue;
                            // Falls back to the subkey name when DisplayName is missing.
                            var name  = gpoEntry.GetValue("DisplayName")?.ToString() ?? gpoGuid;
                            var link  = gpoEntry.GetValue("GPOLink")?.ToString() ?? "";
                            // A missing AppliedOrder becomes 0; a value that cannot be converted
                            // throws, and that GPO is then dropped by the per-GPO catch.
                            var order = Convert.ToInt32(gpoEntry.GetValue("AppliedOrder") ?? 0);
                            var appliedGpo = new AppliedGpoEntry
                            {
                                Guid  = gpoGuid,
                                Name  = name,
                                Link  = link,
                                Order = order,
                            };
                            // Parse the GPO's Machine Registry.pol from SYSVOL to populate Settings
                            if (!string.IsNullOrEmpty(domain))
                            {
                                // For domain "corp.example" and subkey "{X}" this reads
                                // "\\corp.example\SYSVOL\corp.example\Policies\{X}\Machine\Registry.pol".
                                var polPath = $@"\\{domain}\SYSVOL\{domain}\Policies\{gpoGuid}\Machine\Registry.pol";
                                // ParseRegistryPol returns an empty list for a missing, short or
                                // unreadable file, so the GPO is still recorded, just without
                                // settings.
                                appliedGpo.Settings.AddRange(ParseRegistryPol(polPath));
                            }
                            // The entry is added whether or not any settings were parsed.
                            data.AppliedGpos.Add(appliedGpo);
                        }
                        catch { }
                    }
                }

                // Read the on-machine Registry.pol for the local policy state.
                string pPath = isLocalServer
                    ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"System32\GroupPolicy\Machine\Registry.pol")
                    : $@"\\{server}\admin$\System32\GroupPolicy\Machine\Registry.pol";
                // This read shares the try with the GPO enumeration above, so an exception thrown
                // outside the per-GPO catch also skips the local Registry.pol.
                data.LocalPolicySettings.AddRange(ParseRegistryPol(pPath));
            }
            catch { }

            // Fallback: if no GPOs were found in the registry of a remote host, try LDAP.
            if (data.AppliedGpos.Count == 0 && !isLocalServer)
            {
                // Used only for remote hosts with no GPOs found in the registry; a local scan with
                // none keeps the list empty.
                try
                {
                    // Any exception from the LDAP lookup leaves AppliedGpos empty.
                    var ldapGpos = GpoService.GetAppliedGposViaLdap(server);
                    data.AppliedGpos.AddRange(ldapGpos);
                }
                catch { }
            }

            // Certificate store enumeration for CA/NDES/CEP roles
            bool isCaOrNdesRole = role.Contains("NDES", StringComparison.OrdinalIgnoreCase)
                               || role.Contains("CEWS", StringComparison.OrdinalIgnoreCase)
                               || role.Contains("CEPS", StringComparison.OrdinalIgnoreCase)
                               || role.Contains("CA",   StringComparison.OrdinalIgnoreCase);
            // The role checks are case-insensitive substring tests, so roles such as "SubCA",
            // "NDES" or "CEPS-Web" all qualify.
            if (isCaOrNdesRole)
            {
                // Reads the machine's personal ("My") store straight from the registry rather than
                // through the X509 store API.
                try
                {
                    using var storeKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\SystemCertificates\MY\Certificates");
                    if (storeKey != null)
                    {
                        // Each subkey name is a certificate thumbprint as stored in the registry.
                        var thumbs = storeKey.GetSubKeyNames();
                        data.RegExists.Add(@"SOFTWARE\Microsoft\SystemCertificates\MY\Certificates");
                        // Stored even when the store is empty.
                        data.RegSubKeys[@"SOFTWARE\Microsoft\SystemCertificates\MY\Certificates"] = new List<string>(thumbs);

                        // Every subkey yields exactly one entry unless it duplicates one already
                        // listed: a fully parsed entry when the Blob can be decoded, otherwise a
                        // bare one holding only the thumbprint and store.
                        foreach (var thumbRaw in thumbs)
                        {
                            // Normalize thumbprint: remove spaces, uppercase
                            var thumbNorm = thumbRaw.Replace(" ", "").ToUpperInvariant();
                            // Compares with spaces removed and case ignored, so "ab cd" and "ABCD"
                            // count as the same certificate.
                            if (data.CertificateEntries.Any(e =>
                                e.Thumbprint.Replace(" ", "").Equals(thumbNorm,
                                StringComparison.OrdinalIgnoreCase)))
                                continue;

                            // Bare entry with the normalized key name, replaced below
                            // when the Blob can be parsed.
                            var entry = new CertificateEntry { Thumbprint = thumbNorm, Store = "My" };

                            // Read Blob binary to extract DER-encoded certificate bytes
                            try
                            {
                                // Opened with the raw subkey name, since the normalised form may
                                // not match the registry spelling.
                                using var certKey = storeKey.OpenSubKey(thumbRaw);
                                var blobVal = certKey?.GetValue("Blob") as byte[];
                                // Without a byte-array Blob the bare entry is kept.
                                if (blobVal != null)
                                {
                                    // Unlike the CA store above, this Base64 copy is keyed by the
                                    // normalised thumbprint.
                                    data.RegBinaries[@"SOFTWARE\Microsoft\SystemCertificates\MY\Certificates\" + thumbNorm + "#Blob"] =
                                        Convert.ToBase64String(blobVal);
                                    // Returns null when no certificate element is found or an
                                    // element runs past the end of the Blob.
                                    var der = ExtractCertDerFromBlob(blobVal);
                                    if (der != null)
                                    {
                                        // Returns null when the bytes are not a valid certificate;
                                        // the parsed entry takes its thumbprint from the
                                        // certificate itself, not from the subkey name.
                                        var parsed = BuildCertificateEntry(der, "My");
                                        if (parsed != null)
                                            entry = parsed;
                                    }
                                }
                            }
                            catch { }

                            // Added after the inner catch, so a failed Blob read still leaves the
                            // bare entry in the list.
                            data.CertificateEntries.Add(entry);
                        }
                    }
                }
                catch { }

                // Supplement certs that have no parseable EKU data via PowerShell X509 store.
                if (data.CertificateEntries.Any(e => string.IsNullOrEmpty(e.Purpose)))
                {
                    // Reached when any entry has an empty Purpose, which covers bare entries and
                    // parsed certificates without an EKU extension; the PowerShell query then runs
                    // once for the whole store.
                    try
                    {
                        // Each PowerShell entry already has a space-free, upper-case thumbprint,
                        // so it is matched against the registry entries case-insensitively.
                        foreach (var ps in CollectCertsViaPowerShell(server, isLocalServer))
                        {
                            var existing = data.CertificateEntries.FirstOrDefault(e =>
                                e.Thumbprint.Equals(ps.Thumbprint, StringComparison.OrdinalIgnoreCase));
                            // Only entries without EKU text are replaced; a parsed entry with a
                            // Purpose stays as it is.
                            if (existing != null && string.IsNullOrEmpty(existing.Purpose))
                            {
                                // Replace the bare entry with the rich PS entry
                                data.CertificateEntries.Remove(existing);
                                // The replacement is appended at the end, so the entry's position
                                // in the list changes.
                                data.CertificateEntries.Add(ps);
                            }
                            else if (existing == null)
                            {
                                // Certificates seen only by PowerShell are added as well, so the
                                // list can grow beyond the registry subkeys.
                                data.CertificateEntries.Add(ps);
                            }
                            // If existing has .Purpose already, keep it (Blob extraction succeeded)
                        }
                    }
                    catch { }
                }
            }

            // WebHosting certificate store blobs for NDES/CEP roles
            bool isNdesOrCepRole = role.Contains("NDES", StringComparison.OrdinalIgnoreCase)
                                || role.Contains("CEWS", StringComparison.OrdinalIgnoreCase)
                                || role.Contains("CEPS", StringComparison.OrdinalIgnoreCase);
            // Unlike the check above, a role matching only "CA" does not enter this stage.
            if (isNdesOrCepRole)
            {
                // Only Base64 copies of the Blob values are stored here; no certificate entries
                // are built for this store.
                try
                {
                    using var wh = hklm.OpenSubKey(@"SOFTWARE\Microsoft\SystemCertificates\WebHosting\Certificates");
                    if (wh != null)
                    {
                        // Recorded only when the key exists.
                        data.RegExists.Add(@"SOFTWARE\Microsoft\SystemCertificates\WebHosting\Certificates");
                        var whThumbs = wh.GetSubKeyNames();
                        // Stored even when the store is empty, with the raw subkey names.
                        data.RegSubKeys[@"SOFTWARE\Microsoft\SystemCertificates\WebHosting\Certificates"] = new List<string>(whThumbs);
                        // Each certificate has its own catch, so one unreadable entry does not
                        // stop the rest.
                        foreach (var thumb in whThumbs)
                        {
                            // Normalised the same way as the My store keys: spaces removed,
                            // upper-case.
                            var thumbNorm = thumb.Replace(" ", "").ToUpperInvariant();
                            try
                            {
                                // Opened with the raw subkey name.
                                using var certKey = wh.OpenSubKey(thumb);
                                var blobVal = certKey?.GetValue("Blob") as byte[];
                                if (blobVal != null)
                                {
                                    // Keyed by the normalised thumbprint, in the same
                                    // "...\Certificates\<thumb>#Blob" form as the My store.
                                    data.RegBinaries[@"SOFTWARE\Microsoft\SystemCertificates\WebHosting\Certificates\" + thumbNorm + "#Blob"] =
                                        Convert.ToBase64String(blobVal);
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            // Certificate Request Agent private key container ACLs for NDES.
            if (role.Contains("NDES", StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrEmpty(data.NdesServiceCertKeyAcls))
            {
                // Returns "" when PowerShell prints nothing; any exception leaves the field as it
                // was.
                try { data.NdesServiceCertKeyAcls = CollectNdesKeyAclsViaPowerShell(server, isLocalServer); }
                catch { }
            }

            // Called only after every collection stage above has written into data.
            data.PopulateFirewallRuleLists();

            // A single summary line of counts, so a verbose log shows which stages found nothing.
            AppLogger.Verbose($"  CollectFromServer {serverAnon} "
                + $"regStrings={data.RegStrings.Count} regExists={data.RegExists.Count} "
                + $"certs={data.CertificateEntries.Count} iis={data.IisDefaultSiteBindings.Count} "
                + $"fwGpo={data.FirewallGpoRuleValues.Count} fwLocal={data.FirewallLocalRuleValues.Count} "
                +  "gpos=" + data.AppliedGpos.Count);
            // Success is logged even when individual stages failed quietly.
            AppLogger.VerboseEnd(sw, "CollectFromServer " + serverAnon, true);
            // The finally block below still runs after this return and releases a remote hive.
            return data;
        }
        catch (Exception ex)
        {
            // Reached only by an exception outside the per-stage catches; everything gathered so
            // far is discarded.
            AppLogger.Verbose($"  CollectFromServer {serverAnon} unhandled [{ex.GetType().Name}]");
            AppLogger.VerboseEnd(sw, "CollectFromServer " + serverAnon, false);
            // A null here looks the same to callers as an unreachable host.
            return null;
        }
        finally
        {
            // Only dispose the remote HKLM handle. The local Registry.LocalMachine
            // singleton must NOT be disposed — that would break subsequent local
            // scans in the same process.
            try
            {
                // Disposal errors are swallowed so they cannot replace the value being returned.
                if (!isLocalServer) hklm?.Dispose();
            }
            catch { }
        }
    }

    // --------------------------------------------------------------------------
    // Private helpers
    // --------------------------------------------------------------------------

    /// <summary>
    /// Strip XML-illegal control characters (and U+007F / U+FFFE / U+FFFF) from a string,
    /// so captured registry and file text can be written to the XML-based reports.
    /// Tab, LF and CR are kept.
    /// </summary>
    private static string StripXmlInvalid(string s)
    {
        // Null and empty strings are returned unchanged, so callers that pass null get null back.
        if (string.IsNullOrEmpty(s)) return s;
        // A first read-only pass spots whether anything must be removed, so clean strings are
        // returned without allocating.
        bool hasInvalid = false;
        foreach (var c in s)
        {
            // C0 control characters except tab, line feed and carriage return are flagged.
            if (c < 0x20 && c != '\t' && c != '\n' && c != '\r') { hasInvalid = true; break; }
            // Also flags DEL and the two noncharacters at the top of the Basic Multilingual Plane;
            // surrogate code units are not checked.
            if (c == 0x7F || c == 0xFFFE || c == 0xFFFF) { hasInvalid = true; break; }
        }
        // The common case: the same instance is returned.
        if (!hasInvalid) return s;
        // Capacity is the input length, since the result can only be shorter.
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            // Keep tab / LF / CR; drop other C0 controls plus 7F/FFFE/FFFF.
            if (c < 0x20 && c != '\t' && c != '\n' && c != '\r') continue;
            if (c == 0x7F || c == 0xFFFE || c == 0xFFFF) continue;
            sb.Append(c);
        }
        // The cleaned copy has every character of the input except the removed ones, in the same
        // order.
        return sb.ToString();
    }

    /// <summary>
    /// Read all values from a registry key and add them to the appropriate typed
    /// bucket in the collection data object.
    /// </summary>
    private static void SweepKey(RegistryKey hklm, string path, ServerCollectionData data)
    {
        // Any failure to open the key is swallowed, so callers can sweep paths that exist only on
        // some servers or roles.
        try
        {
            // Opens the path relative to the hive handle given by the caller.
            using var key = hklm.OpenSubKey(path);
            // A missing key leaves no trace: nothing is added to RegExists or to the value
            // buckets.
            if (key == null) return;
            // Recorded before any value is read, so a key with no values or with only unreadable
            // values still shows as present.
            data.RegExists.Add(path);

            // Each value name gets its own try, so one failure costs only that value.
            foreach (var name in key.GetValueNames())
            {
                try
                {
                    // For path "SYSTEM\CurrentControlSet\Control\Lsa" and value
                    // "LmCompatibilityLevel" the key is
                    // "SYSTEM\CurrentControlSet\Control\Lsa#LmCompatibilityLevel"; the unnamed
                    // default value gives "path#".
                    string cacheKey = path + "#" + name;
                    // The value kind picks which bucket receives the value.
                    var kind = key.GetValueKind(name);
                    switch (kind)
                    {
                        case RegistryValueKind.DWord:
                        case RegistryValueKind.QWord:
                            // QWORD values share the DWORD bucket; a 64-bit value outside the int
                            // range throws on conversion and is dropped by the per-value catch.
                            data.RegDWords[cacheKey] = Convert.ToInt32(key.GetValue(name));
                            break;
                        case RegistryValueKind.MultiString:
                            // A null or non-array result becomes an empty list rather than being
                            // skipped.
                            var mvs = key.GetValue(name) as string[] ?? Array.Empty<string>();
                            // Each string of the multi-string is cleaned separately, keeping the
                            // order.
                            data.RegMultiStrings[cacheKey] = mvs.Select(StripXmlInvalid).ToList();
                            break;
                        case RegistryValueKind.Binary:
                            var bv = key.GetValue(name) as byte[];
                            // Stored as Base64 text, so it can go into text and XML output.
                            if (bv != null) data.RegBinaries[cacheKey] = Convert.ToBase64String(bv);
                            break;
                        default:
                            // Covers String, ExpandString and any other kind; environment
                            // references such as "%SystemRoot%" are kept unexpanded because of
                            // DoNotExpandEnvironmentNames.
                            var v = key.GetValue(name, "", RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString() ?? "";
                            // Text values are cleaned of XML-invalid characters before they are
                            // stored.
                            data.RegStrings[cacheKey] = StripXmlInvalid(v);
                            break;
                    }
                }
                catch
                {
                    // One unreadable value should not abort the rest of this key.
                }
            }
        }
        catch
        {
            // Key may not exist on this server version or role; that is not an error.
        }
    }

    // --- Registry.pol parser ---
    // Format: "PReg" (4 bytes) + version (4 bytes LE) then entries:
    // Each entry: [ + key_name(UTF-16LE) + ]; value:name(UTF-16LE) + ; + type(4 bytes LE) + ; + size(4 bytes LE) + ; + data(size bytes) + ]
    internal static List<GpoRegistrySetting> ParseRegistryPol(string filePath)
    {
        // Declared outside the try so that settings parsed before an exception are still returned.
        var results = new List<GpoRegistrySetting>();
        try
        {
            // A missing or unreachable file gives an empty list instead of an error.
            if (!File.Exists(filePath)) return results;
            var buf = File.ReadAllBytes(filePath);
            // At least the 4-byte signature and the 4-byte version must be present.
            if (buf.Length < 8) return results;

            // Validate magic
            if (Encoding.ASCII.GetString(buf, 0, 4) != "PReg") return results;

            // The version field is skipped without being checked.
            int i = 8; // skip header
            // The loop runs while more than four bytes remain; each pass either parses one entry
            // or skips ahead.
            while (i + 4 < buf.Length)
            {
                // Read opening bracket [
                if (buf[i] != 0x5B || buf[i + 1] != 0x00) { i += 2; continue; }
                // The opening bracket is a two-byte UTF-16LE character; when it is not found the
                // parser moves on two bytes at a time until it finds one.
                i += 2;

                // Read key name (null-terminated UTF-16LE)
                int kStart = i;
                while (i + 1 < buf.Length && !(buf[i] == 0 && buf[i + 1] == 0)) i += 2;
                // The byte count i - kStart is even, so the UTF-16LE decode produces whole
                // characters; the terminator is not included.
                string key = Encoding.Unicode.GetString(buf, kStart, i - kStart);
                // Skips the two-byte null terminator and the two-byte ";" without checking the
                // separator.
                i += 4; // skip null terminator + ;

                // Read value name (null-terminated UTF-16LE)
                int vnStart = i;
                while (i + 1 < buf.Length && !(buf[i] == 0 && buf[i + 1] == 0)) i += 2;
                // The value name is read the same way as the key name.
                string valueName = Encoding.Unicode.GetString(buf, vnStart, i - vnStart);
                // Same fixed four-byte skip as after the key name.
                i += 4; // skip null terminator + ;

                // Type (4 bytes LE)
                if (i + 3 >= buf.Length) break;
                // An entry cut short before its type field ends parsing, keeping what was parsed
                // so far.
                uint type = BitConverter.ToUInt32(buf, i); i += 4;

                // skip ;
                if (i + 1 >= buf.Length || buf[i] != 0x3B) break; i += 2;

                // Size (4 bytes LE)
                if (i + 3 >= buf.Length) break;
                // The size is read as unsigned and cast to int, so a value above int.MaxValue
                // turns negative and the data part is skipped.
                int size = (int)BitConverter.ToUInt32(buf, i); i += 4;

                // skip ;
                if (i + 1 >= buf.Length || buf[i] != 0x3B) break; i += 2;

                // Data
                string data = "";
                // Data that would run past the end of the buffer is not read, and i is not moved
                // past it.
                if (size > 0 && i + size <= buf.Length)
                {
                    // String types drop the last two bytes, the UTF-16 null terminator; a DWORD
                    // with bytes 01 00 00 00 becomes "1"; a multi-string keeps the nulls between
                    // its parts; any other type is stored as Base64.
                    data = type switch
                    {
                        1 or 2 => Encoding.Unicode.GetString(buf, i, Math.Max(0, size - 2)),  // SZ
                        4      => size >= 4 ? BitConverter.ToUInt32(buf, i).ToString() : "",    // DWORD
                        7      => Encoding.Unicode.GetString(buf, i, Math.Max(0, size - 2)),  // MULTI_SZ
                        _      => Convert.ToBase64String(buf, i, size),                          // binary / other
                    };
                    // Advances past the data only when it was read.
                    i += size;
                }

                // closing ]
                if (i + 1 < buf.Length && buf[i] == 0x5D) i += 2;

                // Entries with an empty key name are dropped; an entry with an empty value name is
                // kept.
                if (!string.IsNullOrEmpty(key))
                    results.Add(new GpoRegistrySetting { Key = key, ValueName = valueName, Type = (int)type, Data = data });
            }
        }
        catch { }
        // After an exception this is the partial list; after a normal end it holds every entry
        // with a key name.
        return results;
    }
    // --------------------------------------------------------------------------
    // Certificate store collection helpers
    // --------------------------------------------------------------------------

    static readonly Dictionary<string, string> s_ekuFriendlyNames =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "1.3.6.1.4.1.311.20.2.1", "Certificate Request Agent" },
        { "1.3.6.1.4.1.311.10.3.4",  "Encrypting File System" },
        { "1.3.6.1.4.1.311.10.3.11", "Key Recovery" },
        { "1.3.6.1.4.1.311.21.5",    "CA Encryption Certificate" },
        { "1.3.6.1.4.1.311.21.6",    "Key Recovery Agent" },
    };

    /// <summary>
    /// Uses PowerShell to read the LocalMachine\My X509 certificate store directly
    /// (thumbprint, EKU, template name, key size and algorithm).
    /// </summary>
    private static List<CertificateEntry> CollectCertsViaPowerShell(string server, bool isLocal)
    {
        // Returns an empty list when PowerShell fails, prints nothing or prints bad JSON.
        var results = new List<CertificateEntry>();
        // Every failure inside, including JSON parsing, is swallowed and leaves whatever entries
        // were built so far.
        try
        {
            // Local path: enumerate the LocalMachine\My X509 store directly.
            // Remote path: PowerShell Remoting via Invoke-Command (requires WinRM).
            string psServer = server.Replace("'", "''");
            // The server name is placed in a single-quoted PowerShell literal with its quotes
            // doubled; both branches run the same store script, remote hosts through
            // Invoke-Command. The script emits compact JSON with short property names T, S, I, F,
            // U, E, M, K, A, or "[]" when the store is empty, and takes the template name from the
            // raw extension bytes after their first two bytes.
            string psCmd = isLocal
                ? @"$store=New-Object System.Security.Cryptography.X509Certificates.X509Store('My',[System.Security.Cryptography.X509Certificates.StoreLocation]::LocalMachine);$store.Open([System.Security.Cryptography.X509Certificates.OpenFlags]::ReadOnly);$out=$store.Certificates|ForEach-Object{ $c=$_; $ekus=(($c.Extensions|Where-Object{$_ -is [System.Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension]})  |ForEach-Object{$_.EnhancedKeyUsages}|ForEach-Object{$_.Value})-join','; $v1=$c.Extensions|Where-Object{$_.Oid.Value -eq '1.3.6.1.4.1.311.20.2'}; $tmpl=if($v1){try{[System.Text.Encoding]::BigEndianUnicode.GetString($v1.RawData,2,$v1.RawData.Length-2)}catch{''}}else{''}; $ks=try{$c.PublicKey.Key.KeySize}catch{0}; [PSCustomObject]@{T=$c.Thumbprint;S=$c.Subject;I=$c.Issuer;  F=$c.NotBefore.ToString('o');U=$c.NotAfter.ToString('o');  E=$ekus;M=$tmpl;K=$ks;A=$c.GetKeyAlgorithm()}};$store.Close();if($out){$out|ConvertTo-Json -Compress}else{'[]'}"
                : $@"Invoke-Command -ComputerName '{psServer}' -ScriptBlock {{ {@"$store=New-Object System.Security.Cryptography.X509Certificates.X509Store('My',[System.Security.Cryptography.X509Certificates.StoreLocation]::LocalMachine);$store.Open([System.Security.Cryptography.X509Certificates.OpenFlags]::ReadOnly);$out=$store.Certificates|ForEach-Object{ $c=$_; $ekus=(($c.Extensions|Where-Object{$_ -is [System.Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension]})  |ForEach-Object{$_.EnhancedKeyUsages}|ForEach-Object{$_.Value})-join','; $v1=$c.Extensions|Where-Object{$_.Oid.Value -eq '1.3.6.1.4.1.311.20.2'}; $tmpl=if($v1){try{[System.Text.Encoding]::BigEndianUnicode.GetString($v1.RawData,2,$v1.RawData.Length-2)}catch{''}}else{''}; $ks=try{$c.PublicKey.Key.KeySize}catch{0}; [PSCustomObject]@{T=$c.Thumbprint;S=$c.Subject;I=$c.Issuer;  F=$c.NotBefore.ToString('o');U=$c.NotAfter.ToString('o');  E=$ekus;M=$tmpl;K=$ks;A=$c.GetKeyAlgorithm()}};$store.Close();if($out){$out|ConvertTo-Json -Compress}else{'[]'}"} }}";

            // RunProcess returns the exit code together with the output lines as an array.
            var (exitCode, psOut) = Lordalin.Helpers.ProcessHelper.RunProcess("powershell",
                new[] { "-NonInteractive", "-NoProfile", "-Command", psCmd }, 30_000);

            // A non-zero exit code or no output at all gives an empty list.
            if (exitCode != 0 || psOut.Length == 0) return results;
            // Output lines are joined with no separator, which keeps the compressed JSON intact
            // when it arrives as one line.
            var psText = string.Concat(psOut).Trim();
            // "[]" is the script's own marker for an empty store.
            if (string.IsNullOrEmpty(psText) || psText == "[]") return results;

            // A single certificate serializes as an object rather than an array
            if (psText.TrimStart().StartsWith("{")) psText = "[" + psText + "]";

            // Parse throws on output that is not valid JSON, and the catch below then returns the
            // list as it stands.
            using var doc = System.Text.Json.JsonDocument.Parse(psText);
            // A missing property or a JSON null gives "".
            string Prop(System.Text.Json.JsonElement el, string key)
                => el.TryGetProperty(key, out var v) ? v.GetString() ?? "" : "";

            // Each array element is one certificate object built by the script.
            foreach (var elem in doc.RootElement.EnumerateArray())
            {
                // Thumbprints get the same normalisation as the registry entries, so the merge in
                // CollectFromServer can match them.
                var thumb    = Prop(elem, "T").Replace(" ", "").ToUpperInvariant();
                var subj     = Prop(elem, "S");
                var issuer   = Prop(elem, "I");
                var validF   = Prop(elem, "F");
                var validT   = Prop(elem, "U");
                var ekus     = Prop(elem, "E");
                var tmpl     = Prop(elem, "M");
                // A missing or non-integer key size gives 0.
                var keySize  = elem.TryGetProperty("K", out var ks) && ks.TryGetInt32(out var ki) ? ki : 0;
                var keyAlgo  = Prop(elem, "A");

                // Translate EKU OID values to friendly names
                var ekuList = ekus.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(oid => s_ekuFriendlyNames.TryGetValue(oid.Trim(), out var n) ? n : oid.Trim())
                    .Where(n => !string.IsNullOrEmpty(n))
                    .ToList();

                // Elements with neither a thumbprint nor a subject are skipped.
                if (string.IsNullOrEmpty(thumb) && string.IsNullOrEmpty(subj)) continue;
                // A ValidTo that cannot be parsed counts as not expired.
                bool isExp = DateTime.TryParse(validT, out var dt) && dt < DateTime.UtcNow;
                // Purpose here is built only from the dictionary names and raw OIDs, so its
                // wording can differ from entries built by BuildCertificateEntry.
                results.Add(new CertificateEntry
                {
                    Thumbprint  = thumb,
                    Subject     = subj,
                    Issuer      = issuer,
                    ValidFrom   = validF,
                    ValidTo     = validT,
                    IsExpired   = isExp,
                    IsSelfSigned = !string.IsNullOrEmpty(subj) && subj == issuer,
                    Purpose     = string.Join(", ", ekuList),
                    Store       = "My",
                    Template    = tmpl,
                    KeySize     = keySize,
                    KeyAlgorithm = keyAlgo,
                });
            }
        }
        catch { }
        // Entries come back in the order PowerShell listed the certificates.
        return results;
    }


    /// <summary>
    /// Uses PowerShell to find every Certificate Request Agent cert in LocalMachine\My
    /// and dump the icacls output for its private key file (CAPI or CNG path).
    /// </summary>
    private static string CollectNdesKeyAclsViaPowerShell(string server, bool isLocal)
    {
        // The script picks certificates in LocalMachine\My that list the Certificate Request Agent
        // EKU. For each one it writes a "=== subject  [thumbprint] ===" header, then tries the
        // CAPI container name from the private key, else the container name parsed from certutil
        // output, checks the matching MachineKeys or Crypto\Keys file, appends its icacls output
        // or a "not found" line, and ends with a blank line. A fixed message is printed when no
        // certificate matched.
        string psBodyCommon =
            @"$aclOut=@();" +
            @"$certs=Get-ChildItem Cert:\LocalMachine\My -ErrorAction SilentlyContinue|" +
            @"  Where-Object{$_.EnhancedKeyUsageList.ObjectId -contains '1.3.6.1.4.1.311.20.2.1'};" +
            @"foreach($cert in @($certs)){" +
            @"  $thumb=$cert.Thumbprint;" +
            @"  $subj=$cert.Subject;" +
            @"  $aclOut+='=== '+$subj+'  ['+$thumb+'] ===';" +
            @"  try{" +
            @"    $keyName=$null;" +
            @"    try{$keyName=$cert.PrivateKey.CspKeyContainerInfo.UniqueKeyContainerName}catch{};" +
            @"    if($keyName){" +
            @"      $capiPath=""$env:ProgramData\Microsoft\Crypto\RSA\MachineKeys\$keyName"";" +
            @"      if(Test-Path $capiPath){" +
            @"        $aclOut+='Key file (CAPI): '+$capiPath;" +
            @"        $aclOut+=(icacls $capiPath 2>&1)" +
            @"      }else{$aclOut+='Key container: '+$keyName+'  (CAPI path not found)'}" +
            @"    }else{" +
            @"      $cuOut=(certutil -store My $thumb 2>&1)-join ""`n"";" +
            @"      if($cuOut -match 'Unique container name:\s+(.+)'){" +
            @"        $keyName=$Matches[1].Trim();" +
            @"        $cngPath=""$env:ProgramData\Microsoft\Crypto\Keys\$keyName"";" +
            @"        if(Test-Path $cngPath){" +
            @"          $aclOut+='Key file (CNG): '+$cngPath;" +
            @"          $aclOut+=(icacls $cngPath 2>&1)" +
            @"        }else{$aclOut+='Key container: '+$keyName+'  (CNG path not found)'}" +
            @"      }else{$aclOut+='Private key container: (unable to resolve)'}" +
            @"    }" +
            @"  }catch{$aclOut+='Private key ACL: (error: '+$_+')'}" +
            @"  $aclOut+=''" +
            @"};" +
            @"if($aclOut.Count -gt 0){$aclOut -join ""`n""}else{'(no Certificate Request Agent certs found in LocalMachine\My)'}";

        // The server name is placed in a single-quoted PowerShell literal, so its quotes are
        // doubled.
        string psServer = server.Replace("'", "''");
        // Only the output lines are kept; the exit code is ignored, so a failed run still returns
        // whatever text it printed.
        string[] psOut = isLocal
            ? Lordalin.Helpers.ProcessHelper.RunProcess("powershell", new[] { "-NonInteractive", "-NoProfile", "-Command", psBodyCommon }, 45_000).Item2
            : Lordalin.Helpers.ProcessHelper.RunProcess("powershell",
                new[] { "-NonInteractive", "-NoProfile", "-Command",
                        $@"Invoke-Command -ComputerName '{psServer}' -ScriptBlock {{ {psBodyCommon} }}" },
                45_000).Item2;

        // No output at all gives an empty string.
        if (psOut.Length == 0) return "";
        // Lines are joined with the platform newline and trimmed at both ends.
        var text = string.Join(Environment.NewLine, psOut).Trim();
        // Output that is only whitespace also gives an empty string.
        return string.IsNullOrEmpty(text) ? "" : text;
    }
    /// <summary>
    /// Walks a registry certificate Blob and returns the data of the element whose
    /// id is 32 (the encoded certificate).
    /// </summary>
    private static byte[]? ExtractCertDerFromBlob(byte[] blob)
    {
        // Each element has a 12-byte header:
        //   id (4 bytes)
        //   unused (4 bytes)
        //   length (4 bytes)
        // followed by length bytes of data.
        int pos = 0;
        // The loop runs only while a full 12-byte header fits in what remains.
        while (pos + 12 <= blob.Length)
        {
            // Header fields are read in the platform's byte order, which is little-endian on
            // Windows.
            var objectType = BitConverter.ToUInt32(blob, pos);    // element id
            // The middle four bytes of the header are skipped.
            var cbData = BitConverter.ToUInt32(blob, pos + 8);    // data length
            // pos now points at this element's data.
            pos += 12;
            // An element that claims more bytes than remain ends the walk with null.
            if (pos + (int)cbData > blob.Length) break;
            // A Blob with an element of id 3 and length 20 followed by one of id 32 and length 900
            // returns bytes 44 to 943: 12 + 20 bytes skipped, then a second 12-byte header.
            if (objectType == 32)
                return blob.AsSpan(pos, (int)cbData).ToArray();
            // Skips this element's data to reach the next header.
            pos += (int)cbData; // skip this object to find the next
        }
        // Null when no element has id 32.
        return null;
    }

    /// <summary>Builds a CertificateEntry from a raw DER certificate blob.</summary>
    private static CertificateEntry? BuildCertificateEntry(byte[] der, string storeName)
    {
        // Any exception, including a certificate that will not decode, gives null, and the caller
        // keeps its bare entry.
        try
        {
            // Disposed when the method returns, after every field below has been read.
            using var cert = new X509Certificate2(der);

            // Extract EKUs
            var ekuList = new List<string>();
            if (cert.Extensions["2.5.29.37"] is X509EnhancedKeyUsageExtension ekuExt)
            {
                // Each EKU in the extension is added in the order it appears.
                foreach (var oid in ekuExt.EnhancedKeyUsages)
                {
                    // A null OID value becomes "".
                    var value = oid.Value ?? "";
                    // Map well-known OIDs to friendly names
                    var friendly = !string.IsNullOrEmpty(oid.FriendlyName)
                        ? oid.FriendlyName
                        : (s_ekuFriendlyNames.TryGetValue(value, out var n) ? n : value);
                    // The platform's friendly name is tried first, then the local dictionary, then
                    // the raw OID text.
                    ekuList.Add(friendly);
                }
            }

            // Extract template name from CT_NAME_VALUE (1.3.6.1.4.1.311.20.2)
            string templateName = "";
            // The V1 extension holds the template name as text; it is tried first.
            var templateExt = cert.Extensions["1.3.6.1.4.1.311.20.2"];
            // Returns "" when the bytes are not a BMPString or are cut short.
            if (templateExt != null)
                templateName = ParseV1TemplateName(templateExt.RawData);

            // V2 template extension (1.3.6.1.4.1.311.21.7)
            if (string.IsNullOrEmpty(templateName))
            {
                // Used only when the V1 extension is missing or gave no name, so the template
                // field may hold an OID rather than a name.
                var v2Ext = cert.Extensions["1.3.6.1.4.1.311.21.7"];
                // Returns "" when the bytes are not shaped as expected.
                if (v2Ext != null)
                    templateName = ParseV2TemplateOid(v2Ext.RawData);
            }

            // Key algorithm and size; falls back to ECDsa when the key is not RSA.
            int keySize = 0;
            // GetKeyAlgorithm returns the key algorithm's OID as a string.
            string keyAlgorithm = cert.GetKeyAlgorithm() ?? "";
            // The key size stays 0 when neither an RSA nor an ECDSA key can be read or the read
            // throws.
            try
            {
                // Tried first; returns null when the public key is not RSA.
                using var rsa = cert.GetRSAPublicKey();
                // The key size is in bits.
                if (rsa != null)
                    keySize = rsa.KeySize;
                else
                {
                    // Only consulted when the key is not RSA; other key types leave the size at 0.
                    using var ec = cert.GetECDsaPublicKey();
                    // The ECDSA key size is also in bits.
                    if (ec != null) keySize = ec.KeySize;
                }
            }
            catch { }

            // Validity dates use "yyyy-MM-ddTHH:mm:ss" without an offset, and the self-signed flag
            // is a plain comparison of the subject and issuer strings.
            return new CertificateEntry
            {
                Thumbprint   = cert.Thumbprint,
                Subject      = cert.Subject,
                Issuer       = cert.Issuer,
                ValidFrom    = cert.NotBefore.ToString("yyyy-MM-ddTHH:mm:ss"),
                ValidTo      = cert.NotAfter.ToString("yyyy-MM-ddTHH:mm:ss"),
                IsExpired    = cert.NotAfter < DateTime.UtcNow,
                IsSelfSigned = cert.Subject == cert.Issuer,
                Purpose      = string.Join(", ", ekuList),
                Store        = storeName,
                Template     = templateName,
                KeyAlgorithm = keyAlgorithm,
                KeySize      = keySize,
            };
        }
        catch { return null; }
    }

    /// <summary>Parses BMPString template name from CT_NAME_VALUE raw DER bytes.</summary>
    private static string ParseV1TemplateName(byte[] raw)
    {
        // Any exception, such as a length byte past the end of the array, gives "".
        try
        {
            // 0x1E is the ASN.1 BMPString tag; anything else, or fewer than three bytes, gives "".
            if (raw.Length < 3 || raw[0] != 0x1E) return "";
            // Short form: the second byte is the content length.
            int len = raw[1]; int offset = 2;
            // Long form: the low seven bits give how many length bytes follow, read big-endian;
            // 0x81 0x20 means 32 bytes.
            if ((len & 0x80) != 0) { int n = len & 0x7F; len = 0; for (int j = 0; j < n; j++) len = (len << 8) | raw[offset++]; }
            // A length that runs past the end of the array gives "".
            if (offset + len > raw.Length) return "";
            // BMPString content is big-endian UTF-16, so 1E 0A followed by ten bytes yields a
            // five-character name.
            return Encoding.BigEndianUnicode.GetString(raw, offset, len);
        }
        catch { return ""; }
    }

    /// <summary>Parses OID from CT_TEMPLATE_INFO_V2 raw DER bytes.</summary>
    private static string ParseV2TemplateOid(byte[] raw)
    {
        // Any exception, including reads past the end of the array, gives "".
        try
        {
            // A single cursor walks the outer SEQUENCE and then the OID inside it.
            int pos = 0;
            // The data must begin with an ASN.1 SEQUENCE tag, 0x30.
            if (pos >= raw.Length || raw[pos++] != 0x30) return "";
            // Length of the outer SEQUENCE, which is not used afterwards.
            int len = raw[pos++];
            // Long-form lengths are read the same way as in ParseV1TemplateName.
            if ((len & 0x80) != 0) { int n = len & 0x7F; len = 0; for (int j = 0; j < n; j++) len = (len << 8) | raw[pos++]; }
            // The first element inside must be an OBJECT IDENTIFIER, tag 0x06.
            if (pos >= raw.Length || raw[pos++] != 0x06) return "";
            // The OID length is read as a single short-form byte.
            int oidLen = raw[pos++];
            // An OID that runs past the end of the array gives "".
            if (pos + oidLen > raw.Length) return "";
            // The dotted text form is built up arc by arc.
            var sb = new StringBuilder();
            // The first byte packs the first two arcs as 40 × first + second, so 0x2B (43) becomes
            // "1.3".
            sb.Append($"{raw[pos] / 40}.{raw[pos] % 40}");
            // Collects one arc across its continuation bytes.
            long val = 0;
            // Arcs after the first byte are base-128 numbers.
            for (int j = 1; j < oidLen; j++)
            {
                // Each byte adds seven bits: the pair 0x82 0x37 gives (2 << 7) | 55 = 311.
                val = (val << 7) | (raw[pos + j] & 0x7F);
                // A byte whose high bit is clear closes the current arc, which is then appended
                // and reset.
                if ((raw[pos + j] & 0x80) == 0) { sb.Append('.'); sb.Append(val); val = 0; }
            }
            // For the bytes 2B 06 01 04 01 82 37 the result is "1.3.6.1.4.1.311".
            return sb.ToString();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Every value under these keys is read by SweepKey into the typed buckets; CurrentVersion must
    /// stay in the list because the OS version fields are read back from it.
    /// </summary>
    private static readonly string[] _sweepPaths =
    [
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon",
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Audit",
        @"SYSTEM\CurrentControlSet\Control\Terminal Server",
        @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp",
        @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters",
        @"SYSTEM\CurrentControlSet\Control\Lsa",
        @"SYSTEM\CurrentControlSet\Control\Lsa\pku2u",
        @"SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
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
        @"SOFTWARE\Policies\Microsoft\Windows\PowerShell\ScriptBlockLogging",
        @"SOFTWARE\Policies\Microsoft\Windows\PowerShell\ModuleLogging",
        @"SOFTWARE\Policies\Microsoft\Windows\PowerShell\ModuleLogging\ModuleNames",
        @"SOFTWARE\Policies\Microsoft\Windows\PowerShell\Transcription",
        @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL",
        @"SYSTEM\CurrentControlSet\Services\W3SVC",
    ];

    /// <summary>
    /// Registry paths swept for service and product *existence* (RegExists).
    /// </summary>
    private static readonly string[] _serviceExistenceKeys =
    [
        @"SOFTWARE\Microsoft\CertSrv",
        @"SYSTEM\CurrentControlSet\Services\NTDS",
        @"SYSTEM\CurrentControlSet\Services\NTDS\Parameters",
        @"SYSTEM\CurrentControlSet\Services\DNS",
        @"SYSTEM\CurrentControlSet\Services\Kdc",
        @"SYSTEM\CurrentControlSet\Services\DHCPServer",
        @"SYSTEM\CurrentControlSet\Services\vmms",
        @"SYSTEM\CurrentControlSet\Services\vmcompute",
        @"SYSTEM\CurrentControlSet\Services\hvservice",
        @"SYSTEM\CurrentControlSet\Services\TermServLicensing",
        @"SYSTEM\CurrentControlSet\Services\WDSServer",
        @"SYSTEM\CurrentControlSet\Services\WINS",
        @"SYSTEM\CurrentControlSet\Services\RemoteAccess",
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
        @"SYSTEM\CurrentControlSet\Services\Elastic Agent",
        @"SYSTEM\CurrentControlSet\Services\ElasticEndpoint",
        @"SYSTEM\CurrentControlSet\Services\QRadar",
        @"SYSTEM\CurrentControlSet\Services\syslog-ng",
        @"SYSTEM\CurrentControlSet\Services\WazuhSvc",
        @"SYSTEM\CurrentControlSet\Services\WsusService",
    ];

    /// <summary>
    /// The native root is listed first, so its version and publisher win when a product also
    /// appears under WOW6432Node.
    /// </summary>
    private static readonly string[] _uninstallPaths =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
    ];
}
