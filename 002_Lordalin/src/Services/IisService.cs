/*
 * Reads the IIS applicationHost.config XML directly from disk and turns it into immutable records
 * for application pools and sites. The local path is used for this machine and the C$ admin share
 * for any other server. GetInfo picks the path, loads the document once and hands the
 * system.applicationHost element to ParseAppPools and ParseSites. Those call per-section parsers
 * that take each setting from the element itself, then from its defaults element, then from a
 * literal fallback. Site parsing also searches the root-level location elements by path for
 * authentication, SSL access flags and directory browsing. Load failures come back as an Error
 * string instead of an exception, and the worker process list is always empty.
 */
namespace Lordalin.Services;

// =============================================================
//  IisService.cs  —  Lordalin IIS Viewer
//
//  Parses ApplicationHost.config to enumerate Application Pools
//  and Sites, without requiring IIS remote services to be
//  installed on the target server.
//
//  Config file path (local):
//    C:\Windows\System32\inetsrv\config\applicationHost.config
//  Config file path (remote):
//    \\<server>\C$\Windows\System32\inetsrv\config\applicationHost.config
// =============================================================

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

// =============================================================
//  IIS service
// =============================================================

public static class IisService
{
    /// <summary>
    /// Returns true only when the root-level system.webServer/security/requestFiltering element has
    /// allowDoubleEscaping equal to "true" in any case. A missing element or attribute, any other
    /// value, or any load error gives false. It loads the file on its own, separately from GetInfo.
    /// serverName must not be null, because the comparison below runs before the try.
    /// </summary>
    public static bool GetAllowDoubleEscaping(string serverName)
    {
        string configPath = serverName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                            || serverName == "." || serverName == "localhost" || serverName == "127.0.0.1"
            ? @"C:\Windows\System32\inetsrv\config\applicationHost.config"
            : $@"\\{serverName}\C$\Windows\System32\inetsrv\config\applicationHost.config";

        // The bare catch covers loading and navigation alike, so callers cannot tell an unreadable
        // file from a flag that is off.
        try
        {
            var doc = XDocument.Load(configPath);
            var allowDoubleEscaping = doc.Root?
                .Element("system.webServer")?
                .Element("security")?
                .Element("requestFiltering")?
                .Attribute("allowDoubleEscaping");

            // Default IIS is false, so we check based on the attribute value
            return allowDoubleEscaping is not null &&
                   allowDoubleEscaping.Value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    // ---------------------------------------------------------------
    //  GetInfo  —  public entry point
    // ---------------------------------------------------------------
    public static IisServerInfo GetInfo(string serverName)
    {
        // Same local test as in GetAllowDoubleEscaping; both methods must resolve a server name to
        // the same file.
        bool isLocal = serverName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                    || serverName == "." || serverName == "localhost" || serverName == "127.0.0.1";

        string configPath = isLocal
            ? @"C:\Windows\System32\inetsrv\config\applicationHost.config"
            : $@"\\{serverName}\C$\Windows\System32\inetsrv\config\applicationHost.config";

        //  STEP 1: Attempt direct XML read (Local path or Remote admin-share)
        XDocument? doc;
        // Any load exception (unreachable share, access denied, malformed XML) is turned into a
        // result with empty lists and a multi-line message naming the mode, path and exception
        // text. Callers must check Error rather than catch.
        try
        {
            doc = XDocument.Load(configPath);
        }
        catch (Exception ex)
        {
            return new IisServerInfo(
                serverName,
                new List<AppPoolInfo>(),
                new List<SiteInfo>(),
                new List<WorkerProcessInfo>(),
                $"Cannot read applicationHost.config via " +
                $"{(isLocal ? "local path" : "admin share")}.\r\n\r\n" +
                $"Path: {configPath}\r\n\r\n" +
                $"Error: {ex.Message}\r\n\r\n" +
                $"Ensure the account running Lordalin has read access to C$ on the target server.");
        }

        // Verify the applicationHost section exists
        var root = doc?.Root?.Element("system.applicationHost");
        // A file that loads but has no system.applicationHost under its root gets the same
        // empty-list shape with its own message.
        if (root is null)
            return new IisServerInfo(serverName,
                new List<AppPoolInfo>(), new List<SiteInfo>(),
                new List<WorkerProcessInfo>(),
                "Unexpected file structure: <system.applicationHost> element not found.");

        //  Parse
        var appPools = ParseAppPools(root.Element("applicationPools"));
        // doc is non-null here because the load either assigned it or returned. The whole document
        // is passed because the location elements and system.webServer sit at the root, outside
        // system.applicationHost.
        var sites = ParseSites(doc!, root.Element("sites"));

        // Worker processes are not enumerated
        var workers = new List<WorkerProcessInfo>();

        // A null Error marks success; empty lists then mean the file really declares no pools or
        // sites.
        return new IisServerInfo(serverName, appPools, sites, workers, null);
    }

    /// <summary>
    /// Builds one AppPoolInfo per add element under applicationPools; a missing section yields an
    /// empty list.
    /// </summary>
    private static List<AppPoolInfo> ParseAppPools(XElement? poolsElem)
    {
        var result = new List<AppPoolInfo>();
        if (poolsElem is null) return result;

        // Read defaults (may be empty)
        var defaults = poolsElem.Element("applicationPoolDefaults");

        // Each value comes from the pool, then applicationPoolDefaults, then a literal. For
        // example, a pool without queueLength under defaults with queueLength="2000" gets 2000;
        // with neither it gets 1000. A pool value such as "abc" fails to parse and also falls
        // through to the defaults.
        foreach (var pool in poolsElem.Elements("add"))
        {
            // A missing name becomes ""; pools with duplicate names are kept as separate entries.
            string name = Attr(pool, "name");
            bool autoStart = BoolAttr(pool, "autoStart",
                                BoolAttr(defaults, "autoStart", true));
            bool w32 = BoolAttr(pool, "enable32BitAppOnWin64",
                                BoolAttr(defaults, "enable32BitAppOnWin64", false));
            string rtVer = Attr(pool, "managedRuntimeVersion",
                                Attr(defaults, "managedRuntimeVersion", "v4.0"));
            string pipeline = Attr(pool, "managedPipelineMode",
                                Attr(defaults, "managedPipelineMode", "Integrated"));
            int queueLen = IntAttr(pool, "queueLength",
                                IntAttr(defaults, "queueLength", 1000));
            string startMode = Attr(pool, "startMode",
                                Attr(defaults, "startMode", "OnDemand"));

            // The state text reflects only the autoStart setting, not whether the pool is running,
            // since only the file is read.
            string state = autoStart ? "Auto-start: Enabled" : "Auto-start: Disabled";

            // --- Extended sub-sections ---

            var pm = ParseProcessModel(pool.Element("processModel"),
                                       defaults?.Element("processModel"));
            var rec = ParseRecycling(pool.Element("recycling"),
                                     defaults?.Element("recycling"));
            var fail = ParseFailure(pool.Element("failure"),
                                     defaults?.Element("failure"));
            var cpu = ParseCpu(pool.Element("cpu"),
                                     defaults?.Element("cpu"));

            // An empty managedRuntimeVersion (present as "") is shown as "(No Managed Code)". When
            // the attribute is absent from both pool and defaults, the value is "v4.0".
            result.Add(new AppPoolInfo(
                name, state,
                string.IsNullOrEmpty(rtVer) ? "(No Managed Code)" : rtVer,
                pipeline, w32, autoStart, startMode, queueLen,
                pm, rec, fail, cpu));
        }
        // Sorted by name, ordinal and case-insensitive, so document order is not kept.
        result.Sort((a, b) => string.Compare(a.Name, b.Name,
                    StringComparison.OrdinalIgnoreCase));
        return result;
    }

    // ---------------------------------------------------------------
    //  ParseProcessModel
    // ---------------------------------------------------------------
    private static ProcessModelInfo? ParseProcessModel(
        XElement? pm, XElement? def)
    {
        // Returns null only when neither the pool nor the defaults has processModel. If either
        // exists, every field is filled through the pool-then-defaults-then-literal chain.
        if (pm is null && def is null) return null;
        // Durations are humanised, so the fallback idleTimeout "00:20:00" becomes "20m". userName
        // goes through MaskPassword.
        return new ProcessModelInfo(
            IdentityType: Attr(pm, "identityType", Attr(def, "identityType", "ApplicationPoolIdentity")),
            UserName: MaskPassword(Attr(pm, "userName", Attr(def, "userName", ""))),
            MaxProcesses: IntAttr(pm, "maxProcesses", IntAttr(def, "maxProcesses", 1)),
            LoadUserProfile: BoolAttr(pm, "loadUserProfile", BoolAttr(def, "loadUserProfile", true)),
            SetProfileEnvironment: BoolAttr(pm, "setProfileEnvironment", BoolAttr(def, "setProfileEnvironment", true)),
            PingingEnabled: BoolAttr(pm, "pingingEnabled", BoolAttr(def, "pingingEnabled", true)),
            PingInterval: HumanizeInterval(Attr(pm, "pingInterval", Attr(def, "pingInterval", "00:00:30"))),
            PingResponseTime: HumanizeInterval(Attr(pm, "pingResponseTime", Attr(def, "pingResponseTime", "00:01:30"))),
            IdleTimeout: HumanizeInterval(Attr(pm, "idleTimeout", Attr(def, "idleTimeout", "00:20:00"))),
            IdleTimeoutAction: Attr(pm, "idleTimeoutAction", Attr(def, "idleTimeoutAction", "Terminate")),
            ShutdownTimeLimit: HumanizeInterval(Attr(pm, "shutdownTimeLimit", Attr(def, "shutdownTimeLimit", "00:01:30"))),
            StartupTimeLimit: HumanizeInterval(Attr(pm, "startupTimeLimit", Attr(def, "startupTimeLimit", "00:01:30"))),
            LogEventOnProcessModel: Attr(pm, "logEventOnProcessModel", Attr(def, "logEventOnProcessModel", ""))
        );
    }

    // ---------------------------------------------------------------
    //  ParseRecycling
    // ---------------------------------------------------------------
    private static RecyclingInfo? ParseRecycling(
        XElement? rec, XElement? def)
    {
        // Same null rule as ParseProcessModel.
        if (rec is null && def is null) return null;

        // periodicRestart lives as child element
        var period = rec?.Element("periodicRestart") ?? def?.Element("periodicRestart");

        var schedule = new List<string>();
        var schedEl = period?.Element("schedule");
        // Schedule entries keep element order and stay raw strings, not humanised; an add without
        // value contributes "".
        if (schedEl is not null)
            foreach (var add in schedEl.Elements("add"))
                schedule.Add(Attr(add, "value"));

        // MemoryMB and PrivateMemoryMB receive the attribute numbers unchanged, with no unit
        // conversion.
        return new RecyclingInfo(
            PeriodicRestartTime: HumanizeInterval(Attr(period, "time", "1.05:00:00")),
            MemoryMB: LongAttr(period, "memory"),
            PrivateMemoryMB: LongAttr(period, "privateMemory"),
            Requests: LongAttr(period, "requests"),
            Schedule: schedule,
            DisallowOverlapping: BoolAttr(rec, "disallowOverlappingRotation", BoolAttr(def, "disallowOverlappingRotation", false)),
            DisallowOnConfigChange: BoolAttr(rec, "disallowRotationOnConfigChange", BoolAttr(def, "disallowRotationOnConfigChange", false)),
            LogEventsOn: Attr(rec, "logEventOnRecycle", Attr(def, "logEventOnRecycle", ""))
        );
    }

    // ---------------------------------------------------------------
    //  ParseFailure
    // ---------------------------------------------------------------
    private static FailureInfo? ParseFailure(XElement? fail, XElement? def)
    {
        // Same null rule and fallback chain; only the interval is humanised, and the executable
        // and parameter fields are "" when unset.
        if (fail is null && def is null) return null;
        return new FailureInfo(
            RapidFailProtection: BoolAttr(fail, "rapidFailProtection", BoolAttr(def, "rapidFailProtection", true)),
            RapidFailInterval: HumanizeInterval(Attr(fail, "rapidFailProtectionInterval", Attr(def, "rapidFailProtectionInterval", "00:05:00"))),
            RapidFailMaxCrashes: IntAttr(fail, "rapidFailProtectionMaxCrashes", IntAttr(def, "rapidFailProtectionMaxCrashes", 5)),
            OrphanWorkerProcess: BoolAttr(fail, "orphanWorkerProcess", BoolAttr(def, "orphanWorkerProcess", false)),
            OrphanActionExe: Attr(fail, "orphanActionExe", Attr(def, "orphanActionExe", "")),
            OrphanActionParams: Attr(fail, "orphanActionParams", Attr(def, "orphanActionParams", "")),
            AutoShutdownExe: Attr(fail, "autoShutdownExe", Attr(def, "autoShutdownExe", "")),
            AutoShutdownParams: Attr(fail, "autoShutdownParams", Attr(def, "autoShutdownParams", "")),
            LoadBalancerCapabilities: Attr(fail, "loadBalancerCapabilities", Attr(def, "loadBalancerCapabilities", "HttpLevel"))
        );
    }

    // ---------------------------------------------------------------
    //  ParseCpu
    // ---------------------------------------------------------------
    private static CpuInfo? ParseCpu(XElement? cpu, XElement? def)
    {
        if (cpu is null && def is null) return null;
        // The limit is divided by 1000 for display: 95000 becomes "95%", 50500 becomes "50.5%",
        // and 0, whether absent or explicit, becomes "No limit".
        int limit = IntAttr(cpu, "limit", IntAttr(def, "limit", 0));       // 0 = no limit
        return new CpuInfo(
            Limit: limit == 0 ? "No limit" : $"{limit / 1000.0:0.##}%",
            Action: Attr(cpu, "action", Attr(def, "action", "NoAction")),
            ResetInterval: HumanizeInterval(Attr(cpu, "resetInterval", Attr(def, "resetInterval", "00:05:00"))),
            SmpAffinitized: BoolAttr(cpu, "smpAffinitized", BoolAttr(def, "smpAffinitized", false)),
            AffinityMask: Attr(cpu, "smpProcessorAffinityMask", Attr(def, "smpProcessorAffinityMask", "4294967295"))
        );
    }

    // ---------------------------------------------------------------
    //  ParseSites
    // ---------------------------------------------------------------
    private static List<SiteInfo> ParseSites(XDocument doc, XElement? sitesElem)
    {
        // Builds one SiteInfo per site element under sites; a missing section yields an empty
        // list.
        var result = new List<SiteInfo>();
        if (sitesElem is null) return result;

        // siteDefaults feeds serverAutoStart and the bindings, logFile and limits sub-sections.
        var defaults = sitesElem.Element("siteDefaults");

        // Global directoryBrowse default (from system.webServer)
        bool globalDirBrowse = BoolAttr(
            doc.Root?.Element("system.webServer")?.Element("directoryBrowse"),
            "enabled", false);

        // The global directoryBrowse value computed above from the root system.webServer (false
        // when absent) is the base for every site below.
        foreach (var site in sitesElem.Elements("site"))
        {
            string name = Attr(site, "name");
            // id is 0 when missing or not a valid long.
            long id = LongAttr(site, "id");
            bool autoStart = BoolAttr(site, "serverAutoStart",
                                BoolAttr(defaults, "serverAutoStart", true));
            // As for pools, the state describes the serverAutoStart setting only.
            string state = autoStart ? "Auto-start: Enabled" : "Auto-start: Disabled";

            // Bindings
            var bindings = ParseBindings(site.Element("bindings"),
                                         defaults?.Element("bindings"));

            // LogFile
            var logFile = ParseLogFile(site.Element("logFile"),
                                       defaults?.Element("logFile"));

            // Limits
            var limits = ParseLimits(site.Element("limits"),
                                       defaults?.Element("limits"));

            // Apps (child apps)
            var apps = ParseApps(doc, site, name);

            // Auth — apply to root app location element
            var auth = GetLocationAuth(doc, name);

            // Directory browsing: site-level location override
            var sl = doc.Root?.Elements("location")
                       .FirstOrDefault(e => string.Equals(e.Attribute("path")?.Value, name,
                                               StringComparison.OrdinalIgnoreCase));
            // Only the first root-level location whose path equals the site name,
            // case-insensitively, is used. An enabled attribute there overrides the global value.
            // For example, global false plus location "Shop" with enabled="true" gives true for
            // site Shop. A directoryBrowse element without enabled keeps the global value.
            var loc = sl?.Element("system.webServer")?.Element("directoryBrowse");
            bool dirBrowse = loc is not null ? BoolAttr(loc, "enabled", globalDirBrowse) : globalDirBrowse;

            // The site's Auth comes from the location whose path is the bare site name, the same
            // key the root application uses in ParseApps.
            result.Add(new SiteInfo(name, id, state, autoStart,
                                    bindings, logFile, limits, apps, auth, dirBrowse));
        }
        // Sorted by name, ordinal and case-insensitive.
        result.Sort((a, b) => string.Compare(a.Name, b.Name,
                    StringComparison.OrdinalIgnoreCase));
        return result;
    }

    // ---------------------------------------------------------------
    //  ParseBindings
    // ---------------------------------------------------------------
    private static List<BindingInfo> ParseBindings(XElement? bindingsElem, XElement? def)
    {
        // Returns a fresh list; bindings are taken whole from one element, never merged.
        var result = new List<BindingInfo>();
        // A site bindings element replaces the defaults entirely, so an empty bindings element on
        // the site yields no bindings even when siteDefaults has some.
        var container = bindingsElem ?? def;
        if (container is null) return result;

        // Values stay raw; SslFlags falls back to "0" and is not decoded, unlike
        // GetLocationSslFlags.
        foreach (var b in container.Elements("binding"))
        {
            result.Add(new BindingInfo(
                Protocol: Attr(b, "protocol"),
                BindingInformation: Attr(b, "bindingInformation"),
                CertThumbprint: Attr(b, "certificateHash"),
                CertStoreName: Attr(b, "certificateStoreName"),
                SslFlags: Attr(b, "sslFlags", "0")
            ));
        }
        return result;
    }

    // ---------------------------------------------------------------
    //  ParseLogFile
    // ---------------------------------------------------------------
    private static LogFileInfo? ParseLogFile(XElement? lf, XElement? def)
    {
        // Same null rule as the pool parsers.
        if (lf is null && def is null) return null;
        // The directory keeps environment variables such as %SystemDrive% unexpanded. The
        // truncateSize fallback 20971520 is 20 × 1024 × 1024.
        return new LogFileInfo(
            Enabled: BoolAttr(lf, "enabled", BoolAttr(def, "enabled", true)),
            Directory: Attr(lf, "directory", Attr(def, "directory", @"%SystemDrive%\inetpub\logs\LogFiles")),
            LogFormat: Attr(lf, "logFormat", Attr(def, "logFormat", "W3C")),
            LogTargetW3C: Attr(lf, "logTargetW3C", Attr(def, "logTargetW3C", "File")),
            Period: Attr(lf, "period", Attr(def, "period", "Daily")),
            TruncateSize: LongAttr(lf, "truncateSize", LongAttr(def, "truncateSize", 20971520L)),
            LogExtFileFlags: Attr(lf, "logExtFileFlags", Attr(def, "logExtFileFlags", ""))
        );
    }

    // ---------------------------------------------------------------
    //  ParseLimits
    // ---------------------------------------------------------------
    private static LimitsInfo? ParseLimits(XElement? lim, XElement? def)
    {
        // Same null rule. The fallback 4294967295 is 2^32 − 1, which fits in the long fields.
        if (lim is null && def is null) return null;
        return new LimitsInfo(
            ConnectionTimeout: HumanizeInterval(Attr(lim, "connectionTimeout", Attr(def, "connectionTimeout", "00:02:00"))),
            MaxBandwidth: LongAttr(lim, "maxBandwidth", LongAttr(def, "maxBandwidth", 4294967295L)),
            MaxConnections: LongAttr(lim, "maxConnections", LongAttr(def, "maxConnections", 4294967295L))
        );
    }

    // ---------------------------------------------------------------
    //  ParseApps
    // ---------------------------------------------------------------
    private static List<AppInfo> ParseApps(XDocument doc, XElement siteElem, string siteName)
    {
        // Reads only the application elements that are direct children of the site, in document
        // order.
        var result = new List<AppInfo>();
        foreach (var app in siteElem.Elements("application"))
        {
            // path falls back to "/", applicationPool to "" and enabledProtocols to "http".
            string path = Attr(app, "path", "/");
            string appPool = Attr(app, "applicationPool");
            string protocols = Attr(app, "enabledProtocols", "http");

            var vdirs = ParseVDirs(app);

            // Auth for this application location
            string locKey = path == "/" ? siteName : (siteName + path.TrimEnd('/'));
            // The location key is the bare site name for "/", otherwise the site name plus the
            // path with trailing slashes trimmed. For example, site "Shop" with path "/api/" gives
            // "Shop/api".
            var auth = GetLocationAuth(doc, locKey);
            var sslFlags = GetLocationSslFlags(doc, locKey);

            // auth is null when no matching location declares authentication, so null means no
            // override there, not that authentication is off.
            result.Add(new AppInfo(path, appPool, protocols, vdirs, auth, sslFlags));
        }
        return result;
    }

    // ---------------------------------------------------------------
    //  ParseVDirs
    // ---------------------------------------------------------------
    private static List<VDirInfo> ParseVDirs(XElement appElem)
    {
        // One VDirInfo per virtualDirectory child, in document order.
        var result = new List<VDirInfo>();
        // Fallbacks are path "/", logonMethod "ClearText" and allowSubDirConfig true; userName is
        // masked like the pool identity.
        foreach (var vd in appElem.Elements("virtualDirectory"))
        {
            result.Add(new VDirInfo(
                Path: Attr(vd, "path", "/"),
                PhysicalPath: Attr(vd, "physicalPath"),
                LogonMethod: Attr(vd, "logonMethod", "ClearText"),
                UserName: MaskPassword(Attr(vd, "userName", "")),
                AllowSubDirConfig: BoolAttr(vd, "allowSubDirConfig", true)));
        }
        return result;
    }

    // ---------------------------------------------------------------
    //  GetLocationAuth
    // ---------------------------------------------------------------
    private static AuthInfo? GetLocationAuth(XDocument doc, string locationPath)
    {
        // Only direct children of the root are searched, and only the first location whose path
        // matches case-insensitively counts; later duplicates are ignored.
        var loc = doc.Root?
            .Elements("location")
            .FirstOrDefault(e =>
                string.Equals(e.Attribute("path")?.Value, locationPath, StringComparison.OrdinalIgnoreCase));
        // Returns null both when no location matches and when the matching one has no
        // authentication section.
        if (loc is null) return null;

        var auth = loc.Element("system.webServer")?.Element("security")?.Element("authentication");
        if (auth is null) return null;

        // Any of these may be null; the helpers then return their literals, so an absent
        // anonymousAuthentication reads as enabled with "IUSR" and the others as disabled.
        var anon = auth.Element("anonymousAuthentication");
        var basic = auth.Element("basicAuthentication");
        var windows = auth.Element("windowsAuthentication");
        var digest = auth.Element("digestAuthentication");
        var certAuth = auth.Element("clientCertificateMappingAuthentication");
        var iisCA = auth.Element("iisClientCertificateMappingAuthentication");
        var forms = auth.Element("forms");

        // Providers are joined in element order, for example Negotiate then NTLM gives "Negotiate,
        // NTLM"; with no providers element the result is "".
        string providers = "";
        var providersEl = windows?.Element("providers");
        if (providersEl is not null)
            providers = string.Join(", ", providersEl.Elements("add").Select(add => Attr(add, "value")));

        // FormsEnabled is true whenever a forms element exists, regardless of its attributes.
        // WindowsKernelMode stays a string that falls back to "true".
        return new AuthInfo(
            AnonymousEnabled: BoolAttr(anon, "enabled", true),
            AnonymousUser: Attr(anon, "userName", "IUSR"),
            BasicEnabled: BoolAttr(basic, "enabled", false),
            BasicDefaultDomain: Attr(basic, "defaultLogonDomain"),
            BasicLogonMethod: Attr(basic, "logonMethod", "ClearText"),
            WindowsEnabled: BoolAttr(windows, "enabled", false),
            WindowsAuthProviders: providers,
            WindowsKernelMode: Attr(windows, "useKernelMode", "true"),
            DigestEnabled: BoolAttr(digest, "enabled", false),
            ClientCertMappingEnabled: BoolAttr(certAuth, "enabled", false),
            IisClientCertMappingEnabled: BoolAttr(iisCA, "enabled", false),
            FormsLoginUrl: Attr(forms, "loginUrl"),
            FormsEnabled: forms is not null
        );
    }

    // ---------------------------------------------------------------
    //  GetLocationSslFlags
    // ---------------------------------------------------------------
    private static string GetLocationSslFlags(XDocument doc, string locationPath)
    {
        // Uses the same first-match location lookup as GetLocationAuth.
        var loc = doc.Root?
            .Elements("location")
            .FirstOrDefault(e =>
                string.Equals(e.Attribute("path")?.Value, locationPath, StringComparison.OrdinalIgnoreCase));
        // "" when no location matches; a missing sslFlags attribute also ends as "" because ""
        // fails to parse.
        if (loc is null) return "";

        var rawFlags = loc.Element("system.webServer")?.Element("security")?.Element("access")?.Attribute("sslFlags")?.Value ?? "";
        // A numeric value is decoded bit by bit: 1 Ssl, 4 SslNegotiateCert, 8 SslRequireCert, 32
        // Ssl128, and other bits are ignored. For example, 5 gives "Ssl, SslNegotiateCert", while
        // 0 or 2 gives "None (0)".
        if (int.TryParse(rawFlags, out int flags))
        {
            var sb = new List<string>();
            if ((flags & 1) != 0) sb.Add("Ssl");
            if ((flags & 4) != 0) sb.Add("SslNegotiateCert");
            if ((flags & 8) != 0) sb.Add("SslRequireCert");
            if ((flags & 32) != 0) sb.Add("Ssl128");
            
            return sb.Count > 0 ? string.Join(", ", sb) : "None (0)";
        }
        // A non-numeric value, such as a textual flag list, is returned unchanged.
        return rawFlags;
    }

    // ---------------------------------------------------------------
    //  XML attribute helpers
    // ---------------------------------------------------------------
    private static string Attr(XElement? e, string name, string def = "")
        => e?.Attribute(name)?.Value ?? def;

    /// <summary>
    /// Only "true" in any case, or "1", counts as true. Any other present value, including "" or
    /// "yes", is false and does not fall back to def; def is used only when the element or
    /// attribute is absent.
    /// </summary>
    private static bool BoolAttr(XElement? e, string name, bool def = false)
    {
        var v = e?.Attribute(name)?.Value;
        if (v is null) return def;
        return v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1";
    }

    /// <summary>
    /// Falls back to def when the element or attribute is absent, empty, non-numeric or out of int
    /// range. This is what lets a bad pool value fall through to the defaults element.
    /// </summary>
    private static int IntAttr(XElement? e, string name, int def = 0)
        => int.TryParse(e?.Attribute(name)?.Value, out int v) ? v : def;

    /// <summary>
    /// Same rule over the long range, which holds values such as 4294967295.
    /// </summary>
    private static long LongAttr(XElement? e, string name, long def = 0L)
        => long.TryParse(e?.Attribute(name)?.Value, out long v) ? v : def;

    /// <summary>Converts a TimeSpan string (e.g. 00:01:30 or 1.05:00:00) to a readable string.</summary>
    private static string HumanizeInterval(string raw)
    {
        // Empty input gives "", and unparsable text is returned unchanged.
        if (string.IsNullOrEmpty(raw)) return "";
        // Try to parse as TimeSpan (handles the d.hh:mm:ss format used in config)
        if (TimeSpan.TryParse(raw, out var ts))
        {
            // Only positive components are printed, largest first: "1.05:00:00" gives "1d 5h" and
            // "00:01:30" gives "1m 30s". A span with only milliseconds, or a negative span, has no
            // positive component and gives "0".
            if (ts == TimeSpan.Zero) return "0";
            var parts = new List<string>();
            if (ts.Days > 0) parts.Add($"{ts.Days}d");
            if (ts.Hours > 0) parts.Add($"{ts.Hours}h");
            if (ts.Minutes > 0) parts.Add($"{ts.Minutes}m");
            if (ts.Seconds > 0) parts.Add($"{ts.Seconds}s");
            return parts.Count > 0 ? string.Join(" ", parts) : "0";
        }
        return raw;
    }

    /// <summary>
    /// Values starting with "[enc:" in any case, or "[AES" in exact case, become "[encrypted]";
    /// other user names pass through. The input must be non-null; every caller passes Attr output
    /// with a "" fallback.
    /// </summary>
    private static string MaskPassword(string value)
        => value.StartsWith("[enc:", StringComparison.OrdinalIgnoreCase)
        || value.StartsWith("[AES")
               ? "[encrypted]" : value;

    // ---------------------------------------------------------------
    //  Data records
    // ---------------------------------------------------------------
    // =========================================================
    //  Extended application pool detail records
    // =========================================================
    public record ProcessModelInfo(
        string IdentityType,        // ApplicationPoolIdentity / NetworkService / LocalSystem / SpecificUser
        string UserName,            // populated when IdentityType = SpecificUser
        int MaxProcesses,           // 1 = default; >1 = web garden
        bool LoadUserProfile,
        bool SetProfileEnvironment,
        bool PingingEnabled,
        string PingInterval,        // humanised duration string
        string PingResponseTime,
        string IdleTimeout,
        string IdleTimeoutAction,   // Terminate or Suspend
        string ShutdownTimeLimit,
        string StartupTimeLimit,
        string LogEventOnProcessModel
    );

    /// <summary>
    /// Filled by ParseRecycling; each instance gets its own Schedule list.
    /// </summary>
    public record RecyclingInfo(
        string PeriodicRestartTime,     // e.g. "1d 5h"
        long MemoryMB,                   // 0 = disabled
        long PrivateMemoryMB,            // 0 = disabled
        long Requests,                   // 0 = disabled
        List<string> Schedule,           // list of HH:MM:SS trigger times
        bool DisallowOverlapping,
        bool DisallowOnConfigChange,
        string LogEventsOn
    );

    /// <summary>
    /// Filled by ParseFailure; RapidFailInterval is humanised, and the executable and parameter
    /// fields are "" when unset.
    /// </summary>
    public record FailureInfo(
        bool RapidFailProtection,
        string RapidFailInterval,
        int RapidFailMaxCrashes,
        bool OrphanWorkerProcess,
        string OrphanActionExe,
        string OrphanActionParams,
        string AutoShutdownExe,
        string AutoShutdownParams,
        string LoadBalancerCapabilities
    );

    /// <summary>
    /// Filled by ParseCpu; Limit is already display text, and AffinityMask is the raw attribute
    /// string.
    /// </summary>
    public record CpuInfo(
        string Limit,               // e.g. "95%" or "No limit"
        string Action,              // NoAction / KillW3wp / Throttle / ThrottleUnderLoad
        string ResetInterval,
        bool SmpAffinitized,
        string AffinityMask
    );

    // =========================================================
    //  Core data records
    // =========================================================
    public record AppPoolInfo(
        string Name,
        string State,
        string RuntimeVersion,
        string PipelineMode,
        bool Enable32Bit,
        bool AutoStart,
        string StartMode,           // OnDemand / AlwaysRunning
        int QueueLength,
        ProcessModelInfo? ProcessModel,
        RecyclingInfo? Recycling,
        FailureInfo? Failure,
        CpuInfo? Cpu
    );

    /// <summary>
    /// One per binding element; every field is the raw attribute text, "" when absent except
    /// SslFlags.
    /// </summary>
    public record BindingInfo(
        string Protocol,
        string BindingInformation,  // ip:port:hostname  e.g. "*:443:myapp.example.com"
        string CertThumbprint,      // hex SHA-1 thumbprint (empty if no SSL)
        string CertStoreName,       // e.g. "WebHosting", "My"
        string SslFlags             // raw sslFlags string e.g. "0" or "3"
    );

    /// <summary>
    /// Built only when a matching location declares authentication; flags for absent sub-sections
    /// hold the literal fallbacks from GetLocationAuth.
    /// </summary>
    public record AuthInfo(
        bool AnonymousEnabled,
        string AnonymousUser,         // e.g. "IUSR" or custom account
        bool BasicEnabled,
        string BasicDefaultDomain,
        string BasicLogonMethod,
        bool WindowsEnabled,
        string WindowsAuthProviders,  // e.g. "Negotiate, NTLM"
        string WindowsKernelMode,
        bool DigestEnabled,
        bool ClientCertMappingEnabled,
        bool IisClientCertMappingEnabled,
        string FormsLoginUrl,
        bool FormsEnabled
    );

    /// <summary>
    /// UserName has already been through MaskPassword; the other fields are raw or literal
    /// fallbacks.
    /// </summary>
    public record VDirInfo(
        string Path,
        string PhysicalPath,
        string LogonMethod,
        string UserName,
        bool AllowSubDirConfig
    );

    /// <summary>
    /// SslAccessFlags holds the decoded text from GetLocationSslFlags, not the raw binding
    /// sslFlags.
    /// </summary>
    public record AppInfo(
        string Path,
        string AppPool,
        string EnabledProtocols,
        List<VDirInfo> VirtualDirs,
        AuthInfo? Auth,
        string SslAccessFlags = ""   // sslFlags from location element
    );

    /// <summary>
    /// Filled by ParseLogFile; TruncateSize is the raw number and Directory is unexpanded.
    /// </summary>
    public record LogFileInfo(
        bool Enabled,
        string Directory,
        string LogFormat,
        string LogTargetW3C,
        string Period,
        long TruncateSize,
        string LogExtFileFlags
    );

    /// <summary>
    /// ConnectionTimeout is humanised; both maxima are 4294967295 when unset in site and defaults.
    /// </summary>
    public record LimitsInfo(
        string ConnectionTimeout,
        long MaxBandwidth,
        long MaxConnections
    );

    /// <summary>
    /// Auth comes from the location named after the site, and DirectoryBrowsingEnabled is the
    /// global value or that location's override.
    /// </summary>
    public record SiteInfo(
        string Name,
        long Id,
        string State,
        bool AutoStart,
        List<BindingInfo> Bindings,
        LogFileInfo? LogFile,
        LimitsInfo? Limits,
        List<AppInfo> Apps,
        AuthInfo? Auth,
        bool DirectoryBrowsingEnabled = false
    );

    /// <summary>Worker process entry.</summary>
    public record WorkerProcessInfo(
        string AppPool,
        int ProcessId,
        string State,
        string UserName
    );

    /// <summary>Top-level result returned by GetInfo().</summary>
    public record IisServerInfo(
        string ServerName,
        List<AppPoolInfo> AppPools,
        List<SiteInfo> Sites,
        List<WorkerProcessInfo> WorkerProcesses,
        string? Error
    );
}
