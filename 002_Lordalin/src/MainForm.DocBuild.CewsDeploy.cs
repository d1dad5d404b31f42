/*
 * Builds a disaster-recovery rebuild guide for certificate enrollment web service servers as one
 * plain-text string, in French or English. For each server it merges live IIS data with a stored
 * per-server snapshot to list the CES_ applications, their endpoint URIs and app-pool accounts,
 * then picks an SSL certificate and reads Active Directory details for the first endpoint's
 * service account. Those resolved values are substituted into a fixed run of numbered steps
 * holding PowerShell, certutil and setspn commands. The endpoints list built early drives every
 * per-application block written later, so its tuple layout and packed account strings are shared
 * by the whole method.
 */
using System.Text;
using ClosedXML.Excel;
using Lordalin.Models;
using Lordalin.Services;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Lordalin;

public partial class MainForm
{
    /// <summary>
    /// Returns the whole guide. fr switches headings and notes to French, org and date are printed
    /// as given in the header, and a non-blank serverFilter narrows the server list to one
    /// case-insensitive exact name. When no server remains, only the header, the warning paragraph
    /// and a "no servers" note are returned. Field labels in the snapshot blocks, such as "Server"
    /// or "UAC", stay in English in both languages. Servers are emitted one after another into the
    /// same builder, each in its own section.
    /// </summary>
    private string DocBuild_CewsDeploy(string org, string date, bool fr, string serverFilter = "")
    {
        var sb          = new StringBuilder();
        // BuildServerCollections can return null; the empty case-insensitive dictionary keeps the
        // later TryGetValue lookups working, so every server then takes the not-collected paths
        // instead of throwing.
        var collections = BuildServerCollections() ?? new Dictionary<string, ServerCollectionData>(StringComparer.OrdinalIgnoreCase);
        // nc is both the printed placeholder and a sentinel. Later code compares values against it
        // with plain equality (matchedUrl == nc, svcAcct != nc, endpointUri == nc), so those
        // checks only hold because every placeholder is assigned from this same per-language
        // string.
        var nc          = fr ? "(non collecté)" : "(not collected)";
        var servers     = GetDocServersForRole("CES_", "CEWS", collections);
        // The filter is applied after the role lookup, so a filter naming a server outside the
        // CEWS role leaves an empty list and produces the "no servers configured" note.
        if (!string.IsNullOrWhiteSpace(serverFilter))
            servers = servers.Where(s => string.Equals(s, serverFilter, StringComparison.OrdinalIgnoreCase)).ToList();

        // Only the first entry of _caList supplies the CA configuration string; it is reused for
        // every -CAConfig, certutil and $caConfig value in the guide. With no CA, a bracketed
        // placeholder is printed for the operator to replace.
        var caConfig = _caList.Count > 0
            ? _caList[0].CAConfig
            : (fr ? "<Serveur\\NomAC>" : "<Server\\CAName>");

        sb.AppendLine(fr ? "# Guide de reconstruction CEWS après sinistre" : "# CEWS Disaster Recovery Rebuild Guide");
        sb.AppendLine($"{(fr ? "Organisation" : "Organization")}: {org}   |   {(fr ? "Généré le" : "Generated")}: {date}");
        sb.AppendLine();
        sb.AppendLine(fr
            ? "⚠ Ce document est généré à partir des données réelles. Chaque valeur a été lue sur le serveur CEWS ou dans ses données collectées. Utilisez-le pour recréer l'instance CEWS à l'identique après un sinistre. Les valeurs marquées « (non collecté) » doivent être vérifiées avant utilisation."
            : "⚠ This document is generated from live environment data. Every value shown was read directly from the CEWS server or its collected data. Use it verbatim to recreate this CEWS instance identically after a disaster. Values marked \"(not collected)\" must be verified before use.");
        sb.AppendLine();

        // Early exit: with no servers the per-server sections are skipped entirely and the header
        // block is all that is returned.
        if (servers.Count == 0)
        {
            sb.AppendLine(fr
                ? "ℹ Aucun serveur CEWS configuré. Ajoutez un serveur avec le rôle CEWS dans Opérations > Serveurs, puis lancez une vérification."
                : "ℹ No CEWS servers are configured. Add a server with role CEWS in Operations > Servers, then run a health scan.");
            return sb.ToString();
        }

        foreach (var server in servers)
        {
            // snap stays null when the server has no collected entry. Every later read of it is
            // guarded with null checks, so such a server yields not-collected values rather than
            // an exception.
            collections.TryGetValue(server, out var snap);

            // Example: product "Windows Server 2022 Standard", display version "21H2" and build
            // "20348" give "Windows Server 2022 Standard 21H2 (build 20348)". An empty product
            // name alone sends the line to nc, whatever the other two fields hold.
            var osInfo = snap != null && !string.IsNullOrEmpty(snap.OsProductName)
                ? $"{snap.OsProductName} {snap.OsDisplayVersion} (build {snap.OsBuildNumber})".Trim()
                : nc;

            // ── resolve each CEWS application individually ─────────────────
            // Each entry: (authType, endpoint, serviceAccount, webConfigRaw)
            var endpoints = new List<(string Auth, string EndpointUri, string SvcAccount, string WebCfgRaw)>();

            // Primary: enumerate IIS sites to find CES_* virtual apps and their app pools
            IisService.IisServerInfo? iisInfoForRebuild = null;
            // Any exception from IisService.GetInfo leaves iisInfoForRebuild null. That routes
            // endpoint discovery to the snapshot fallbacks, leaves the HTTPS thumbprint list empty
            // and makes the IIS-installed line depend on the snapshot flag alone.
            try
            {
                iisInfoForRebuild = IisService.GetInfo(server);
            }
            catch { /* IIS query failed */ }

            // Live IIS data is used only when an info object came back with no Error; a returned
            // error is handled exactly like a thrown one.
            if (iisInfoForRebuild?.Error == null && iisInfoForRebuild != null)
            {
                // Resolve the account each app pool runs under from its identity type.
                var poolAccounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pool in iisInfoForRebuild.AppPools)
                {
                    // Built-in identity types map to their fixed account names. For
                    // ApplicationPoolIdentity a non-empty UserName wins, otherwise the virtual
                    // "IIS AppPool\<pool>" account is used. Any other identity type prefers
                    // UserName, then the raw identity type text, then the virtual account. A null
                    // ProcessModel makes IdentityType null, which falls to the default arm and
                    // yields the virtual account.
                    var acct = pool.ProcessModel?.IdentityType switch
                    {
                        "LocalSystem"           => @"NT AUTHORITY\SYSTEM",
                        "LocalService"          => @"NT AUTHORITY\LOCAL SERVICE",
                        "NetworkService"        => @"NT AUTHORITY\NETWORK SERVICE",
                        "ApplicationPoolIdentity" => (pool.ProcessModel?.UserName is { Length: > 0 } pmu ? pmu : $@"IIS AppPool\{pool.Name}"),
                        _                       => pool.ProcessModel?.UserName ?? pool.ProcessModel?.IdentityType ?? $@"IIS AppPool\{pool.Name}"
                    };
                    // Indexer assignment means a later pool whose name matches an earlier one
                    // case-insensitively overwrites it; the snapshot merge below relies on the
                    // same overwrite so stored accounts win over live ones.
                    poolAccounts[pool.Name] = acct;
                }
                // Merge entries from the stored snapshot (they take precedence)
                if (snap != null)
                    foreach (var kv in snap.IisAppPoolAccounts)
                        poolAccounts[kv.Key] = kv.Value;

                // Every application on every site is scanned; only those whose path contains
                // "CES_" produce an endpoint, so other applications on the same site add nothing.
                foreach (var site in iisInfoForRebuild.Sites)
                {
                    foreach (var app in site.Apps)
                    {
                        var normPath = app.Path.TrimStart('/');
                        // The text after the first "CES_" becomes the auth type. Example: app path
                        // "/CES_Kerberos" trims to "CES_Kerberos", cesIdx is 0, and the slice from
                        // index 4 gives "Kerberos". Paths without "CES_" are skipped.
                        var cesIdx   = normPath.IndexOf("CES_", StringComparison.OrdinalIgnoreCase);
                        if (cesIdx < 0) continue;
                        var authType = normPath[(cesIdx + 4)..];

                        // Construct endpoint URI from collected binding data
                        var endpointUri = fr ? "(non collecté)" : "(not collected)";
                        var siteRelPath = site.Name + app.Path;   // e.g. "Default Web Site/CES_Kerberos"
                        // siteRelPath is also stored as the endpoint's WebCfgRaw key, so the
                        // reference section at the end can print this web.config; both lookups
                        // only succeed when the snapshot keys use this exact "site name + app
                        // path" form.
                        if (snap?.WebConfigFiles != null &&
                            snap.WebConfigFiles.TryGetValue(siteRelPath, out var appWebCfg))
                        {
                            try
                            {
                                // Takes the value of the first appSettings <add> element whose key
                                // equals "URI" case-insensitively. An XML parse error is
                                // swallowed, leaving the not-collected placeholder as the endpoint
                                // URI.
                                var uriVal = XDocument.Parse(appWebCfg)
                                    .Descendants("appSettings")
                                    .SelectMany(s => s.Elements("add"))
                                    .FirstOrDefault(e => string.Equals(e.Attribute("key")?.Value, "URI",
                                                                       StringComparison.OrdinalIgnoreCase))
                                    ?.Attribute("value")?.Value;
                                if (!string.IsNullOrEmpty(uriVal)) endpointUri = uriVal;
                            }
                            catch { /* ignore */ }
                        }

                        // The application's pool name is looked up in the merged pool map; an
                        // unknown pool gives nc as the account, while the pool name is still
                        // appended below.
                        var svcAcct = poolAccounts.TryGetValue(app.AppPool, out var acct)
                            ? acct
                            : nc;
                        // Account and pool are packed into one string with the suffix "  (pool:
                        // name)" (two leading spaces). Later code recovers both halves by
                        // splitting on "  (pool:" and by searching for "(pool:", so this format
                        // must stay in step with those reads. Example: "DOMAIN\svcces$  (pool:
                        // CES_Kerberos)". With no pool name only the account is kept.
                        var svcAcctFull = string.IsNullOrEmpty(app.AppPool)
                            ? svcAcct
                            : $"{svcAcct}  (pool: {app.AppPool})";

                        // Tuple order is auth type, endpoint URI, packed account string,
                        // web.config key; every later deconstruction depends on this order.
                        endpoints.Add((authType, endpointUri, svcAcctFull, siteRelPath));
                    }
                }
            }

            // Fallback: per-app raw web.config entries (direct virtual apps not under IIS discovery)
            if (endpoints.Count == 0 && snap != null)
            {
                // Runs only when live IIS produced no CES_ application. Each stored web.config key
                // is split on both slash kinds, and the first segment containing "CES_" is cut
                // from that point. Example: key "Default Web Site\CES_UsernamePassword" gives
                // segment "CES_UsernamePassword" and auth type "UsernamePassword". Keys without
                // such a segment are skipped.
                foreach (var kv in snap.WebConfigFiles)
                {
                    var normKey  = kv.Key;
                    var segments = normKey.Replace('\\', '/').Split('/');
                    string? cesSeg = null;
                    foreach (var seg in segments)
                    {
                        var idx = seg.IndexOf("CES_", StringComparison.OrdinalIgnoreCase);
                        if (idx >= 0) { cesSeg = seg[idx..]; break; }
                    }
                    if (cesSeg == null) continue;

                    var authType = cesSeg[4..];

                    // Try to find the actual endpoint URI for this specific auth type
                    // from enrollment server URLs
                    var matchedUrl = nc;
                    if (snap.EnrollmentServerUrls.Count > 0)
                    {
                        // Only a URL naming this auth type's CES application is taken, so each
                        // auth type keeps its own endpoint.
                        var urlMatch = snap.EnrollmentServerUrls
                            .FirstOrDefault(u => u.IndexOf("CES_" + authType, StringComparison.OrdinalIgnoreCase) >= 0);
                        if (!string.IsNullOrEmpty(urlMatch)) matchedUrl = urlMatch;
                    }

                    // Also try URI appSetting from the web.config for this app
                    if (matchedUrl == nc)
                    {
                        try
                        {
                            // Reached only when no enrollment server URL named this auth type. The
                            // URI appSetting is tried first; if it is absent, the first endpoint
                            // element whose address starts with "http" is used. Parse failures
                            // keep nc.
                            var doc    = XDocument.Parse(kv.Value);
                            var uriVal = doc.Descendants("appSettings")
                                .SelectMany(s => s.Elements("add"))
                                .FirstOrDefault(e => string.Equals(e.Attribute("key")?.Value, "URI",
                                                                   StringComparison.OrdinalIgnoreCase))
                                ?.Attribute("value")?.Value
                                ?? doc.Descendants("endpoint")
                                      .Select(e => (string?)e.Attribute("address"))
                                      .FirstOrDefault(a => a?.StartsWith("http", StringComparison.OrdinalIgnoreCase) == true);
                            if (!string.IsNullOrEmpty(uriVal)) matchedUrl = uriVal;
                        }
                        catch { }
                    }

                    // Service account: look up IIS app pool that hosts this virtual app.
                    // Segment names always contain "CES" (pools are named CES_Username etc.),
                    // so we must NOT filter by authType alone — we fall through to any "CES" pool.
                    var svcAcct = nc;
                    // An exact app-to-pool entry under the same key wins. Otherwise the first pool
                    // in the account map whose name contains the auth type or "CES" is taken, in
                    // dictionary enumeration order, so with several such pools the result follows
                    // that order.
                    if (snap.IisAppToPool.TryGetValue(normKey, out var pool))
                    {
                        svcAcct = pool;
                    }
                    else
                    {
                        // Fall through: pick any CES pool (name contains "CES")
                        foreach (var p in snap.IisAppPoolAccounts)
                        {
                            if (p.Key.IndexOf(authType, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                p.Key.IndexOf("CES", StringComparison.OrdinalIgnoreCase) >= 0)
                            { svcAcct = p.Key; break; }
                        }
                    }
                    // Three outcomes: pool found with a known account gives "account  (pool: p)";
                    // pool found with no account gives "nc  (pool: p)"; no pool gives plain nc.
                    // svcAcct holds a pool name at this point, not an account, which is why it is
                    // looked up again in IisAppPoolAccounts.
                    var svcAcctFull = (svcAcct != nc && snap.IisAppPoolAccounts.TryGetValue(svcAcct, out var resolvedAcct))
                        ? $"{resolvedAcct}  (pool: {svcAcct})"
                        : (svcAcct != nc ? $"{nc}  (pool: {svcAcct})" : nc);

                    endpoints.Add((authType, matchedUrl, svcAcctFull, normKey));
                }

                // Last resort: IIS app→pool mapping gives us at least one entry
                if (endpoints.Count == 0 && snap.IisAppToPool.Count > 0)
                {
                    // Last resort when neither IIS nor the web.config keys yielded an endpoint.
                    // Only the final path segment is searched for "CES_", unlike the any-segment
                    // search above; "/Default Web Site/CES_Certificate" yields auth type
                    // "Certificate". URIs here come only from enrollment server URLs, with no
                    // web.config reading.
                    foreach (var kv in snap.IisAppToPool)
                    {
                        var appPath = kv.Key;
                        var pool    = kv.Value;
                        var lastSeg = appPath.Replace('\\', '/').Split('/').LastOrDefault() ?? "";
                        var cesIdx  = lastSeg.IndexOf("CES_", StringComparison.OrdinalIgnoreCase);
                        if (cesIdx < 0) continue;
                        var authType = lastSeg[(cesIdx + 4)..];

                        var matchedUrl = nc;
                        if (snap.EnrollmentServerUrls.Count > 0)
                        {
                            var urlMatch = snap.EnrollmentServerUrls
                                .FirstOrDefault(u => u.IndexOf("CES_" + authType, StringComparison.OrdinalIgnoreCase) >= 0);
                            if (!string.IsNullOrEmpty(urlMatch)) matchedUrl = urlMatch;
                        }

                        var svcAcctFull = snap.IisAppPoolAccounts.TryGetValue(pool, out var resolvedAcct)
                            ? $"{resolvedAcct}  (pool: {pool})"
                            : $"{nc}  (pool: {pool})";

                        endpoints.Add((authType, matchedUrl, svcAcctFull, appPath));
                    }
                }
            }

            // This placeholder entry makes endpoints non-empty from here on, which the later reads
            // of endpoints[0] depend on (service account, Step 7 note, certreq line). Its auth
            // text is a sentence, and that sentence is printed wherever the auth type appears in
            // later steps.
            if (endpoints.Count == 0)
                endpoints.Add((fr ? "(lancez un scan de santé ou le collecteur hors ligne pour détecter les types d'auth installés)" : "(run health scan or offline collector to detect installed auth types)", nc, nc, ""));

            // ── SSL certificate: look up by HTTPS binding thumbprint ───────
            var httpsBindingThumbs = iisInfoForRebuild?.Sites
                .SelectMany(s => s.Bindings)
                .Where(b => b.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase)
                         && !string.IsNullOrWhiteSpace(b.CertThumbprint))
                .Select(b => b.CertThumbprint.Replace(" ", "").ToUpperInvariant())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? [];

            // Thumbprints from every HTTPS binding on every site are compared with snapshot
            // certificates after removing spaces and upper-casing both sides, so "ab 12 cd"
            // matches "AB12CD". The first snapshot certificate in list order matching any binding
            // wins. Without live IIS data the list is empty, and only the TLS probe below can
            // supply a certificate.
            CertificateEntry? matchedEntry = null;
            if (httpsBindingThumbs.Count > 0 && snap?.CertificateEntries != null)
                matchedEntry = snap.CertificateEntries
                    .FirstOrDefault(e => httpsBindingThumbs.Contains(e.Thumbprint.Replace(" ", "").ToUpperInvariant()));
            // TryGetCertFromTls is called on port 443 only when no snapshot certificate matched a
            // binding.
            matchedEntry ??= TryGetCertFromTls(server, 443);

            // Fallback thumbprint from IIS binding even if cert details not resolvable
            var bindingThumb = httpsBindingThumbs.Count > 0 ? httpsBindingThumbs[0] : null;

            // Each field falls back on its own: with no matched certificate the thumbprint can
            // still come from the first normalised binding thumbprint while subject, expiry and
            // issuer print nc. An empty template suppresses the template line later.
            var sslThumb   = matchedEntry?.Thumbprint ?? bindingThumb          ?? nc;
            var sslSubject = matchedEntry?.Subject    ?? nc;
            var sslExpiry  = matchedEntry?.ValidTo    ?? nc;
            var sslIssuer  = matchedEntry?.Issuer     ?? nc;
            var sslTpl     = matchedEntry?.Template   ?? "";

            // ── section ────────────────────────────────────────────────────
            sb.AppendLine(new string('─', 65));
            // Each server gets its own section framed by two 65-character rule lines, followed by
            // the snapshot block and Steps 1 to 10.
            sb.AppendLine(fr ? $"## Procédure de reconstruction — {server}" : $"## Rebuild Procedure — {server}");
            sb.AppendLine(new string('─', 65));
            sb.AppendLine();

            sb.AppendLine(fr ? "### Instantané de l'environnement actuel" : "### Current Environment Snapshot");
            sb.AppendLine($"  {"Server".PadRight(26)}: {server}");
            sb.AppendLine($"  {"OS".PadRight(26)}: {osInfo}");
            sb.AppendLine($"  {"CA Config".PadRight(26)}: {caConfig}");
            // ── IIS sites & bindings ──────────────────────────────
            var iisInstalled = iisInfoForRebuild?.Error == null && iisInfoForRebuild != null;

            // IIS is reported as installed when either the live query succeeded or the snapshot
            // flag is true; otherwise nc is printed rather than "No".
            sb.AppendLine($"  {"IIS Installed".PadRight(26)}: {(iisInstalled || snap?.IisInstalled == true ? (fr ? "Oui" : "Yes") : nc)}");

            if (iisInstalled)
            {
                foreach (var site in iisInfoForRebuild!.Sites)
                {
                    foreach (var bnd in site.Bindings.Where(b => b.Protocol.Equals("https",
                                                StringComparison.OrdinalIgnoreCase)).ToList())
                    {
                        // Only the first eight characters of each HTTPS binding thumbprint are
                        // shown; Math.Min keeps the slice in range for shorter or empty
                        // thumbprints.
                        sb.AppendLine($"  {"HTTPS Binding".PadRight(26)}: {site.Name}  {bnd.BindingInformation}  (cert: {bnd.CertThumbprint[..Math.Min(8, bnd.CertThumbprint.Length)]}…)");
                    }
                }
            }

            // Pre-resolve AD attributes once per unique service account
            // Dictionary value is (UserAccountControl, AllowedToDelegateTo[]) or null if AD could not resolve
            var adCache = new Dictionary<string, (int Uac, string[] DelegTargets)?>(StringComparer.OrdinalIgnoreCase);
            // Each distinct account part, the text before "  (pool:", is queried once, since
            // several CES applications often share one account. A null cached value marks an
            // account AD could not resolve; the delegation lines below skip it. When no account
            // was found, nc itself is the key passed to the lookup.
            foreach (var (_, __, svcFull, ___) in endpoints)
            {
                var svcName = svcFull.Split(new[] { "  (pool:" }, StringSplitOptions.None)[0].Trim();
                if (!adCache.ContainsKey(svcName))
                    adCache[svcName] = TryGetAdServiceAccountInfo(svcName);
            }

            // ── endpoints section — per CEWS application ──────────
            foreach (var (auth, endpointUri, svcAcct, _) in endpoints)
            {
                // One four-line block per endpoint: auth type, URI, pool and account, all read
                // back from the tuple built above.
                sb.AppendLine($"  {"CEWS Auth Type".PadRight(26)}: {auth}");
                sb.AppendLine($"  {"Endpoint URI".PadRight(26)}: {endpointUri}");
                var svcName = svcAcct.Split(new[] { "  (pool:" }, StringSplitOptions.None)[0].Trim();
                // The pool name is the text after "(pool:" with the closing parenthesis and
                // trailing spaces trimmed off; strings without the marker print nc.
                var poolName = svcAcct.Contains("(pool:")
                    ? svcAcct.Substring(svcAcct.IndexOf("(pool:") + 6).TrimEnd(')', ' ')
                    : nc;
                sb.AppendLine($"  {"App Pool".PadRight(26)}: {poolName}");
                sb.AppendLine($"  {"Service Account".PadRight(26)}: {svcName}");
            }

            // Emit AD delegation attributes once per unique service account (not per CEWS app)
            var adEmitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // adEmitted limits the UAC and delegation lines to one block per account even when
            // several endpoints share it; accounts whose cached lookup is missing or null print
            // nothing here.
            foreach (var (_, __, svcFull, ___) in endpoints)
            {
                var svcName = svcFull.Split(new[] { "  (pool:" }, StringSplitOptions.None)[0].Trim();
                if (!adEmitted.Add(svcName)) continue;
                if (!adCache.TryGetValue(svcName, out var adInfo) || !adInfo.HasValue) continue;

                // UAC is shown as eight hex digits plus decimal, so 512 prints as "0x00000200
                // (512)", followed by the text DecodeUserAccountControl returns.
                sb.AppendLine($"  {"UAC".PadRight(26)}: 0x{adInfo.Value.Uac:X8}  ({adInfo.Value.Uac}) — {DecodeUserAccountControl(adInfo.Value.Uac)}");
                if (adInfo.Value.DelegTargets.Length > 0)
                {
                    // Targets are sorted with the default string comparer for a stable order.
                    // Lines after the first are indented by 30 spaces, which equals 2 leading
                    // spaces plus the 26-character label plus ": ", so they line up under the
                    // first value.
                    var delegArr = adInfo.Value.DelegTargets.OrderBy(s => s).ToArray();
                    sb.AppendLine($"  {"msDS-AllowedToDelegateTo".PadRight(26)}: {delegArr[0]}");
                    for (int d = 1; d < delegArr.Length; d++)
                        sb.AppendLine(new string(' ', 30) + $"{delegArr[d]}");
                }
                else
                {
                    sb.AppendLine($"  {"msDS-AllowedToDelegateTo".PadRight(26)}: {(fr ? "(non configuré)" : "(not configured)")}");
                }
            }

            // The SSL lines use the fallbacks resolved above, so a server with only a binding
            // thumbprint shows the thumbprint with nc for subject, expiry and issuer.
            sb.AppendLine($"  {"SSL Cert Subject".PadRight(26)}: {sslSubject}");
            sb.AppendLine($"  {"SSL Cert Thumbprint".PadRight(26)}: {sslThumb}");
            sb.AppendLine($"  {"SSL Cert Expiry".PadRight(26)}: {sslExpiry}");
            sb.AppendLine($"  {"SSL Cert Issuer".PadRight(26)}: {sslIssuer}");
            if (!string.IsNullOrEmpty(sslTpl))
                sb.AppendLine($"  {"SSL Cert Template".PadRight(26)}: {sslTpl}");
            sb.AppendLine();

            // Steps 1 to 10 and the checklist are emitted in fixed order for each server; only the
            // resolved values and the number of per-endpoint blocks change between servers.
            sb.AppendLine(fr ? "### Étape 1 — Prérequis" : "### Step 1 — Prerequisites");
            sb.AppendLine(fr ? "Construire un nouveau serveur correspondant à l'original :" : "Build a fresh server matching the original:");
            sb.AppendLine($"  • {(fr ? "Nom du serveur (hostname)" : "Server name (hostname)")}  : {server}");
            sb.AppendLine($"  • {(fr ? "Système d'exploitation" : "Operating system")} : {osInfo}");
            sb.AppendLine($"  • {(fr ? "Joint au domaine" : "Domain-joined")}");
            sb.AppendLine($"  • {(fr ? "IP statique — mettre à jour l'enregistrement DNS A pour pointer vers le nouveau serveur" : "Static IP — update DNS A record to point to the new server")}");
            sb.AppendLine($"  • {(fr ? "⚠ Ne PAS installer sur le serveur de l'AC" : "⚠ Do NOT install on the CA server")}");
            sb.AppendLine();

            sb.AppendLine(fr ? "### Étape 2 — Recréer le compte de service" : "### Step 2 — Recreate the Service Account");

            // Only the first endpoint's account drives Step 2 and every later command (gMSA
            // section, Install-AdcsEnrollmentWebService, pool identities, setspn). endpoints
            // always has an entry here; a first entry with no account still yields nc.
            var serviceAccount = endpoints.Count > 0 ? endpoints[0].SvcAccount.Split(new[] { "  (pool:" }, StringSplitOptions.None)[0].Trim() : nc;

            sb.AppendLine(fr
                ? $"Le pool d'applications CEWS fonctionnait sous :  {serviceAccount}"
                : $"The CEWS application pool ran under:  {serviceAccount}");
            sb.AppendLine();

            // ── Query AD for live service account attributes ──────────────
            var gmsaInfo = serviceAccount != nc ? QueryGmsaInfo(serviceAccount) : null;

            // ── Case: AD query failed for a specific reason ───────────────
            if (gmsaInfo != null && !string.IsNullOrEmpty(gmsaInfo.QueryError))
            {
                // Four cases follow on the QueryGmsaInfo result: a reported query error, a gMSA, a
                // non-gMSA account, or no result at all, which includes an nc account where the
                // query is skipped. The error test comes first, so an object carrying a QueryError
                // is reported as an error whatever its IsGmsa value.
                sb.AppendLine(fr
                    ? $"⚠ Impossible d'interroger Active Directory pour « {gmsaInfo.SamAccountName} » : {gmsaInfo.QueryError}"
                    : $"⚠ Could not query Active Directory for \"{gmsaInfo.SamAccountName}\": {gmsaInfo.QueryError}");
                sb.AppendLine(fr
                    ? "Exécuter la commande suivante sur un contrôleur de domaine pour capturer les attributs avant un sinistre :"
                    : "Run the following on a domain controller to capture attributes before disaster:");
                // TrimEnd('$') turns a sAMAccountName such as "svcces$" into the identity "svcces"
                // passed to Get-ADServiceAccount.
                sb.AppendLine($"    Get-ADServiceAccount -Identity \"{serviceAccount.TrimEnd('$')}\" -Properties *");
                sb.AppendLine();
            }

            // ── Case: gMSA — full Active Directory attribute snapshot ──────
            else if (gmsaInfo != null && gmsaInfo.IsGmsa)
            {
                sb.AppendLine(fr
                    ? "#### Instantané des attributs gMSA actuels (depuis Active Directory)"
                    : "#### Current gMSA Attribute Snapshot (from Active Directory)");

                // Labels in the account blocks are padded to 34 characters, wider than the 26 used
                // in the server snapshot, to fit names like "ManagedPasswordInterval (days)".
                sb.AppendLine($"  {"sAMAccountName".PadRight(34)}: {gmsaInfo.SamAccountName}");
                sb.AppendLine($"  {"DistinguishedName".PadRight(34)}: {(string.IsNullOrEmpty(gmsaInfo.DistinguishedName) ? nc : gmsaInfo.DistinguishedName)}");
                sb.AppendLine($"  {"Description".PadRight(34)}: {(string.IsNullOrEmpty(gmsaInfo.Description) ? (fr ? "(aucune)" : "(none)") : gmsaInfo.Description)}");
                // A negative interval means the value was not read and prints nc; zero and above
                // print as a number.
                sb.AppendLine($"  {"ManagedPasswordInterval (days)".PadRight(34)}: {(gmsaInfo.ManagedPasswordInterval >= 0 ? gmsaInfo.ManagedPasswordInterval.ToString() : nc)}");
                sb.AppendLine($"  {"Account Enabled".PadRight(34)}: {(gmsaInfo.IsDisabled ? (fr ? "Non (DÉSACTIVÉ)" : "No (DISABLED)") : (fr ? "Oui" : "Yes"))}");

                // UserAccountControl with flag decoding
                var uac = gmsaInfo.UserAccountControl;
                // Only the listed userAccountControl bits are named, and risky ones carry a
                // warning sign; any other set bit shows only in the hex and decimal values.
                // Example: 0x01080000 lists both TRUSTED_FOR_DELEGATION and
                // TRUSTED_TO_AUTH_FOR_DELEGATION.
                var uacFlags = new List<string>();
                if ((uac & 0x00000002) != 0) uacFlags.Add("⚠ ACCOUNTDISABLE");
                if ((uac & 0x00000020) != 0) uacFlags.Add("PASSWD_NOTREQD");
                if ((uac & 0x00010000) != 0) uacFlags.Add("DONT_EXPIRE_PASSWORD");
                if ((uac & 0x00080000) != 0) uacFlags.Add("⚠ TRUSTED_FOR_DELEGATION (unconstrained)");
                if ((uac & 0x00100000) != 0) uacFlags.Add("NOT_DELEGATED");
                if ((uac & 0x00200000) != 0) uacFlags.Add("⚠ USE_DES_KEY_ONLY");
                if ((uac & 0x00400000) != 0) uacFlags.Add("⚠ DONT_REQ_PREAUTH");
                if ((uac & 0x01000000) != 0) uacFlags.Add("TRUSTED_TO_AUTH_FOR_DELEGATION (protocol transition)");
                var uacSummary = uacFlags.Count > 0 ? $"  — {string.Join(", ", uacFlags)}" : "";
                sb.AppendLine($"  {"UserAccountControl".PadRight(34)}: 0x{uac:X8}  ({uac}){uacSummary}");

                if (!string.IsNullOrEmpty(gmsaInfo.ManagedBy))
                    sb.AppendLine($"  {"ManagedBy".PadRight(34)}: {gmsaInfo.ManagedBy}");

                // AllowedToDelegateTo — the most delegation-related attribute
                if (gmsaInfo.AllowedToDelegateTo.Count > 0)
                {
                    // Continuation lines are indented by 38 spaces: 2 leading spaces, the
                    // 34-character label and ": ". The same width is used for SPNs, allowed
                    // principals and groups below.
                    sb.AppendLine($"  {"AllowedToDelegateTo".PadRight(34)}: {gmsaInfo.AllowedToDelegateTo[0]}");
                    for (int d = 1; d < gmsaInfo.AllowedToDelegateTo.Count; d++)
                        sb.AppendLine(new string(' ', 38) + $"{gmsaInfo.AllowedToDelegateTo[d]}");
                }
                else
                {
                    sb.AppendLine($"  {"AllowedToDelegateTo".PadRight(34)}: {(fr ? "(non configuré — requis pour le type d'auth Kerberos via KCD traditionnel)" : "(not configured — required for Kerberos auth type via traditional KCD)")}");
                }

                // ServicePrincipalNames
                if (gmsaInfo.ServicePrincipalNames.Count > 0)
                {
                    sb.AppendLine($"  {"ServicePrincipalNames".PadRight(34)}: {gmsaInfo.ServicePrincipalNames[0]}");
                    for (int s = 1; s < gmsaInfo.ServicePrincipalNames.Count; s++)
                        sb.AppendLine(new string(' ', 38) + $"{gmsaInfo.ServicePrincipalNames[s]}");
                }
                else
                {
                    sb.AppendLine($"  {"ServicePrincipalNames".PadRight(34)}: {(fr ? "(aucun — SPN enregistrés via setspn ou Install-AdcsEnrollmentWebService)" : "(none — SPNs registered via setspn or Install-AdcsEnrollmentWebService)")}");
                }

                // PrincipalsAllowedToRetrieveManagedPassword — who can read the gMSA password
                if (gmsaInfo.PrincipalsAllowed.Count > 0)
                {
                    var paIndent = new string(' ', 38);
                    sb.AppendLine($"  {"PrincipalsAllowedToRetrieve".PadRight(34)}: {gmsaInfo.PrincipalsAllowed[0]}");
                    for (int p = 1; p < gmsaInfo.PrincipalsAllowed.Count; p++)
                        sb.AppendLine(paIndent + $"{gmsaInfo.PrincipalsAllowed[p]}");
                }
                else
                {
                    sb.AppendLine($"  {"PrincipalsAllowedToRetrieve".PadRight(34)}: {(fr ? "(aucun — ajouter le nouveau serveur avant qu'il puisse utiliser le gMSA)" : "(none — add new server before it can use the gMSA)")}");
                }

                // MemberOf — group memberships
                if (gmsaInfo.MemberOf.Count > 0)
                {
                    var motIndent = new string(' ', 38);
                    sb.AppendLine($"  {"MemberOf (groups)".PadRight(34)}: {gmsaInfo.MemberOf[0]}");
                    for (int m = 1; m < gmsaInfo.MemberOf.Count; m++)
                        sb.AppendLine(motIndent + $"{gmsaInfo.MemberOf[m]}");
                }
                else
                {
                    sb.AppendLine($"  {"MemberOf (groups)".PadRight(34)}: {(fr ? "(aucun)" : "(none)")}");
                }

                sb.AppendLine();
                // The recreate command is assembled from the collected attributes; parameters
                // whose source value is empty are left out, except
                // -PrincipalsAllowedToRetrieveManagedPassword and -Path, which fall back to
                // defaults or placeholders.
                sb.AppendLine(fr ? "#### Recréer le gMSA sur un contrôleur de domaine" : "#### Recreate the gMSA on a domain controller");

                // Derive SAM account name suffix and OU path from collected AD data
                var samBase = gmsaInfo.SamAccountName.TrimEnd('$');

                // Derive OU path from DN: CN=...,OU=...,DC=... → strip CN component
                var ouPath = "";
                if (!string.IsNullOrEmpty(gmsaInfo.DistinguishedName))
                {
                    // The OU path is the DN after its first comma. Example: "CN=svcces,OU=Service
                    // Accounts,DC=corp,DC=local" gives "OU=Service Accounts,DC=corp,DC=local". A
                    // DN with no comma, or one starting with a comma, leaves the path empty and a
                    // placeholder is printed.
                    var commaPos = gmsaInfo.DistinguishedName.IndexOf(',');
                    if (commaPos > 0)
                        ouPath = gmsaInfo.DistinguishedName[(commaPos + 1)..];
                }

                // Derive DNSHostName from samBase (assumes FQDN pattern)
                var dnsRoot = "";
                // The DNS root joins the DC= values in DN order with dots: the example DN gives
                // "corp.local", so DNSHostName becomes "svcces.corp.local". Without a DN a
                // bracketed domain placeholder is used.
                if (!string.IsNullOrEmpty(gmsaInfo.DistinguishedName))
                {
                    // Build domain FQDN from DC= components in the DN
                    var dcParts = gmsaInfo.DistinguishedName.Split(',')
                        .Select(p => p.Trim())
                        .Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                        .Select(p => p[3..]);
                    dnsRoot = string.Join(".", dcParts);
                }
                var dnsHostName = !string.IsNullOrEmpty(dnsRoot) ? $"{samBase}.{dnsRoot}" : $"{samBase}.<{(fr ? "domaine.fqdn" : "domain.fqdn")}>";

                // Parameters are written one per line with a trailing continuation marker; -Path
                // is always written last and carries none, so it must stay the final line of the
                // command.
                sb.AppendLine("    New-ADServiceAccount \\");
                sb.AppendLine($"        -Name \"{samBase}\" \\");
                sb.AppendLine($"        -DNSHostName \"{dnsHostName}\" \\");
                if (!string.IsNullOrEmpty(gmsaInfo.Description))
                    sb.AppendLine($"        -Description \"{gmsaInfo.Description}\" \\");
                // 30 days is the cmdlet's default password interval, so it is written only for a
                // non-negative value other than 30.
                if (gmsaInfo.ManagedPasswordInterval >= 0 && gmsaInfo.ManagedPasswordInterval != 30)
                    sb.AppendLine($"        -ManagedPasswordIntervalInDays {gmsaInfo.ManagedPasswordInterval} \\");

                // PrincipalsAllowedToRetrieve from collected data, or fall back to "<server>$"
                if (gmsaInfo.PrincipalsAllowed.Count > 0)
                {
                    // Collected principals are quoted and comma-joined into a PowerShell array.
                    // With none collected, the replacement server's computer account "<server>$"
                    // is used instead.
                    var principals = string.Join(", ", gmsaInfo.PrincipalsAllowed.Select(p => $"\"{p}\""));
                    sb.AppendLine($"        -PrincipalsAllowedToRetrieveManagedPassword @({principals}) \\");
                }
                else
                {
                    sb.AppendLine($"        -PrincipalsAllowedToRetrieveManagedPassword @(\"{server}$\") \\");
                }

                if (gmsaInfo.ServicePrincipalNames.Count > 0)
                {
                    var spns = string.Join(", ", gmsaInfo.ServicePrincipalNames.Select(s => $"\"{s}\""));
                    sb.AppendLine($"        -ServicePrincipalNames @({spns}) \\");
                }

                if (!string.IsNullOrEmpty(ouPath))
                    sb.AppendLine($"        -Path \"{ouPath}\"");
                else
                    sb.AppendLine($"        -Path \"<{(fr ? "Chemin OU, p.ex. OU=Comptes de service,DC=domaine,DC=com" : "OU path, e.g. OU=Service Accounts,DC=domain,DC=com")}>\"");
                sb.AppendLine();

                sb.AppendLine(fr ? "#### Restaurer UserAccountControl" : "#### Restore UserAccountControl");
                // The recorded UAC value is written into the script itself, so the restore sets
                // the exact original bits rather than computing them.
                sb.AppendLine(fr
                    ? $"# Le compte d'origine avait UAC = 0x{uac:X8} ({uac}).  New-ADServiceAccount définit un UAC par défaut ;"
                    : $"# The original account had UAC = 0x{uac:X8} ({uac}).  New-ADServiceAccount sets a default UAC;");
                sb.AppendLine(fr
                    ? "# restaurer la valeur exacte enregistrée ci-dessus si elle diffère de la valeur par défaut :"
                    : "# restore the exact value recorded above if it differs from the default:");
                sb.AppendLine($"    $acct = Get-ADServiceAccount -Identity \"{samBase}\" -Properties userAccountControl");
                // Doubled braces in the interpolated string produce literal braces, so the output
                // reads "@{userAccountControl=0x...}" as PowerShell hashtable syntax.
                sb.AppendLine($"    Set-ADObject -Identity $acct -Replace @{{userAccountControl=0x{uac:X8}}}");
                sb.AppendLine($"    # {(fr ? "Vérifier :" : "Verify:")}");
                sb.AppendLine($"    (Get-ADServiceAccount -Identity \"{samBase}\" -Properties userAccountControl).userAccountControl");
                sb.AppendLine();

                // Delegation attributes — emitted only when set on the original account
                var hasDelegation = gmsaInfo.AllowedToDelegateTo.Count > 0;
                var hasProtTrans  = (gmsaInfo.UserAccountControl & 0x01000000) != 0;
                var hasUnconstrained = (gmsaInfo.UserAccountControl & 0x00080000) != 0;

                // Delegation steps appear only when the original account had constrained targets,
                // the protocol-transition bit 0x01000000 or the unconstrained bit 0x00080000. Each
                // sub-block is tested separately, so any combination of the three can be printed.
                if (hasDelegation || hasProtTrans || hasUnconstrained)
                {
                    sb.AppendLine(fr ? "#### Configurer la délégation" : "#### Configure delegation");

                    if (hasDelegation)
                    {
                        sb.AppendLine(fr
                            ? "# Définir les cibles de délégation contrainte (msDS-AllowedToDelegateTo) :"
                            : "# Set constrained delegation targets (msDS-AllowedToDelegateTo):");
                        var delegTargets = string.Join(", ", gmsaInfo.AllowedToDelegateTo.Select(s => $"\"{s}\""));
                        sb.AppendLine($"    Set-ADServiceAccount -Identity \"{samBase}\" \\");
                        sb.AppendLine($"        -Add @{{'msDS-AllowedToDelegateTo'=@({delegTargets})}}");
                        sb.AppendLine();
                    }

                    if (hasProtTrans)
                    {
                        sb.AppendLine(fr
                            ? "# Activer la transition de protocole (Utiliser tout protocole d'authentification — bit UAC 0x01000000) :"
                            : "# Enable protocol transition (Use Any Authentication Protocol — sets UAC bit 0x01000000):");
                        sb.AppendLine($"    $acct = Get-ADServiceAccount -Identity \"{samBase}\" -Properties userAccountControl");
                        // The protocol-transition command ORs the bit into the account's current
                        // value, keeping the other userAccountControl bits already set.
                        sb.AppendLine($"    Set-ADObject -Identity $acct -Replace @{{userAccountControl=($acct.userAccountControl -bor 0x01000000)}}");
                        sb.AppendLine();
                    }

                    if (hasUnconstrained)
                    {
                        sb.AppendLine(fr
                            ? "# ⚠ La délégation non contrainte était activée sur le compte d'origine — à vérifier avant de réactiver :"
                            : "# ⚠ Unconstrained delegation was set on the original account — review before re-enabling:");
                        sb.AppendLine($"    Set-ADServiceAccount -Identity \"{samBase}\" -TrustedForDelegation $true");
                        sb.AppendLine();
                    }
                }

                sb.AppendLine(fr
                    ? "#### Ajouter le serveur de remplacement à PrincipalsAllowedToRetrieveManagedPassword"
                    : "#### Add the replacement server to PrincipalsAllowedToRetrieveManagedPassword");
                sb.AppendLine(fr
                    ? "Exécuter sur un contrôleur de domaine après que le nouveau serveur est joint au domaine :"
                    : "Run on a domain controller after the new server is joined to the domain:");
                // "<server>$" is appended to the collected principals and duplicates are removed
                // case-insensitively, keeping first-seen order. Example: ["WEB01$"] with server
                // "WEB01" stays ["WEB01$"], while ["WEB02$"] becomes ["WEB02$", "WEB01$"].
                var allPrincipals = new List<string>(gmsaInfo.PrincipalsAllowed) { $"{server}$" };
                allPrincipals = allPrincipals.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var quotedPrincipals = string.Join(", ", allPrincipals.Select(p => $"\"{p}\""));
                sb.AppendLine($"    Set-ADServiceAccount -Identity \"{samBase}\" \\");
                sb.AppendLine($"        -PrincipalsAllowedToRetrieveManagedPassword @({quotedPrincipals})");
                sb.AppendLine();

                if (gmsaInfo.MemberOf.Count > 0)
                {
                    sb.AppendLine(fr
                        ? "#### Restaurer les appartenances aux groupes"
                        : "#### Restore group memberships");
                    // One Add-ADGroupMember line per recorded group, each adding the account by
                    // its sAMAccountName including the trailing "$".
                    foreach (var grp in gmsaInfo.MemberOf)
                        sb.AppendLine($"    Add-ADGroupMember -Identity \"{grp}\" -Members \"{gmsaInfo.SamAccountName}\"");
                    sb.AppendLine();
                }
            }

            // ── Case: standard user service account — snapshot + obligations ──
            else if (gmsaInfo != null && !gmsaInfo.IsGmsa)
            {
                // Non-gMSA branch: the snapshot adds password, lockout, logon and profile fields
                // that matter when the account must be reused with a known password.
                sb.AppendLine(fr
                    ? "#### Instantané du compte de service actuel (depuis Active Directory)"
                    : "#### Current Service Account Snapshot (from Active Directory)");

                sb.AppendLine($"  {"sAMAccountName".PadRight(34)}: {gmsaInfo.SamAccountName}");
                sb.AppendLine($"  {"DistinguishedName".PadRight(34)}: {(string.IsNullOrEmpty(gmsaInfo.DistinguishedName) ? nc : gmsaInfo.DistinguishedName)}");
                if (!string.IsNullOrEmpty(gmsaInfo.UserPrincipalName))
                    sb.AppendLine($"  {"UserPrincipalName (UPN)".PadRight(34)}: {gmsaInfo.UserPrincipalName}");
                sb.AppendLine($"  {"ObjectSID".PadRight(34)}: {(string.IsNullOrEmpty(gmsaInfo.ObjectSid) ? nc : gmsaInfo.ObjectSid)}");
                sb.AppendLine($"  {"Description".PadRight(34)}: {(string.IsNullOrEmpty(gmsaInfo.Description) ? (fr ? "(aucune)" : "(none)") : gmsaInfo.Description)}");
                sb.AppendLine($"  {"Account Enabled".PadRight(34)}: {(gmsaInfo.IsDisabled ? (fr ? "Non (DÉSACTIVÉ)" : "No (DISABLED)") : (fr ? "Oui" : "Yes"))}");
                sb.AppendLine($"  {"Account Locked Out".PadRight(34)}: {(gmsaInfo.IsLockedOut ? (fr ? "Oui — déverrouiller avant reconstruction" : "Yes — unlock before rebuild") : (fr ? "Non" : "No"))}");
                sb.AppendLine($"  {"Password Last Set".PadRight(34)}: {(string.IsNullOrEmpty(gmsaInfo.PasswordLastSet) ? nc : gmsaInfo.PasswordLastSet)}");
                sb.AppendLine($"  {"Password Never Expires".PadRight(34)}: {(gmsaInfo.PasswordNeverExpires ? (fr ? "Oui" : "Yes") : (fr ? "Non" : "No"))}");
                sb.AppendLine($"  {"Account Expires".PadRight(34)}: {(string.IsNullOrEmpty(gmsaInfo.AccountExpires) ? nc : gmsaInfo.AccountExpires)}");
                sb.AppendLine($"  {"Last Logon (replicated)".PadRight(34)}: {(string.IsNullOrEmpty(gmsaInfo.LastLogon) ? nc : gmsaInfo.LastLogon)}");
                sb.AppendLine($"  {"Bad Password Count".PadRight(34)}: {gmsaInfo.BadPwdCount}");
                if (!string.IsNullOrEmpty(gmsaInfo.HomeDirectory))
                    sb.AppendLine($"  {"Home Directory".PadRight(34)}: {gmsaInfo.HomeDirectory}");
                if (!string.IsNullOrEmpty(gmsaInfo.LogonScript))
                    sb.AppendLine($"  {"Logon Script".PadRight(34)}: {gmsaInfo.LogonScript}");

                // Decodes the same bits as the gMSA branch except protocol transition, without
                // warning signs. A UAC of 0 prints nc rather than "0x00000000".
                var uac = gmsaInfo.UserAccountControl;
                var uacFlags = new List<string>();
                if ((uac & 0x00000002) != 0) uacFlags.Add("ACCOUNTDISABLE");
                if ((uac & 0x00000020) != 0) uacFlags.Add("PASSWD_NOTREQD");
                if ((uac & 0x00010000) != 0) uacFlags.Add("DONT_EXPIRE_PASSWD");
                if ((uac & 0x00080000) != 0) uacFlags.Add("TRUSTED_FOR_DELEGATION");
                if ((uac & 0x00100000) != 0) uacFlags.Add("NOT_DELEGATED");
                if ((uac & 0x00200000) != 0) uacFlags.Add("USE_DES_KEY_ONLY");
                if ((uac & 0x00400000) != 0) uacFlags.Add("DONT_REQ_PREAUTH");
                var uacSummary = uac != 0
                    ? $"0x{uac:X8}  ({uac} decimal){(uacFlags.Count > 0 ? "  — " + string.Join(", ", uacFlags) : "")}"
                    : nc;
                sb.AppendLine($"  {"UserAccountControl".PadRight(34)}: {uacSummary}");

                var padWidth = 38;
                // Unlike the gMSA branch, no "not configured" line is printed when there are no
                // delegation targets.
                if (gmsaInfo.AllowedToDelegateTo.Count > 0)
                {
                    sb.AppendLine($"  {"AllowedToDelegateTo".PadRight(34)}: {gmsaInfo.AllowedToDelegateTo[0]}");
                    for (int d = 1; d < gmsaInfo.AllowedToDelegateTo.Count; d++)
                        sb.AppendLine(new string(' ', padWidth) + $"{gmsaInfo.AllowedToDelegateTo[d]}");
                }
                if (gmsaInfo.ServicePrincipalNames.Count > 0)
                {
                    sb.AppendLine($"  {"ServicePrincipalNames".PadRight(34)}: {gmsaInfo.ServicePrincipalNames[0]}");
                    for (int s = 1; s < gmsaInfo.ServicePrincipalNames.Count; s++)
                        sb.AppendLine(new string(' ', padWidth) + $"{gmsaInfo.ServicePrincipalNames[s]}");
                }
                else
                {
                    sb.AppendLine($"  {"ServicePrincipalNames".PadRight(34)}: {(fr ? "(aucun)" : "(none)")}");
                }
                if (gmsaInfo.MemberOf.Count > 0)
                {
                    sb.AppendLine($"  {"MemberOf (groups)".PadRight(34)}: {gmsaInfo.MemberOf[0]}");
                    for (int m = 1; m < gmsaInfo.MemberOf.Count; m++)
                        sb.AppendLine(new string(' ', padWidth) + $"{gmsaInfo.MemberOf[m]}");
                }
                else
                {
                    sb.AppendLine($"  {"MemberOf (groups)".PadRight(34)}: {(fr ? "(aucun)" : "(none)")}");
                }

                sb.AppendLine();
                sb.AppendLine(fr
                    ? "⚠ Il s'agit d'un compte utilisateur standard. S'assurer que le mot de passe est connu et que le compte est déverrouillé avant la reconstruction."
                    : "⚠ This is a standard user account. Ensure the password is known and the account is unlocked before the rebuild.");
                sb.AppendLine();
            }

            // ── Case: service account not determinable ────────────────────
            else
            {
                // Reached when gmsaInfo is null, which includes the nc-account case where no query
                // was made.
                sb.AppendLine(fr
                    ? "⚠ Le compte de service n'a pas pu être déterminé. Collectez les données du serveur via un scan de santé ou le collecteur hors ligne avant d'utiliser ce guide."
                    : "⚠ Service account could not be determined. Collect server data via a health scan or offline collector before using this guide.");
                sb.AppendLine();
            }

            // The CA permission note is printed for every case above, including an undetermined
            // account.
            sb.AppendLine(fr
                ? "Le compte de service nécessite les permissions suivantes sur l'AC :"
                : "The service account needs the following permissions on the CA:");
            sb.AppendLine($"    # {(fr ? "Sur le serveur de l'AC — accorder Enroll" : "On the CA server — grant Enroll")}");
            sb.AppendLine($"    # {(fr ? "Utiliser le MMC Autorité de certification > Propriétés de l'AC > Sécurité > Ajouter le compte de service > accorder Enroll" : "Use Certificate Authority MMC > CA Properties > Security > Add service account > grant Enroll")}");
            sb.AppendLine();

            sb.AppendLine(fr ? "### Étape 3 — Installer les fonctionnalités Windows" : "### Step 3 — Install Windows Features");
            // Step 3 is fixed text and does not depend on any collected value.
            sb.AppendLine("    Install-WindowsFeature Web-Server -IncludeManagementTools");
            sb.AppendLine("    Install-WindowsFeature ADCS-Enroll-Web-Svc -IncludeManagementTools");
            sb.AppendLine("    Install-WindowsFeature Web-Asp-Net45, Web-Windows-Auth, Web-Cert-Auth");
            sb.AppendLine();

            sb.AppendLine(fr ? "### Étape 4 — Obtenir et lier le certificat SSL" : "### Step 4 — Obtain and Bind the SSL Certificate");
            sb.AppendLine(fr ? "Détails du certificat SSL d'origine :" : "The original SSL certificate details:");
            sb.AppendLine($"  Subject   : {sslSubject}");
            sb.AppendLine($"  Issuer    : {sslIssuer}");
            sb.AppendLine($"  Thumbprint: {sslThumb}");
            sb.AppendLine($"  Expiry    : {sslExpiry}");
            sb.AppendLine();
            sb.AppendLine(fr
                ? "Demander un nouveau certificat d'authentification serveur à l'AC avec le même nom de sujet :"
                : "Request a new server authentication certificate from the CA using the same subject name:");
            sb.AppendLine($"    # {(fr ? "Exécuter sur le nouveau serveur CEWS (nécessite les outils RSAT / ADCS) :" : "Run on the new CEWS server (requires RSAT / ADCS tools):")}");
            // The certificate request reuses the CA config, server name and original subject; when
            // the subject was not collected, nc is what lands in $subject.
            sb.AppendLine($"    $caConfig  = \"{caConfig}\"");
            sb.AppendLine($"    $san       = \"{server}\"    # {(fr ? "ajouter des SAN supplémentaires si nécessaire" : "add additional SANs if needed")}");
            sb.AppendLine($"    $subject   = \"{sslSubject}\"");
            sb.AppendLine($"    $template  = \"{(fr ? "WebServer" : "WebServer")}\"   # {(fr ? "ajuster le nom du modèle si nécessaire" : "adjust template name if needed")}");
            sb.AppendLine("    $store     = \"Cert:\\LocalMachine\\My\"");
            sb.AppendLine();
            sb.AppendLine("    Get-Certificate -Template $template \\");
            sb.AppendLine("        -DnsName $san \\");
            sb.AppendLine("        -CertStoreLocation $store \\");
            sb.AppendLine($"        -Url \"ldap:\"    # {(fr ? "auto-découverte AC; ou spécifier : -Url 'https://<AC>/certsrv/mscep/mscep.dll'" : "auto-discover CA; or specify: -Url 'https://<CA>/certsrv/mscep/mscep.dll'")}");
            sb.AppendLine();
            sb.AppendLine($"    # {(fr ? "Obtenir la nouvelle empreinte après l'inscription :" : "Get the new thumbprint after enrollment:")}");
            // The new certificate is found by a subject containing the server name.
            sb.AppendLine($"    Get-ChildItem Cert:\\LocalMachine\\My | Where-Object {{ $_.Subject -like \"*{server}*\" }} |");
            sb.AppendLine("        Select-Object Subject, Thumbprint, NotAfter | Format-List");
            sb.AppendLine();

            sb.AppendLine(fr ? "### Étape 5 — Configurer CEWS" : "### Step 5 — Configure CEWS");
            sb.AppendLine(fr
                ? "Exécuter une fois par type d'authentification configuré sur le serveur d'origine."
                : "Run once per authentication type that was configured on the original server.");
            sb.AppendLine();
            // One Install-AdcsEnrollmentWebService block per endpoint, all sharing the CA config
            // and the first endpoint's account; the auth text goes verbatim into
            // -AuthenticationType.
            foreach (var (auth, _, __, ___) in endpoints)
            {
                sb.AppendLine($"    # {(fr ? "Type d'authentification" : "Auth type")}: {auth}");
                sb.AppendLine($"    Install-AdcsEnrollmentWebService \\");
                sb.AppendLine($"        -CAConfig \"{caConfig}\" \\");
                sb.AppendLine($"        -AuthenticationType {auth} \\");
                sb.AppendLine($"        -SSLCertThumbprint <{(fr ? "nouvelle empreinte de l'étape 4" : "new thumbprint from Step 4")}> \\");
                sb.AppendLine($"        -ServiceAccountName \"{serviceAccount}\" \\");
                sb.AppendLine($"        -Force");
                sb.AppendLine();
            }
            sb.AppendLine(fr
                ? "ℹ Si le compte de service est un gMSA, omettre -ServiceAccountName et configurer le pool d'applications manuellement à l'étape 6."
                : "ℹ If the service account is a gMSA, omit -ServiceAccountName and configure the app pool manually in Step 6.");
            sb.AppendLine();

            sb.AppendLine(fr ? "### Étape 6 — Définir l'identité du pool d'applications et les permissions locales" : "### Step 6 — Set Application Pool Identity and Local Permissions");
            sb.AppendLine(fr ? "Configurer chaque pool d'applications pour qu'il s'exécute sous le compte de service et accorder les permissions locales." : "Set each app pool to run under the service account and grant local permissions.");
            sb.AppendLine();

            // Determine if service account is a gMSA for conditional guidance
            var isGmsaAccount = serviceAccount != nc && serviceAccount.TrimEnd().EndsWith('$');

            if (isGmsaAccount)
            {
                sb.AppendLine($"    # {(fr ? "Étape 6a — Ajouter le gMSA au groupe local IIS_IUSRS" : "Step 6a — Add the gMSA to the local IIS_IUSRS group")}");
                sb.AppendLine($"    # {(fr ? "Cela accorde au gMSA les permissions locales minimales requises par les pools d'applications IIS." : "This grants the gMSA the minimum local permissions required by IIS application pools.")}");
                sb.AppendLine($"    Add-LocalGroupMember -Group \"IIS_IUSRS\" -Member \"{serviceAccount}\"");
                sb.AppendLine();
            }

            sb.AppendLine($"    # {(fr ? "Étape 6b — Configurer les identités des pools d'applications" : "Step 6b — Configure app pool identities")}");
            sb.AppendLine("    Import-Module WebAdministration");
            sb.AppendLine();

            foreach (var (auth, _, svcAcct, __) in endpoints)
            {
                // Without a pool marker in the packed string, the pool name defaults to
                // "CES_<auth>".
                var poolName = svcAcct.Contains("(pool:")
                    ? svcAcct.Substring(svcAcct.IndexOf("(pool:") + 6).TrimEnd(')', ' ')
                    : $"CES_{auth}";
                sb.AppendLine($"    # Pool: {poolName}  →  Account: {serviceAccount}");
                if (isGmsaAccount)
                {
                    // identityType 3 = SpecificUser; blank password for gMSA
                    sb.AppendLine($"    Set-ItemProperty \"IIS:\\AppPools\\{poolName}\" `");
                    sb.AppendLine($"        -Name processModel.identityType -Value 3");
                    sb.AppendLine($"    Set-ItemProperty \"IIS:\\AppPools\\{poolName}\" `");
                    sb.AppendLine($"        -Name processModel.userName     -Value \"{serviceAccount}\"");
                    sb.AppendLine($"    Set-ItemProperty \"IIS:\\AppPools\\{poolName}\" `");
                    sb.AppendLine($"        -Name processModel.password     -Value \"\"   # {(fr ? "vide — mot de passe géré par AD" : "blank — gMSA password is managed by AD")}");
                }
                else
                {
                    sb.AppendLine($"    Set-ItemProperty \"IIS:\\AppPools\\{poolName}\" `");
                    sb.AppendLine($"        -Name processModel.identityType -Value 3   # {(fr ? "3 = UtilisateurSpécifique" : "3 = SpecificUser")}");
                    sb.AppendLine($"    Set-ItemProperty \"IIS:\\AppPools\\{poolName}\" `");
                    sb.AppendLine($"        -Name processModel.userName     -Value \"{serviceAccount}\"");
                }
                // Each pool is restarted after its identity is set so the new account takes
                // effect.
                sb.AppendLine($"    Restart-WebAppPool -Name \"{poolName}\"");
                sb.AppendLine();
            }

            if (isGmsaAccount)
            {
                sb.AppendLine($"    # {(fr ? "Étape 6c — Vérifier que le serveur peut récupérer le mot de passe du gMSA" : "Step 6c — Verify the server can retrieve the gMSA password")}");
                // Both cmdlets take the account name without its trailing "$".
                sb.AppendLine($"    Install-ADServiceAccount -Identity \"{serviceAccount.TrimEnd('$')}\"");
                sb.AppendLine($"    Test-ADServiceAccount    -Identity \"{serviceAccount.TrimEnd('$')}\"");
                sb.AppendLine($"    # {(fr ? "Les deux doivent se terminer sans erreur. Si Test-ADServiceAccount retourne False, vérifier PrincipalsAllowedToRetrieveManagedPassword (Étape 2)." : "Both should complete without error. If Test-ADServiceAccount returns False, check PrincipalsAllowedToRetrieveManagedPassword (Step 2).")}");
                sb.AppendLine();
            }

            // Step 7 becomes the Kerberos delegation procedure if any endpoint's auth text
            // contains "Kerberos" case-insensitively; otherwise the note names only the first
            // endpoint's auth type.
            var hasKerberos = endpoints.Any(e => e.Auth.IndexOf("Kerberos", StringComparison.OrdinalIgnoreCase) >= 0);
            if (hasKerberos)
            {
                sb.AppendLine(fr
                    ? "### Étape 7 — Configurer la délégation Kerberos contrainte"
                    : "### Step 7 — Configure Kerberos Constrained Delegation");
                sb.AppendLine(fr
                    ? "CEWS utilise la délégation Kerberos contrainte pour transmettre les identifiants client à l'AC."
                    : "CEWS uses Kerberos constrained delegation to forward client credentials to the CA.");
                sb.AppendLine();
                sb.AppendLine(fr
                    ? "Dans Utilisateurs et ordinateurs Active Directory (ADUC) — sur l'objet de compte de service :"
                    : "In Active Directory Users and Computers (ADUC) — on the service account object:");
                sb.AppendLine($"  1. {(fr ? "Ouvrir les propriétés de" : "Open the Properties of")} \"{serviceAccount}\"");
                sb.AppendLine($"  2. {(fr ? "Onglet Délégation" : "Delegation tab")} → {(fr ? "Faire confiance à ce compte pour la délégation aux services spécifiés uniquement" : "Trust this account for delegation to specified services only")}");
                sb.AppendLine($"  3. {(fr ? "Sélectionner : Utiliser n'importe quel protocole d'authentification" : "Select: Use any authentication protocol")}");
                // The delegation target host is the first CA entry's ServerName, or a placeholder
                // when there is no CA entry.
                sb.AppendLine($"  4. {(fr ? "Ajouter les services suivants sur" : "Add the following services on")} {_caList.FirstOrDefault()?.ServerName ?? (fr ? "<Serveur AC>" : "<CA Server>")}:");
                sb.AppendLine("       • HOST");
                sb.AppendLine("       • RPCSS");
                sb.AppendLine();
                sb.AppendLine(fr ? "Vérifier les SPN sur le compte de service :" : "Verify SPNs on the service account:");
                sb.AppendLine($"    setspn -L \"{serviceAccount}\"");
                sb.AppendLine($"    # {(fr ? $"Attendu : HTTP/{server} et HTTP/{server}.<domaine>" : $"Expected: HTTP/{server} and HTTP/{server}.<domain>")}");
                sb.AppendLine($"    # {(fr ? "Si manquant :" : "If missing:")}");
                sb.AppendLine($"    setspn -A HTTP/{server} \"{serviceAccount}\"");
                sb.AppendLine($"    setspn -A HTTP/{server}.<{(fr ? "fqdn" : "fqdn")}> \"{serviceAccount}\"");
                sb.AppendLine();
            }
            else
            {
                sb.AppendLine(fr ? "### Étape 7 — Délégation Kerberos" : "### Step 7 — Kerberos Delegation");
                sb.AppendLine(fr
                    ? $"ℹ Cette instance CEWS utilise l'authentification {endpoints[0].Auth} — la délégation Kerberos n'est pas requise."
                    : $"ℹ This CEWS instance uses {endpoints[0].Auth} authentication — Kerberos delegation is not required.");
                sb.AppendLine();
            }

            sb.AppendLine(fr ? "### Étape 8 — Enregistrer les points de terminaison dans Active Directory" : "### Step 8 — Register Endpoints in Active Directory");
            sb.AppendLine(fr
                ? "L'URI du point de terminaison d'inscription doit être enregistrée auprès de l'AC dans AD."
                : "The enrollment endpoint URI must be registered against the CA in AD.");
            sb.AppendLine();
            // Step 8a is static guidance; only the example stale URLs are filled in with the
            // server name.
            sb.AppendLine(fr ? "#### Étape 8a — Supprimer les URL d'inscription périmées" : "#### Step 8a — Remove stale enrollment server URLs");
            sb.AppendLine(fr
                ? "Les installations CEWS par défaut enregistrent les URL avec le nom d'hôte court du serveur."
                : "Default CEWS installs register URLs using the server short hostname.");
            sb.AppendLine(fr
                ? "Si l'environnement utilise des chemins complets (FQDN, équilibreur de charge, proxy inverse), supprimer d'abord les entrées périmées."
                : "If the environment uses full paths (FQDN, load balancer, reverse proxy), remove the stale entries first.");
            sb.AppendLine();
            sb.AppendLine(fr ? "# 1. Lister toutes les URL d'inscription enregistrées :" : "# 1. List all currently registered enrollment server URLs:");
            sb.AppendLine($"    certutil -config \"{caConfig}\" -enrollmentserverurl");
            sb.AppendLine();
            sb.AppendLine(fr ? "# 2. Supprimer chaque URL périmée (répéter pour chaque URL à supprimer) :" : "# 2. Remove each stale URL (repeat for every URL that should not remain):");
            sb.AppendLine($"    #    certutil -config \"{caConfig}\" -enrollmentserverurl \"https://<stale-hostname>/...\" delete");
            sb.AppendLine(fr
                ? "#    Modèles périmés courants : https://hostname/CES_Kerberos/service.svc/CES"
                : "#    Common stale patterns: https://hostname/CES_Kerberos/service.svc/CES");
            sb.AppendLine($"    #                          https://{server}/CES_Kerberos/service.svc/CES");
            sb.AppendLine($"    #                          https://{server}/CES_UsernamePassword/service.svc/CES");
            sb.AppendLine();
            sb.AppendLine(fr ? "#### Étape 8b — Enregistrer les URL d'inscription correctes" : "#### Step 8b — Register the correct enrollment server URLs");

            foreach (var (auth, endpointUri, _, __) in endpoints)
            {
                var checkUri = endpointUri == nc ? $"https://{server}/CES_{auth}/service.svc/CES" : endpointUri;
                sb.AppendLine($"    # {(fr ? "Auth" : "Auth")}: {auth}");
                sb.AppendLine($"    certutil -config \"{caConfig}\" -enrollmentserverurl \\");
                sb.AppendLine($"        \"{checkUri}\" \\");
                // Every endpoint is registered with priority 1.
                sb.AppendLine("        1   # 1 = Priority");
                sb.AppendLine();
            }

            sb.AppendLine(fr ? "### Étape 9 — Pare-feu" : "### Step 9 — Firewall");
            sb.AppendLine(fr
                ? "Autoriser le HTTPS entrant (TCP 443) depuis les clients qui utiliseront CEWS pour l'inscription :"
                : "Allow inbound HTTPS (TCP 443) from clients that will use CEWS for enrollment:");
            // Step 9 is fixed text for TCP 443 inbound, matching the port used for the TLS
            // certificate probe.
            sb.AppendLine("    New-NetFirewallRule -DisplayName \"CEWS - HTTPS Inbound\" \\");
            sb.AppendLine("        -Direction Inbound -Protocol TCP -LocalPort 443 -Action Allow");
            sb.AppendLine();

            sb.AppendLine(fr ? "### Étape 10 — Validation" : "### Step 10 — Validation");
            sb.AppendLine(fr
                ? "Exécuter ces commandes depuis le serveur CEWS après la reconstruction :"
                : "Run these commands from the CEWS server after completing the rebuild:");
            sb.AppendLine();
            sb.AppendLine($"    # {(fr ? "Confirmer qu'IIS fonctionne" : "Confirm IIS is running")}");
            sb.AppendLine("    Get-Service W3SVC | Select Status");
            sb.AppendLine();
            sb.AppendLine($"    # {(fr ? "Confirmer que la liaison HTTPS est présente" : "Confirm the HTTPS binding is present")}");
            sb.AppendLine("    Get-WebBinding -Protocol https");
            sb.AppendLine();
            sb.AppendLine($"    # {(fr ? "Vérifier les URI de points de terminaison enregistrées auprès de l'AC" : "Verify endpoint URIs registered against the CA")}");
            sb.AppendLine($"    certutil -config \"{caConfig}\" -enrollmentserverurl");
            sb.AppendLine();
            foreach (var (auth, endpointUri, _, __) in endpoints)
            {
                var checkUri = endpointUri == nc ? $"https://{server}/CES_{auth}/service.svc/CES" : endpointUri;
                sb.AppendLine($"    # {(fr ? "Tester la disponibilité du point de terminaison" : "Test endpoint availability")} ({auth})");
                sb.AppendLine($"    Invoke-WebRequest -Uri \"{checkUri}\" \\");
                sb.AppendLine("        -UseDefaultCredentials -UseBasicParsing | Select StatusCode");
                sb.AppendLine();
            }
            sb.AppendLine($"    # {(fr ? "Tester l'inscription depuis un client joint au domaine" : "Test enrollment from a domain-joined client")}");
            // The certreq example is written only when the first endpoint has a collected URI;
            // otherwise the comment line stands alone.
            if (endpoints.Count > 0 && endpoints[0].EndpointUri != nc)
                sb.AppendLine($"    certreq -enroll -config \"{endpoints[0].EndpointUri}\" <{(fr ? "NomModèle" : "TemplateName")}>");
            sb.AppendLine();

            sb.AppendLine(fr ? "### Liste de contrôle après récupération" : "### Post-Recovery Checklist");
            sb.AppendLine(fr
                ? "Vérifier chaque élément avant de déclarer la récupération terminée :"
                : "Verify each item before declaring recovery complete:");
            sb.AppendLine($"  [ ] {(fr ? "Serveur joint au domaine en tant que" : "Server is domain-joined as")} {server}");
            sb.AppendLine($"  [ ] {(fr ? "L'enregistrement DNS A pointe vers le nouveau serveur" : "DNS A record resolves to the new server")}");
            sb.AppendLine($"  [ ] {(fr ? "Certificat SSL lié à la liaison HTTPS (empreinte correspondante ou nouveau certificat émis)" : "SSL certificate bound on HTTPS binding (thumbprint matches or new cert issued)")}");
            foreach (var (auth, endpointUri, svcAcct, _) in endpoints)
            {
                var checkUri = endpointUri == nc ? $"https://{server}/CES_{auth}/service.svc/CES" : endpointUri;
                // Checklist pool names are written as "CES_<auth>" from the auth type, not from
                // the pool resolved earlier, and every line names the first endpoint's account.
                sb.AppendLine($"  [ ] {(fr ? "Pool d'applications" : "App pool")} CES_{auth} {(fr ? "fonctionne sous" : "running as")} {serviceAccount}");
                sb.AppendLine($"  [ ] {(fr ? "Point de terminaison enregistré dans AD" : "Endpoint registered in AD")}: {checkUri}");
            }
            if (hasKerberos)
                sb.AppendLine($"  [ ] {(fr ? "Délégation Kerberos contrainte configurée pour" : "Kerberos constrained delegation configured for")} {serviceAccount}");
            sb.AppendLine($"  [ ] {(fr ? "L'inscription test réussit depuis une machine cliente" : "Test enrollment succeeds from a client machine")}");
            sb.AppendLine($"  [ ] {(fr ? "La vérification de l'état Lordalin réussit pour le rôle CEWS" : "Lordalin health check passes for CEWS role")}");
            sb.AppendLine();

            // ── Original web.config reference per application ─────────────
            if (snap != null && endpoints.Any(e => !string.IsNullOrEmpty(e.WebCfgRaw) && snap.WebConfigFiles.ContainsKey(e.WebCfgRaw)))
            {
                // The reference section appears only when at least one endpoint's key exists in
                // the snapshot's web.config map; the placeholder endpoint's empty key never
                // matches. Each matching file is printed under its CES_ heading.
                sb.AppendLine(fr ? "### Référence — web.config d'origine" : "### Reference — Original web.config");
                sb.AppendLine(fr ? "Utiliser ceci pour vérifier ou restaurer les paramètres de l'application IIS après réinstallation." : "Use this to verify or restore IIS application settings after reinstallation.");
                sb.AppendLine();
                foreach (var (auth, _, __, webCfgKey) in endpoints)
                {
                    if (!string.IsNullOrEmpty(webCfgKey) && snap.WebConfigFiles.TryGetValue(webCfgKey, out var def))
                    {
                        sb.AppendLine($"#### CES_{auth}");
                        // Replacing each newline with a newline plus four spaces indents every
                        // line of the web.config, and TrimEnd drops trailing whitespace after the
                        // last line.
                        sb.AppendLine($"    {def.Replace("\n", "\n    ").TrimEnd()}");
                        sb.AppendLine();
                    }
                }
            }
        }

        // All server sections accumulate in one builder and are returned together as a single
        // string.
        return sb.ToString();
    }
}
