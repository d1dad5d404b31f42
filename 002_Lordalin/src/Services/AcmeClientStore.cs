using System.Security.Cryptography;
using System.Text.Json;
using Lordalin.Models;

namespace Lordalin.Services;

/// <summary>
/// Persists and generates dedicated ACME client hot-key credentials. Records are stored as a
/// JSON array in the existing app_kv table (key AcmeClients) — no schema change.
/// </summary>
public static class AcmeClientStore
{
    /// <summary>
    /// Every credential lives under this one app_kv key as a single JSON array, so each change
    /// rewrites the whole list.
    /// </summary>
    private const string KvKey = "AcmeClients";

    /// <summary>Base64url (RFC 4648 §5, no padding) encoding of raw bytes.</summary>
    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes ?? Array.Empty<byte>())
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    /// <summary>RNG kid (length-bytes→chars, e.g. 16→22) or hmac (32→43).</summary>
    public static string NewToken(int byteLength) =>
        Base64Url(RandomNumberGenerator.GetBytes(byteLength));

    /// <summary>Build a new credential record (kid from 16 bytes, hmac from 32 bytes).</summary>
    public static AcmeClientCredential Generate(string? changeTicket, string? sourceIp, string? serverOwner) =>
        new AcmeClientCredential
        {
            KeyId = NewToken(16),
            HmacKey = NewToken(32),
            ChangeTicket = (changeTicket ?? "").Trim(),
            SourceIp = (sourceIp ?? "").Trim(),
            ServerOwner = (serverOwner ?? "").Trim(),
            Created = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'"),
            Enabled = true,
        };

    /// <summary>All credentials from app_kv (empty when none / on any read error).</summary>
    public static List<AcmeClientCredential> Load()
    {
        // Any read or parse failure yields an empty list, so a corrupt value looks the same as no
        // credentials; Add reads through LoadForWrite, which throws instead.
        try
        {
            return LoadForWrite();
        }
        catch (Exception ex)
        {
            AppLogger.Verbose("AcmeClientStore.Load failed: " + ex.Message);
            return new List<AcmeClientCredential>();
        }
    }

    /// <summary>All credentials from app_kv for a write (rethrows on any read error).</summary>
    private static List<AcmeClientCredential> LoadForWrite()
    {
        var json = AuditService.GetAppKv(KvKey, "", rethrow: true);
        // A missing key is read as the empty-string default, which is treated as no credentials.
        if (string.IsNullOrWhiteSpace(json))
            return new List<AcmeClientCredential>();
        return JsonSerializer.Deserialize<List<AcmeClientCredential>>(json) ?? new List<AcmeClientCredential>();
    }

    /// <summary>Persist the full credential list to app_kv (rethrows on failure).</summary>
    public static void Save(List<AcmeClientCredential> list)
    {
        try
        {
            AuditService.SetAppKv(KvKey, JsonSerializer.Serialize(list ?? new List<AcmeClientCredential>()));
        }
        catch (Exception ex)
        {
            // Rethrown so callers such as Add, Revoke and Remove never report success for an
            // unsaved change.
            AppLogger.Error("AcmeClientStore.Save failed: " + ex.Message, null);
            throw;
        }
    }

    /// <summary>Generate a credential, append it, persist, and return it.</summary>
    public static AcmeClientCredential Add(string? changeTicket, string? sourceIp, string? serverOwner)
    {
        // Load-modify-Save with no lock; two concurrent writers can each save a list missing the
        // other's change.
        var all = LoadForWrite();
        var rec = Generate(changeTicket, sourceIp, serverOwner);
        all.Add(rec);
        Save(all);
        return rec;
    }

    /// <summary>Soft-revoke (disable) a credential by kid. Returns false if not found or already disabled.</summary>
    public static bool Revoke(string keyId)
    {
        var all = Load();
        // The kid is matched case-sensitively because base64url tokens differ by case.
        var rec = all.FirstOrDefault(x => string.Equals(x.KeyId, keyId, StringComparison.Ordinal));
        // A disabled record is left as is and not saved again, so revoking twice returns false the
        // second time.
        if (rec == null || !rec.Enabled)
            return false;
        rec.Enabled = false;
        Save(all);
        return true;
    }

    /// <summary>Hard-remove a credential by kid (e.g. un-saving a draft). Returns false if not found.</summary>
    public static bool Remove(string keyId)
    {
        var all = Load();
        // Removes every record with this kid, not only the first.
        var removed = all.RemoveAll(x => string.Equals(x.KeyId, keyId, StringComparison.Ordinal));
        if (removed == 0)
            return false;
        Save(all);
        return true;
    }
}
