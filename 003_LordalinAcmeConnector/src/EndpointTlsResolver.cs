using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Lordalin.AcmeConnector;

/// <summary>
/// Chooses the TLS leaf the connector presents on its own listener, resolved fresh on every new
/// handshake (short-TTL cache) so certificate rotation is picked up without a service restart.
/// Preferred order: (1) the configured thumbprint (AcmeEndpointCertThumbprint app KV),
/// (2) a usable leaf in LocalMachine\My whose subject matches the configured certificate's subject
/// (a renewed cert for the same hostname), falling back to a self-signed cert generated and cached
/// in memory only. The self-signed path never rewrites AcmeEndpointCertThumbprint. Every ACME
/// client must trust whatever this service presents.
/// </summary>
public sealed class EndpointTlsResolver
{
    private readonly object _lock = new();
    private readonly string _configuredThumbprint;
    private string? _anchorSubject;
    private X509Certificate2? _cached;
    private X509Certificate2? _selfSigned;
    private DateTime _cacheUntilUtc = DateTime.MinValue;

    public EndpointTlsResolver(string configuredThumbprint)
    {
        // Spaces are removed so a space-grouped thumbprint still matches. With an empty setting
        // the anchor subject is never set, so the store search finds nothing and the self-signed
        // cert is used.
        _configuredThumbprint = (configuredThumbprint ?? "").Replace(" ", "").Trim();
    }

    public X509Certificate2 Resolve()
    {
        lock (_lock)
        {
            // A cached cert is reused for at most five minutes and never within a day of its
            // NotAfter. A cert close to expiry therefore forces a fresh store lookup on the next
            // handshake.
            if (_cached != null && DateTime.UtcNow < _cacheUntilUtc && _cached.NotAfter > DateTime.Now.AddDays(1))
                return _cached;
            // The self-signed cert is created at most once per process and then reused. It stays
            // the fallback until a store cert becomes usable.
            var chosen = FindConfigured() ?? _selfSigned ?? (_selfSigned = MakeSelfSigned());
            _cached = chosen;
            _cacheUntilUtc = DateTime.UtcNow.AddMinutes(5);
            return chosen;
        }
    }

    private X509Certificate2? FindConfigured()
    {
        foreach (var storeName in new[] { StoreName.My })
        {
            try
            {
                using var store = new X509Store(storeName, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                if (!string.IsNullOrEmpty(_configuredThumbprint))
                {
                    var found = store.Certificates.Find(X509FindType.FindByThumbprint, _configuredThumbprint, false);
                    if (found.Count > 0)
                    {
                        // The anchor is set from the first match and never replaced, even after
                        // the configured cert becomes unusable. That keeps the renewal search
                        // below working once the configured thumbprint is stale.
                        _anchorSubject ??= found[0].Subject;
                        if (Usable(found[0]))
                            return found[0];
                    }
                }
                // Renewed leaf for the same hostname: prefer the usable cert with the anchor subject
                // and the furthest NotAfter. The anchor is the subject of the configured certificate,
                // so a stale configured thumbprint still leads to its renewal.
                if (!string.IsNullOrEmpty(_anchorSubject))
                {
                    var renewed = store.Certificates
                        .Cast<X509Certificate2>()
                        .Where(c => string.Equals(c.Subject, _anchorSubject, StringComparison.OrdinalIgnoreCase) && Usable(c))
                        .OrderByDescending(c => c.NotAfter)
                        .FirstOrDefault();
                    if (renewed != null)
                    {
                        AcmeFileLog.Info($"Endpoint TLS: selected renewed cert {renewed.Thumbprint} (subject {renewed.Subject}).");
                        return renewed;
                    }
                }
            }
            catch (Exception ex)
            {
                // A store failure counts as "not found", so the handshake falls back to the
                // self-signed cert instead of failing.
                AcmeFileLog.Warn($"Endpoint TLS: store lookup failed: {ex.Message}");
            }
        }
        return null;
    }

    /// <summary>
    /// The comparison uses local time because X509Certificate2 reports NotBefore and NotAfter in
    /// local time.
    /// </summary>
    private static bool Usable(X509Certificate2 c) => c.HasPrivateKey && c.NotBefore <= DateTime.Now && c.NotAfter > DateTime.Now;

    private static X509Certificate2 MakeSelfSigned()
    {
        AcmeFileLog.Warn("Endpoint TLS: no configured/renewed cert found — using a self-signed bootstrap cert. Set AcmeEndpointCertThumbprint to a real Server-Auth cert; ACME clients must trust whatever is presented.");
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest($"CN={Environment.MachineName}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(Environment.MachineName);
        req.CertificateExtensions.Add(san.Build());
        // NotBefore is set five minutes back to allow for small clock differences on the client
        // side.
        var cert = req.CreateSelfSigned(DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now.AddYears(1));
        // The PFX round trip yields a cert whose key lives in a persisted machine key set.
        // SslStream on Windows can reject the ephemeral key returned by CreateSelfSigned.
        return new X509Certificate2(cert.Export(X509ContentType.Pfx), (string?)null, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
    }
}
