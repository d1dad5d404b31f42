/*
 * Builds a Markdown-style CEPS disaster-recovery rebuild guide, in English or French, for each
 * selected CEPS server and returns it as one string. For each server it combines collected
 * snapshot data with a live IIS query. CEP applications are found from IIS application paths, or,
 * when that finds none, from the paths of collected web.config files, and each hit becomes an
 * endpoint tuple. The SSL certificate is chosen by matching HTTPS binding thumbprints against
 * collected certificates, with a TLS probe as the last resort. The endpoint list and certificate
 * values then feed a snapshot section and five numbered steps, including an Active Directory gMSA
 * dump when the pool account can be queried.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm
    {
        // ── Document builders: CEPS deployment guide ────────────────────────

        private string DocBuild_CepsDeploy(string org, string date, bool fr, string serverFilter = "")
        {
            // Picks the second text when french is true, so every call passes English first and
            // French second.
            string T(bool french, string en, string frText) => french ? frText : en;

            // A single builder collects the header plus one full block per server.
            var sb = new StringBuilder();
            // Always use offline-collector data
            var sc = BuildServerCollections() ?? new Dictionary<string, ServerCollectionData>(StringComparer.OrdinalIgnoreCase);
            // Marker text printed for any value that could not be read. Later checks compare
            // against this exact string to decide whether a value was found.
            var _hw = fr ? "(non collecté)" : "(not collected)";

            // The server list comes from role and app-path detection over the collected data. It
            // is narrowed next when a filter is given.
            var cepsServers = GetDocServersForRole("ADPolicyProvider_CEP_", "CEPS", sc);
            // An empty or whitespace filter keeps every server. A filter naming no listed server
            // leaves the list empty, so only the "no CEPS servers" notice is produced.
            if (!string.IsNullOrWhiteSpace(serverFilter))
                cepsServers = cepsServers.Where(s => s.Equals(serverFilter, StringComparison.OrdinalIgnoreCase)).ToList();
            // Only the first configured CA is shown. With no CA configured, a bracketed template
            // is printed instead so the reader fills it in.
            var caConfig = _caList.Count > 0 ? _caList[0].CAConfig : (fr ? "<Serveur\\NomAC>" : "<Server\\CAName>");

            sb.AppendLine(T(fr, "# CEPS Disaster Recovery Rebuild Guide", "# Guide de reconstruction CEPS après sinistre"));
            sb.AppendLine($"{T(fr, "Organization", "Organisation")}: {org}   |   {T(fr, "Generated", "Généré le")}: {date}");
            sb.AppendLine();
            sb.AppendLine(T(fr,
                "⚠ This document is generated from live environment data. " +
                "Every value shown was read directly from the CEPS server or its collected data. " +
                "Use it verbatim to recreate this CEPS instance identically after a disaster. " +
                "Values marked \"(not collected)\" must be verified before use.",
                "⚠ Ce document est généré à partir des données réelles. " +
                "Chaque valeur a été lue sur le serveur CEPS ou dans ses données collectées. " +
                "Utilisez-le pour recréer l'instance CEPS à l'identique après un sinistre. " +
                "Les valeurs marquées « (non collecté) » doivent être vérifiées avant utilisation."));
            sb.AppendLine();

            // Returning early keeps the output to the header, warning and notice when no CEPS
            // server is known.
            if (cepsServers.Count == 0)
            {
                sb.AppendLine(T(fr,
                    "ℹ No CEPS servers are configured. Add a server with role CEPS in Operations > Servers, then run a health scan.",
                    "ℹ Aucun serveur CEPS configuré. Ajoutez un serveur avec le rôle CEPS dans Opérations > Serveurs, puis lancez une vérification."));
                return sb.ToString();
            }

            // Each server gets an independent block, so endpoints, certificate and account are
            // resolved again per server.
            foreach (var cepsServer in cepsServers)
            {
                // snap stays null when the server has no collected data. Every later use checks
                // for null or uses ?. before reading it.
                sc.TryGetValue(cepsServer, out var snap);

                // For example, product "Windows Server 2022 Datacenter", display version "21H2"
                // and build "20348" print as "Windows Server 2022 Datacenter 21H2 (build 20348)".
                // Trim only removes outer blanks left by an empty version.
                string ceps_os = snap != null && !string.IsNullOrEmpty(snap.OsProductName)
                    ? $"{snap.OsProductName} {snap.OsDisplayVersion} (build {snap.OsBuildNumber})".Trim()
                    : _hw;

                // ── Discover CEPS auth-type endpoints from web.config virtual directories ──
                // Primary: get from IIS info (detects sites + app paths)
                // Fallback: scan raw web.config content for ADPolicyProvider_CEP_ pattern
                // Tuple: (authType, endpointUri, friendlyName, appPoolAccount, appPoolName, rawPath)
                var cepsEps = new List<(string AuthType, string Uri, string FriendlyName, string AppPool, string AppPoolName, string RawPath)>();

                // Get IIS info for the server
                Lordalin.Services.IisService.IisServerInfo? iisData = null;
                // Any exception from the live query is swallowed. iisData then stays null, which
                // skips IIS discovery, leaves the thumbprint lists empty, and keeps iisInstalled
                // false.
                try
                {
                    iisData = Lordalin.Services.IisService.GetInfo(cepsServer);
                }
                catch { }
                // The property pattern matches only a non-null result whose Error is null, so a
                // failed query is treated like no query.
                if (iisData is { Error: null })
                {
                    // Build pool name → account lookup from IIS info
                    var poolAccounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Builds a map from pool name to account so that each application can resolve
                    // its account by pool name below.
                    foreach (var pool in iisData.AppPools)
                    {
                        // Built-in identities map to their NT AUTHORITY names.
                        // ApplicationPoolIdentity uses the configured user name if one is set,
                        // otherwise the "IIS AppPool\<pool>" virtual account. Any other identity
                        // type falls back to the user name, then the identity type string, then
                        // the virtual account.
                        var acct = pool.ProcessModel?.IdentityType switch
                        {
                            "LocalSystem" => "NT AUTHORITY\\SYSTEM",
                            "LocalService" => "NT AUTHORITY\\LOCAL SERVICE",
                            "NetworkService" => "NT AUTHORITY\\NETWORK SERVICE",
                            "ApplicationPoolIdentity" => !string.IsNullOrEmpty(pool.ProcessModel?.UserName) ? pool.ProcessModel.UserName : "IIS AppPool\\" + pool.Name,
                            _ => pool.ProcessModel?.UserName ?? pool.ProcessModel?.IdentityType ?? "IIS AppPool\\" + pool.Name
                        };
                        // The indexer overwrites, so with duplicate pool names the last pool wins.
                        poolAccounts[pool.Name] = acct;
                    }

                    // Find ADPolicyProvider_CEP_* apps in IIS sites
                    foreach (var site in iisData.Sites)
                    {
                        // Every application of every site is checked, not only those of the
                        // default site.
                        foreach (var app in site.Apps)
                        {
                            // The leading slash is dropped before searching. For
                            // "/ADPolicyProvider_CEP_Kerberos", appPath becomes
                            // "ADPolicyProvider_CEP_Kerberos".
                            var appPath = app.Path.TrimStart('/');
                            // The search ignores case and can match anywhere in the path, not only
                            // at its start.
                            var cepIdx = appPath.IndexOf("ADPolicyProvider_CEP_", StringComparison.OrdinalIgnoreCase);
                            if (cepIdx >= 0)
                            {
                                // The auth type is everything after the pattern.
                                // "ADPolicyProvider_CEP_Kerberos" yields "Kerberos", and a bare
                                // "ADPolicyProvider_CEP_" yields an empty string.
                                var authType = appPath[(cepIdx + "ADPolicyProvider_CEP_".Length)..];

                                // Extract endpoint URL and friendly name from web.config content if available
                                var endpointUri = _hw;
                                var friendlyName = _hw;
                                // The collected web.config lookup key is the site name joined
                                // directly to the original app path, for example "Default Web
                                // Site/ADPolicyProvider_CEP_Kerberos". A key written in any other
                                // shape is not found, and the URI and friendly name stay as the
                                // marker.
                                var webConfigKey = site.Name + app.Path;
                                if (snap?.WebConfigFiles != null &&
                                    snap.WebConfigFiles.TryGetValue(webConfigKey, out var webConfigContent))
                                {
                                    try
                                    {
                                        // XDocument.Parse throws on malformed XML. The empty catch
                                        // then keeps the marker values, so one bad file does not
                                        // stop the document.
                                        var cfg = XDocument.Parse(webConfigContent);
                                        // Gathers every <add> under every appSettings element.
                                        // Keys are compared case-insensitively, and only the first
                                        // match for each key is used.
                                        var allAdds = cfg.Descendants("appSettings").SelectMany(s => s.Elements("add")).ToList();
                                        var uri = allAdds.FirstOrDefault(e => string.Equals(e.Attribute("key")?.Value, "URI", StringComparison.OrdinalIgnoreCase))
                                            ?.Attribute("value")?.Value;
                                        var friendly = allAdds.FirstOrDefault(e => string.Equals(e.Attribute("key")?.Value, "FriendlyName", StringComparison.OrdinalIgnoreCase))
                                            ?.Attribute("value")?.Value;
                                        // Empty attribute values are ignored, so an empty URI
                                        // still prints as not collected.
                                        if (!string.IsNullOrEmpty(uri)) endpointUri = uri;
                                        if (!string.IsNullOrEmpty(friendly)) friendlyName = friendly;
                                    }
                                    catch { }
                                }

                                // Despite its name, appPoolName receives the account resolved from
                                // the pool map. A pool missing from the map gives the marker.
                                var appPoolName = poolAccounts.TryGetValue(app.AppPool, out var pAcct) ? pAcct : _hw;
                                // The two spaces before "(pool:" are the separator that the
                                // snapshot section and Step 2 split on to recover the account and
                                // the pool name.
                                var svcAcct = string.IsNullOrEmpty(app.AppPool) ? appPoolName : $"{appPoolName}  (pool: {app.AppPool})";
                                // AppPool receives the combined "account  (pool: name)" text.
                                // AppPoolName receives the account alone, which Step 2 reads.
                                cepsEps.Add((authType, endpointUri, friendlyName, svcAcct, appPoolName, webConfigKey));
                            }
                        }
                    }
                }

                // Fallback: if no endpoints were detected via IIS, scan raw web.config content for CEP pattern
                if (cepsEps.Count == 0 && snap != null)
                {
                    // Runs only when IIS produced no CEP application and snapshot data exists.
                    // Every collected web.config path is then examined.
                    foreach (var (wcKey, wcContent) in snap.WebConfigFiles)
                    {
                        // Scan path for ADPolicyProvider_CEP_ pattern
                        var parts = wcKey.Replace('\\', '/').Split('/');
                        // cepPath stays empty when no path segment contains the pattern, and that
                        // config file is then skipped.
                        string cepPath = "";
                        int cepIdx = -1;
                        // Backslashes were converted to slashes before the split, so both Windows
                        // paths and IIS-style keys split into segments. Only the first matching
                        // segment counts.
                        foreach (var part in parts)
                        {
                            var idx = part.IndexOf("ADPolicyProvider_CEP_", StringComparison.OrdinalIgnoreCase);
                            if (idx >= 0) { cepPath = part; cepIdx = idx; break; }
                        }

                        if (!string.IsNullOrEmpty(cepPath))
                        {
                            var appPath = cepPath; // full folder name is the app path
                            // Cuts the auth type from within that single segment. A folder
                            // "ADPolicyProvider_CEP_UsernamePassword" gives "UsernamePassword".
                            var authType = appPath[(cepIdx + "ADPolicyProvider_CEP_".Length)..];
                            var endpointUri = _hw;
                            var friendlyName = _hw;

                            try
                            {
                                // A parse failure is swallowed, as on the IIS path, and the URI
                                // and friendly name keep the marker.
                                var cfg = XDocument.Parse(wcContent);
                                var allAdds = cfg.Descendants("appSettings").SelectMany(s => s.Elements("add")).ToList();
                                var uri = allAdds.FirstOrDefault(e => string.Equals(e.Attribute("key")?.Value, "URI", StringComparison.OrdinalIgnoreCase))
                                    ?.Attribute("value")?.Value;
                                // Only when no URI appSetting exists, the first WCF endpoint
                                // address starting with "http" (case-insensitive) is used as the
                                // URI.
                                if (uri == null)
                                    uri = cfg.Descendants("endpoint").Select(e => (string?)e.Attribute("address")).FirstOrDefault(a => a?.StartsWith("http", StringComparison.OrdinalIgnoreCase) == true);
                                var friendly = allAdds.FirstOrDefault(e => string.Equals(e.Attribute("key")?.Value, "FriendlyName", StringComparison.OrdinalIgnoreCase))
                                    ?.Attribute("value")?.Value;
                                if (!string.IsNullOrEmpty(uri)) endpointUri = uri;
                                if (!string.IsNullOrEmpty(friendly)) friendlyName = friendly;
                            }
                            catch { }

                            // Try to match auth type to enrollment server URLs
                            if (endpointUri == _hw && snap != null && snap.EnrollmentServerUrls.Count > 0)
                            {
                                // Only a URL naming this auth type's CEP application is taken, so
                                // each auth type keeps its own endpoint.
                                var matched = snap.EnrollmentServerUrls.FirstOrDefault(u =>
                                    u.IndexOf("CEP_" + authType, StringComparison.OrdinalIgnoreCase) >= 0);
                                // An empty or absent match leaves the URI as the marker.
                                if (!string.IsNullOrEmpty(matched)) endpointUri = matched;
                            }

                            // Look up app pool and service account
                            var appPoolName = _hw;
                            // The null-forgiving operator holds because this branch is entered
                            // only when snap is non-null. The collected app-to-pool map is
                            // consulted first with the full config key.
                            if (snap!.IisAppToPool.TryGetValue(wcKey, out var ap)) appPoolName = ap;
                            else
                            {
                                // Look for matching pool
                                foreach (var (pool, acct) in snap.IisAppPoolAccounts)
                                {
                                    // Without a direct mapping, this takes the first pool whose
                                    // name contains the auth type or "CEP". Which pool wins
                                    // therefore depends on the dictionary's enumeration order.
                                    if (pool.IndexOf(authType, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        pool.IndexOf("CEP", StringComparison.OrdinalIgnoreCase) >= 0)
                                    { appPoolName = pool; break; }
                                }
                            }

                            // This yields "account  (pool: name)" when the pool's account is
                            // known, "(not collected)  (pool: name)" when only the pool is known,
                            // and the marker alone otherwise.
                            var serviceAcct = (appPoolName != _hw && snap.IisAppPoolAccounts.TryGetValue(appPoolName, out var pAcct)) ? pAcct + "  (pool: " + appPoolName + ")"
                                            : (appPoolName != _hw ? _hw + "  (pool: " + appPoolName + ")" : _hw);
                            // Both account fields receive the combined text here. Step 2 splits on
                            // the same separator, so it still extracts only the account part.
                            cepsEps.Add((authType, endpointUri, friendlyName, serviceAcct, serviceAcct, wcKey));
                        }
                    }
                }

                // A placeholder row keeps the snapshot section populated. Steps 3 and 5 skip it by
                // its leading "(" (in both languages), which no auth type read from an app path
                // starts with.
                if (cepsEps.Count == 0)
                    cepsEps.Add((T(fr, "(run health scan or offline collector to detect installed auth types)", "(lancez un scan de santé ou le collecteur hors ligne pour détecter les types d'auth installés)"), _hw, _hw, _hw, _hw, ""));

                // SSL cert — extract from IIS Default Web Site HTTPS bindings
                // Use the thumbprint bound to HTTPS on the default web site as the primary cert
                var httpsBindingThumbs = iisData?.Sites
                    .Where(s => s.Name.Equals("Default Web Site", StringComparison.OrdinalIgnoreCase))
                    .SelectMany(s => s.Bindings)
                    .Where(b => b.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrWhiteSpace(b.CertThumbprint))
                    .Select(b => b.CertThumbprint.Replace(" ", "").ToUpperInvariant())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList() ?? new List<string>();

                // Fallback: HTTPS bindings on any site
                if (httpsBindingThumbs.Count == 0)
                    httpsBindingThumbs = iisData?.Sites
                        .SelectMany(s => s.Bindings)
                        .Where(b => b.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase)
                                    && !string.IsNullOrWhiteSpace(b.CertThumbprint))
                        .Select(b => b.CertThumbprint.Replace(" ", "").ToUpperInvariant())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList() ?? new List<string>();

                // Binding thumbprints were stripped of spaces and uppercased, and collected
                // thumbprints are normalised the same way, so "ab cd 12" matches "ABCD12". The
                // list prefers Default Web Site bindings and falls back to HTTPS bindings on any
                // site.
                CertificateEntry? cert = null;
                // Matching against collector data needs at least one binding thumbprint and a
                // certificate list.
                if (httpsBindingThumbs.Count > 0 && snap?.CertificateEntries != null)
                {
                    // Prefer a cert from collector data that matches an HTTPS binding
                    cert = snap.CertificateEntries.FirstOrDefault(e =>
                        httpsBindingThumbs.Contains(e.Thumbprint.Replace(" ", "").ToUpperInvariant()));
                }

                // Fallback: probe the server's TLS port 443
                if (cert == null)
                    cert = TryGetCertFromTls(cepsServer, 443);

                // If no certificate entry was found but a binding exists, the first binding
                // thumbprint is still printed. The subject, expiry and issuer then show the
                // marker.
                var _certThumbprint = cert?.Thumbprint
                    ?? (httpsBindingThumbs.Count > 0 ? httpsBindingThumbs[0] : _hw);
                // v holds the thumbprint, w the subject, x the expiry, y the issuer and ae the
                // template. ae defaults to an empty string rather than the marker, so the template
                // row can be left out.
                var (v, w, x, y, ae) = ((string)_certThumbprint, cert?.Subject ?? _hw, cert?.ValidTo ?? _hw, cert?.Issuer ?? _hw, cert?.Template ?? "");

                // ── Block header ──────────────────────────────────────────────────
                sb.AppendLine("─────────────────────────────────────────────────────────────────");
                sb.AppendLine(T(fr, "## Rebuild Procedure — " + cepsServer, "## Procédure de reconstruction — " + cepsServer));
                sb.AppendLine("─────────────────────────────────────────────────────────────────");
                sb.AppendLine();

                // The snapshot labels are English-only, padded to 26 characters so the values line
                // up in one column.
                sb.AppendLine(T(fr, "### Current Environment Snapshot", "### Instantané de l'environnement actuel"));
                sb.AppendLine($"  {"Server".PadRight(26)}: {cepsServer}");
                sb.AppendLine($"  {"OS".PadRight(26)}: {ceps_os}");
                sb.AppendLine($"  {"CA Config".PadRight(26)}: {caConfig}");
                // True only when the live IIS query succeeded. The next line also reports Yes when
                // the snapshot says IIS was installed, and otherwise prints the marker rather than
                // No.
                bool iisInstalled = iisData?.Error == null && iisData != null;
                sb.AppendLine($"  {"IIS Installed".PadRight(26)}: {(iisInstalled || snap?.IisInstalled == true ? T(fr, "Yes", "Oui") : _hw)}");
                if (iisInstalled)
                {
                    // Lists HTTPS bindings on every site. Only the first eight characters of each
                    // thumbprint are shown, and Math.Min guards shorter values.
                    foreach (var site in iisData!.Sites)
                        foreach (var b in site.Bindings.Where(b => b.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase)))
                            sb.AppendLine($"  {"HTTPS Binding".PadRight(26)}: {site.Name}  {b.BindingInformation}  (cert: {b.CertThumbprint[..Math.Min(8, b.CertThumbprint.Length)]}…)");
                }
                // Prints one group of rows per endpoint, including the "run health scan" row when
                // nothing was detected.
                foreach (var (authType, endpointUri, friendlyName, appPool, _, _) in cepsEps)
                {
                    sb.AppendLine($"  {"CEPS Auth Type".PadRight(26)}: {authType}");
                    sb.AppendLine($"  {"Friendly Name".PadRight(26)}: {friendlyName}");
                    sb.AppendLine($"  {"Endpoint URI".PadRight(26)}: {endpointUri}");
                    // For "DOMAIN\svcCep$  (pool: CepPool)", this takes the text after "(pool:"
                    // and trims trailing ')' and spaces. Text without the marker gives the
                    // not-collected marker.
                    var poolName = appPool.Contains("(pool:") ? appPool[(appPool.IndexOf("(pool:") + 6)..].TrimEnd(')', ' ') : _hw;
                    // Keeps only the part before the two-space separator. The example above yields
                    // "DOMAIN\svcCep$", and text without a separator is kept whole.
                    var svcAcct = appPool.Split(new[] { "  (pool:" }, StringSplitOptions.None)[0].Trim();
                    sb.AppendLine($"  {"App Pool".PadRight(26)}: {poolName}");
                    sb.AppendLine($"  {"Service Account".PadRight(26)}: {svcAcct}");
                }
                sb.AppendLine($"  {"SSL Cert Subject".PadRight(26)}: {w}");
                sb.AppendLine($"  {"SSL Cert Thumbprint".PadRight(26)}: {v}");
                sb.AppendLine($"  {"SSL Cert Expiry".PadRight(26)}: {x}");
                sb.AppendLine($"  {"SSL Cert Issuer".PadRight(26)}: {y}");
                // The template row appears only when the chosen certificate reported a template.
                if (!string.IsNullOrEmpty(ae))
                    sb.AppendLine($"  {"SSL Cert Template".PadRight(26)}: {ae}");
                sb.AppendLine();

                sb.AppendLine(T(fr, "### Step 1 — Prerequisites", "### Étape 1 — Prérequis"));
                sb.AppendLine(T(fr,
                    "Build a fresh server matching the original:",
                    "Construire un nouveau serveur correspondant à l'original :"));
                // Step 1 reuses the hostname and OS read above, so the rebuilt server matches the
                // recorded one.
                sb.AppendLine($"  • {T(fr, "Server name (hostname)", "Nom du serveur (hostname)")}  : {cepsServer}");
                sb.AppendLine($"  • {T(fr, "Operating system", "Système d'exploitation")} : {ceps_os}");
                sb.AppendLine($"  • {T(fr, "Domain-joined", "Joint au domaine")}");
                sb.AppendLine($"  • {T(fr, "Static IP — update DNS A record to point to the new server", "IP statique — mettre à jour l'enregistrement DNS A pour pointer vers le nouveau serveur")}");
                sb.AppendLine($"  • {T(fr, "⚠ Do NOT install on the CA server", "⚠ Ne PAS installer sur le serveur de l'AC")}");
                sb.AppendLine();

                // ── Step 2: service account recreation ───────────────────────────
                sb.AppendLine(T(fr, "### Step 2 — Recreate the Service Account", "### Étape 2 — Recréer le compte de service"));
                // Only the first endpoint's account is used for Step 2. The split drops any
                // "(pool: …)" suffix, whichever discovery path filled the field. cepsEps always
                // holds at least one row here.
                var poolDisplay = cepsEps.Count > 0 ? cepsEps[0].AppPoolName.Split(new[] { "  (pool:" }, StringSplitOptions.None)[0].Trim() : _hw;
                sb.AppendLine(T(fr,
                    $"The CEPS application pool ran under:  {poolDisplay}",
                    $"Le pool d'applications CEPS fonctionnait sous :  {poolDisplay}"));
                sb.AppendLine();

                // No directory query is made when the account is the marker. When the result is
                // null, or is neither an error nor a gMSA, neither branch below runs and Step 2
                // shows only the pool line.
                var gmsaInfo = poolDisplay != _hw ? QueryGmsaInfo(poolDisplay) : null;
                if (gmsaInfo != null && !string.IsNullOrEmpty(gmsaInfo.QueryError))
                {
                    // Could not reach AD — fall back to script template
                    sb.AppendLine(T(fr,
                        $"⚠ Could not query Active Directory for \"{gmsaInfo.SamAccountName}\": {gmsaInfo.QueryError}",
                        $"⚠ Impossible d'interroger Active Directory pour « {gmsaInfo.SamAccountName} » : {gmsaInfo.QueryError}"));
                    sb.AppendLine(T(fr,
                        "Run the following on a domain controller to capture attributes before disaster:",
                        "Exécuter la commande suivante sur un contrôleur de domaine pour capturer les attributs avant un sinistre :"));
                    // TrimEnd('$') turns a sAMAccountName such as "svcCep$" into the "svcCep"
                    // identity that Get-ADServiceAccount accepts.
                    sb.AppendLine($"    Get-ADServiceAccount -Identity \"{poolDisplay.TrimEnd('$')}\" -Properties *");
                    sb.AppendLine();
                }
                else if (gmsaInfo != null && gmsaInfo.IsGmsa)
                {
                    // Attribute labels are padded to 34 characters, wider than the snapshot's 26,
                    // to fit the longest label.
                    sb.AppendLine(T(fr, "#### Current gMSA Attribute Snapshot (from Active Directory)", "#### Instantané des attributs gMSA actuels (depuis Active Directory)"));
                    sb.AppendLine($"  {"sAMAccountName".PadRight(34)}: {gmsaInfo.SamAccountName}");
                    sb.AppendLine($"  {"DistinguishedName".PadRight(34)}: {(string.IsNullOrEmpty(gmsaInfo.DistinguishedName) ? _hw : gmsaInfo.DistinguishedName)}");
                    sb.AppendLine($"  {"Description".PadRight(34)}: {(string.IsNullOrEmpty(gmsaInfo.Description) ? T(fr, "(none)", "(aucune)") : gmsaInfo.Description)}");
                    // A negative interval is treated as unread and prints the marker. Zero is
                    // printed as is.
                    sb.AppendLine($"  {"ManagedPasswordInterval (days)".PadRight(34)}: {(gmsaInfo.ManagedPasswordInterval >= 0 ? gmsaInfo.ManagedPasswordInterval.ToString() : _hw)}");
                    sb.AppendLine($"  {"Account Enabled".PadRight(34)}: {(gmsaInfo.IsDisabled ? T(fr, "No (DISABLED)", "Non (DÉSACTIVÉ)") : T(fr, "Yes", "Oui"))}");
                    var uac = gmsaInfo.UserAccountControl;
                    var uacFlags = new List<string>();
                    // Each test checks one standard Active Directory userAccountControl bit and
                    // records its conventional flag name.
                    if ((uac & 0x0002) != 0) uacFlags.Add("ACCOUNTDISABLE");
                    if ((uac & 0x0020) != 0) uacFlags.Add("PASSWD_NOTREQD");
                    if ((uac & 0x10000) != 0) uacFlags.Add("DONT_EXPIRE_PASSWD");
                    if ((uac & 0x80000) != 0) uacFlags.Add("TRUSTED_FOR_DELEGATION");
                    if ((uac & 0x100000) != 0) uacFlags.Add("NOT_DELEGATED");
                    if ((uac & 0x200000) != 0) uacFlags.Add("USE_DES_KEY_ONLY");
                    if ((uac & 0x400000) != 0) uacFlags.Add("DONT_REQ_PREAUTH");
                    // Zero prints the marker. Otherwise it prints eight hex digits plus the
                    // decoded names, for example 0x00001000 with no listed bit set gives
                    // "0x00001000  (none)".
                    sb.AppendLine($"  {"UserAccountControl".PadRight(34)}: {(uac != 0 ? "0x" + uac.ToString("X8") + "  (" + (uacFlags.Count > 0 ? string.Join(", ", uacFlags) : "none") + ")" : _hw)}");
                    if (!string.IsNullOrEmpty(gmsaInfo.ManagedBy))
                        sb.AppendLine($"  {"ManagedBy".PadRight(34)}: {gmsaInfo.ManagedBy}");
                    if (gmsaInfo.ServicePrincipalNames.Count > 0)
                    {
                        // 38 equals the 2-space lead, the 34-character label and ": ", so
                        // continuation values line up under the first value.
                        var indent = new string(' ', 38);
                        sb.AppendLine($"  {"ServicePrincipalNames".PadRight(34)}: {gmsaInfo.ServicePrincipalNames[0]}");
                        for (var i = 1; i < gmsaInfo.ServicePrincipalNames.Count; i++)
                            sb.AppendLine($"{indent}{gmsaInfo.ServicePrincipalNames[i]}");
                    }
                    else
                        sb.AppendLine($"  {"ServicePrincipalNames".PadRight(34)}: {T(fr, "(none — SPNs registered via setspn or Install-AdcsEnrollmentPolicyWebService)", "(aucun — SPN enregistrés via setspn ou Install-AdcsEnrollmentPolicyWebService)")}");
                    // The same first-value-then-indented-rest layout is used for principals and
                    // groups.
                    if (gmsaInfo.PrincipalsAllowed.Count > 0)
                    {
                        var indent = new string(' ', 38);
                        sb.AppendLine($"  {"PrincipalsAllowedToRetrieve".PadRight(34)}: {gmsaInfo.PrincipalsAllowed[0]}");
                        for (var i = 1; i < gmsaInfo.PrincipalsAllowed.Count; i++)
                            sb.AppendLine($"{indent}{gmsaInfo.PrincipalsAllowed[i]}");
                    }
                    else
                        sb.AppendLine($"  {"PrincipalsAllowedToRetrieve".PadRight(34)}: {T(fr, "(none — add new server before it can use the gMSA)", "(aucun — ajouter le nouveau serveur avant qu'il puisse utiliser le gMSA)")}");
                    if (gmsaInfo.MemberOf.Count > 0)
                    {
                        var indent = new string(' ', 38);
                        sb.AppendLine($"  {"MemberOf (groups)".PadRight(34)}: {gmsaInfo.MemberOf[0]}");
                        for (var i = 1; i < gmsaInfo.MemberOf.Count; i++)
                            sb.AppendLine($"{indent}{gmsaInfo.MemberOf[i]}");
                    }
                    else
                        sb.AppendLine($"  {"MemberOf (groups)".PadRight(34)}: {T(fr, "(none)", "(aucun)")}");
                    sb.AppendLine();
                    sb.AppendLine(T(fr, "Recreate with:", "Recréer avec :"));
                    // The recreate command reuses the recorded name without its trailing '$'. It
                    // binds DNSHostName and password retrieval to the CEPS server's computer
                    // account.
                    sb.AppendLine($"    New-ADServiceAccount -Name \"{gmsaInfo.SamAccountName.TrimEnd('$')}\" \\");
                    sb.AppendLine($"        -DNSHostName \"{cepsServer}\" \\");
                    // A non-positive recorded interval falls back to 30 days in the generated
                    // command.
                    sb.AppendLine($"        -ManagedPasswordIntervalInDays {(gmsaInfo.ManagedPasswordInterval > 0 ? gmsaInfo.ManagedPasswordInterval : 30)} \\");
                    sb.AppendLine($"        -PrincipalsAllowedToRetrieveManagedPassword \"{cepsServer}$\"");
                    sb.AppendLine();
                }

                sb.AppendLine(T(fr, "### Step 3 — Install & Configure CEPS", "### Étape 3 — Installer et configurer CEPS"));
                sb.AppendLine(T(fr,
                    "Install the ADCS role service:",
                    "Installer le service de rôle ADCS :"));
                // The role-service install line is emitted once per server, before the
                // per-endpoint configuration.
                sb.AppendLine("    Install-WindowsFeature ADCS-Enroll-Web-Pol -IncludeManagementTools");
                sb.AppendLine();

                foreach (var (authType, _, friendlyName, _, _, _) in cepsEps)
                {
                    // Skips the "run health scan" row, whose text starts with "(" in both
                    // languages, so no command is generated for it.
                    if (authType.StartsWith("(", StringComparison.OrdinalIgnoreCase))
                        continue;
                    sb.AppendLine(T(fr, $"Configure {authType} endpoint:", $"Configurer le point de terminaison {authType} :"));
                    sb.AppendLine($"    Install-AdcsEnrollmentPolicyWebService \\");
                    sb.AppendLine($"        -AuthenticationType {authType} \\");
                    // Every endpoint command uses the same selected thumbprint v, which may itself
                    // be the not-collected marker.
                    sb.AppendLine($"        -SSLCertThumbprint \"{v}\" \\");
                    // -FriendlyName is emitted only when a friendly name was actually read.
                    if (friendlyName != _hw)
                        sb.AppendLine($"        -FriendlyName \"{friendlyName}\" \\");
                    sb.AppendLine("        -Force");
                    sb.AppendLine();
                }

                // ── Step 4: certificate re-binding ────────────────────────────────
                sb.AppendLine(T(fr, "### Step 4 — Re-bind SSL Certificate", "### Étape 4 — Relier le certificat SSL"));
                sb.AppendLine(T(fr,
                    "Request and bind the SSL certificate used on the Default Web Site HTTPS binding:",
                    "Demander et lier le certificat SSL utilisé sur la liaison HTTPS du site web par défaut :"));
                // Step 4 repeats the certificate values with a 20-character label column.
                sb.AppendLine($"  {"Subject".PadRight(20)}: {w}");
                sb.AppendLine($"  {"Thumbprint".PadRight(20)}: {v}");
                sb.AppendLine($"  {"Expiry".PadRight(20)}: {x}");
                sb.AppendLine($"  {"Issued by".PadRight(20)}: {y}");
                sb.AppendLine();
                sb.AppendLine(T(fr,
                    "Bind in IIS:",
                    "Lier dans IIS :"));
                // The binding command carries no certificate. The next line tells the reader to
                // attach the thumbprint separately.
                sb.AppendLine($"    New-WebBinding -Name \"Default Web Site\" -Protocol https -Port 443");
                sb.AppendLine($"    # Then assign the certificate thumbprint to the binding in IIS Manager or via netsh");
                sb.AppendLine();

                // ── Step 5: validate ──────────────────────────────────────────────
                sb.AppendLine(T(fr, "### Step 5 — Validate", "### Étape 5 — Validation"));
                // One validation call is emitted per real endpoint, again skipping the "(" row.
                foreach (var (authType, uri, _, _, _, _) in cepsEps)
                {
                    if (authType.StartsWith("(", StringComparison.OrdinalIgnoreCase)) continue;
                    var validateUri = uri != _hw ? uri : $"https://{cepsServer}/ADPolicyProvider_CEP_{authType}/service.svc/CEP";
                    sb.AppendLine($"    Invoke-RestMethod -Uri \"{validateUri}\" -UseDefaultCredentials");
                }
                // This certutil check is added once per server, even when every endpoint was
                // skipped.
                sb.AppendLine($"    certutil -enrollmentserver");
                sb.AppendLine();
            }

            // The blocks for all servers are concatenated in list order into the single returned
            // document.
            return sb.ToString();
        }
    }
}
