using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace Lordalin.SyncService
{
    /// <summary>
    /// Auto-discovers Microsoft CA instances registered in Active Directory by querying
    /// the Enrollment Services container. Results are cached for 30 minutes.
    ///
    /// Builds a map from the CA's dNSHostName (full and short form)
    /// to its certutil config string ("hostname\CA-CommonName").
    ///
    /// Lookups match the full name first, then the first DNS label, ignoring case.
    ///
    /// If AD is not reachable (e.g., test environment without a DC), the failure is
    /// logged and discovery returns no entries.
    /// </summary>
    public sealed class CaDiscovery
    {
        private readonly ILogger<CaDiscovery>               _log;
        private readonly Dictionary<string, string>         _cache  = new(StringComparer.OrdinalIgnoreCase);
        private DateTime                                    _lastFetchUtc = DateTime.MinValue;
        private readonly object                             _gate   = new();

        private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(30);

        public CaDiscovery(ILogger<CaDiscovery> log)
        {
            _log = log;
        }

        /// <summary>
        /// Returns the certutil config string for the given server name, or "" if not discovered.
        /// Refreshes the cache when the TTL expires.
        /// </summary>
        public string ResolveConfig(string serverName)
        {
            if (string.IsNullOrWhiteSpace(serverName)) return "";

            lock (_gate)
            {
                // _lastFetchUtc is only set after a successful query, so after a failure or a
                // missing naming context every call queries AD again while holding the lock.
                if (DateTime.UtcNow - _lastFetchUtc > CacheTtl)
                    RefreshCache();

                // Exact match first
                if (_cache.TryGetValue(serverName, out var exactCfg))
                    return exactCfg;

                // Short-name match: compare first DNS label only
                var serverShort = serverName.Contains('.')
                    ? serverName[..serverName.IndexOf('.')]
                    : serverName;

                // Reached when the exact key misses, e.g. "ca01.other.local" matches the key
                // "ca01" or "ca01.corp.local" through its first label "ca01".
                foreach (var (cached, cfg) in _cache)
                {
                    var cachedShort = cached.Contains('.')
                        ? cached[..cached.IndexOf('.')]
                        : cached;

                    if (string.Equals(serverShort, cachedShort, StringComparison.OrdinalIgnoreCase))
                        return cfg;
                }
            }

            return "";
        }

        // ── Private ───────────────────────────────────────────────────────────────

        private void RefreshCache()
        {
            // Clearing first means a failed or partial refresh leaves only what was added before
            // the failure, never the previous list.
            _cache.Clear();

            try
            {
                // Determine configuration naming context from RootDSE
                using var rootDse = new DirectoryEntry("LDAP://RootDSE");
                // A missing attribute becomes "", which the check below treats as unavailable.
                var configNc = rootDse.Properties["configurationNamingContext"].Value?.ToString() ?? "";
                if (string.IsNullOrEmpty(configNc))
                {
                    _log.LogWarning("configurationNamingContext not available — cannot discover CAs.");
                    // Returns without updating _lastFetchUtc, so the next lookup retries.
                    return;
                }

                var enrollmentServicesPath =
                    $"LDAP://CN=Enrollment Services,CN=Public Key Services,CN=Services,{configNc}";

                using var root = new DirectoryEntry(enrollmentServicesPath);
                // OneLevel limits results to the direct children of the Enrollment Services
                // container.
                using var searcher = new DirectorySearcher(root)
                {
                    Filter          = "(objectClass=pKIEnrollmentService)",
                    SearchScope     = SearchScope.OneLevel,
                    ServerTimeLimit = TimeSpan.FromSeconds(10)
                };
                searcher.PropertiesToLoad.AddRange(new[] { "cn", "dNSHostName" });

                using var results = searcher.FindAll();
                foreach (SearchResult r in results)
                {
                    // An attribute absent from a result has Count 0, so indexing is guarded and
                    // the value falls back to "".
                    var cn      = r.Properties["cn"].Count       > 0 ? r.Properties["cn"][0]?.ToString()       ?? "" : "";
                    var dnsName = r.Properties["dnsHostName"].Count > 0 ? r.Properties["dnsHostName"][0]?.ToString() ?? "" : "";

                    // Entries without both a name and a host cannot form a config string, so they
                    // are skipped.
                    if (string.IsNullOrEmpty(cn) || string.IsNullOrEmpty(dnsName)) continue;

                    // certutil config: "hostname\CA-CommonName"
                    var certutilConfig = $"{dnsName}\\{cn}";

                    // Store both the full FQDN and the short hostname as lookup keys
                    _cache[dnsName] = certutilConfig;
                    // Two CAs sharing a first label, e.g. "ca01.a.local" and "ca01.b.local", share
                    // the short key "ca01", and the later result wins.
                    if (dnsName.Contains('.'))
                        _cache[dnsName[..dnsName.IndexOf('.')]] = certutilConfig;
                }

                // Set only when the whole enumeration succeeds, which starts the 30-minute TTL.
                _lastFetchUtc = DateTime.UtcNow;
                // Count includes the short-name keys, so one CA with a dotted host name counts as
                // 2.
                _log.LogDebug("CaDiscovery refreshed — {Count} CA(s) found.", _cache.Count);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "CaDiscovery AD query failed.");
            }
        }
    }
}
