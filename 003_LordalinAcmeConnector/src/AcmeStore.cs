using System.Text.Json;

namespace Lordalin.AcmeConnector;

/// <summary>
/// JSON persistence for ACME objects in the application's key/value settings store.
/// </summary>
public static class AcmeStore
{
    /// <summary>
    /// Each object kind has its own key prefix in one flat key/value namespace, and ids are
    /// appended unescaped.
    /// </summary>
    private const string AcctPrefix = "Acme:acct:";
    private const string OrderPrefix = "Acme:order:";
    private const string AuthzPrefix = "Acme:authz:";
    private const string ProvPrefix = "Acme:prov:";
    private const string CertPrefix = "Acme:cert:";
    private const string KeyAliasPrefix = "Acme:keyalias:";

    private static readonly JsonSerializerOptions _json = new() { WriteIndented = false };

    /// <summary>
    /// 32 lowercase hex characters with no dashes, such as "3f2a…", safe to place in keys and URLs.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Second precision in UTC with a literal Z. Strings in this form sort in time order.
    /// </summary>
    public static string UtcNow() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

    // The Load/Save helpers below return null on a missing/corrupt/unparseable record.
    // That null is expected data, so silence CS8603 for this block.
#pragma warning disable CS8603

    public static AcmeAccount GetAccount(string id) => Load<AcmeAccount>(AcctPrefix + id);
    public static void SaveAccount(AcmeAccount a) => Save(AcctPrefix + a.Id, a);

    public static AcmeOrder GetOrder(string id) => Load<AcmeOrder>(OrderPrefix + id);
    public static void SaveOrder(AcmeOrder o) => Save(OrderPrefix + o.Id, o);

    public static AcmeAuthorization GetAuthz(string id) => Load<AcmeAuthorization>(AuthzPrefix + id);
    public static void SaveAuthz(AcmeAuthorization z) => Save(AuthzPrefix + z.Id, z);

    public static void SaveProvenance(AcmeProvenance p) => Save(ProvPrefix + p.Serial, p);
    public static AcmeProvenance GetProvenance(string serial) => Load<AcmeProvenance>(ProvPrefix + serial);

    public static void SetCertPem(string serial, string pem) =>
        AcmeDbAccess.SetAppKv(CertPrefix + serial, pem);

    public static string GetCertPem(string serial) =>
        AcmeDbAccess.GetAppKv(CertPrefix + serial, "");

    /// <summary>
    /// Key→account alias: the RFC 7638 thumbprint of an account's public key mapped to
    /// the account id; null when no alias is recorded.
    /// </summary>
    public static string GetAccountIdByKeyThumb(string thumb)
    {
        // An empty stored value counts as no alias, the same as a missing key.
        var id = AcmeDbAccess.GetAppKv(KeyAliasPrefix + thumb, "");
        return string.IsNullOrEmpty(id) ? null : id;
    }

    /// <summary>
    /// Overwrites any existing alias, so a thumbprint maps to at most one account, the last one
    /// set.
    /// </summary>
    public static void SetKeyAlias(string thumb, string accountId) =>
        AcmeDbAccess.SetAppKv(KeyAliasPrefix + thumb, accountId);

    private static T Load<T>(string key) where T : class
    {
        var json = AcmeDbAccess.GetAppKv(key, "");
        if (string.IsNullOrEmpty(json)) return null;
        // Corrupt JSON is logged and treated as absent, so callers see the same null as for a
        // missing record.
        try { return JsonSerializer.Deserialize<T>(json, _json); }
        catch (Exception ex) { AcmeFileLog.Warn("AcmeStore load " + key + " failed: " + ex.Message); return null; }
    }

    /// <summary>
    /// Save fully replaces the record with no concurrency check. Concurrent writers to one key end
    /// up with the last write.
    /// </summary>
    private static void Save<T>(string key, T value) =>
        AcmeDbAccess.SetAppKv(key, JsonSerializer.Serialize(value, _json));

#pragma warning restore CS8603
}
