using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Lordalin.Services;

/// <summary>
/// Reads certificate identities (common name and serial number) out of an ADDS PKI container
/// scan (<see cref="LdapService.ScanPkiContainer"/>). Only rows that carry the certificate itself
/// (<see cref="LdapService.PkiAddsObject.RawData"/>) give an identity.
/// </summary>
public static class ArchiveService
{
    /// <summary>
    /// Root CAs of the scanned objects that are closed: a self-signed CA certificate whose validity
    /// has ended.
    /// </summary>
    public static List<(string CommonName, string CertificateSerialNumber)> GetClosedRootCaIdentities(
        IEnumerable<LdapService.PkiAddsObject> objects)
    {
        var result = new List<(string CommonName, string CertificateSerialNumber)>();
        foreach (var o in objects ?? Enumerable.Empty<LdapService.PkiAddsObject>())
        {
            using var cert = TryLoad(o.RawData);
            if (cert == null) continue;
            bool selfSigned = string.Equals(cert.Subject, cert.Issuer, StringComparison.OrdinalIgnoreCase);
            if (selfSigned && cert.NotAfter < DateTime.Now)
                result.Add((CommonNameOf(cert, o.Name), cert.SerialNumber));
        }
        return result;
    }

    /// <summary>Every certificate published in the scanned containers, each identity once.</summary>
    public static List<(string CommonName, string CertificateSerialNumber)> GetPublishedCertIdentitiesFromAds(
        Dictionary<string, List<LdapService.PkiAddsObject>> scan)
    {
        var result = new List<(string CommonName, string CertificateSerialNumber)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var list in (scan ?? new Dictionary<string, List<LdapService.PkiAddsObject>>()).Values)
        {
            foreach (var o in list ?? new List<LdapService.PkiAddsObject>())
            {
                using var cert = TryLoad(o.RawData);
                if (cert == null) continue;
                string cn = CommonNameOf(cert, o.Name);
                if (seen.Add(cn + "|" + cert.SerialNumber))
                    result.Add((cn, cert.SerialNumber));
            }
        }
        return result;
    }

    private static X509Certificate2? TryLoad(byte[]? raw)
    {
        if (raw == null || raw.Length == 0) return null;
        try { return new X509Certificate2(raw); }
        catch { return null; }
    }

    private static string CommonNameOf(X509Certificate2 cert, string fallback)
    {
        string cn = cert.GetNameInfo(X509NameType.SimpleName, false);
        return string.IsNullOrEmpty(cn) ? fallback : cn;
    }
}

/// <summary>
/// Keeps the certificate identities the ADDS scans have seen, in AppKv: the closed root CAs and
/// the certificates published in AD, each with the day it was first recorded. A later scan adds
/// what is new and keeps what is there.
/// </summary>
public static class CertificateLifecycleArchiveService
{
    private const string KvClosedRootCas = "LifecycleClosedRootCAs";
    private const string KvPublishedCertificates = "LifecyclePublishedCertificates";

    private sealed record LifecycleEntry(string CommonName, string SerialNumber, string FirstSeen);

    public static void RecordClosedRootCAs(IEnumerable<(string CommonName, string CertificateSerialNumber)> cas) =>
        Record(KvClosedRootCas, cas);

    public static void RecordPublishedCertificates(IEnumerable<(string CommonName, string CertificateSerialNumber)> certs) =>
        Record(KvPublishedCertificates, certs);

    // The entries recorded under one of the keys above (empty when none, null when unreadable).
    private static List<LifecycleEntry>? Read(string key)
    {
        try
        {
            return JsonSerializer.Deserialize<List<LifecycleEntry>>(AuditService.GetAppKv(key, "[]", rethrow: true)) ?? new List<LifecycleEntry>();
        }
        catch (Exception) { return null; }
    }

    private static void Record(string key, IEnumerable<(string CommonName, string CertificateSerialNumber)> items)
    {
        var entries = Read(key);
        if (entries == null) return;
        var known = new HashSet<string>(entries.Select(e => e.SerialNumber + "|" + e.CommonName), StringComparer.OrdinalIgnoreCase);
        string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        bool added = false;
        foreach (var (cn, serial) in items ?? Enumerable.Empty<(string, string)>())
        {
            if (string.IsNullOrEmpty(serial) || !known.Add(serial + "|" + cn)) continue;
            entries.Add(new LifecycleEntry(cn ?? "", serial, today));
            added = true;
        }
        if (added)
            AuditService.SetAppKv(key, JsonSerializer.Serialize(entries));
    }
}
