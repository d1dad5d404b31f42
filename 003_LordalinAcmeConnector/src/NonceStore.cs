using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Lordalin.AcmeConnector;

/// <summary>
/// Replay-nonce issuance and consumption, held in process memory. A nonce is 16 cryptographically
/// random bytes, base64url-encoded. A rejected request is simply retried by the client, so a lost
/// nonce costs one extra round trip.
///
/// Entries are swept lazily on each issue, once the table grows past a bound and only for entries
/// past their TTL, so there is no background thread and no unbounded growth.
/// </summary>
public static class NonceStore
{
    private static readonly ConcurrentDictionary<string, DateTime> _issued = new();
    private static readonly TimeSpan _ttl = TimeSpan.FromMinutes(30);

    /// <summary>Issues a fresh nonce, to go out on the Replay-Nonce response header.</summary>
    public static string Issue()
    {
        Sweep();
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        var nonce = Base64Url(bytes);
        // 16 bytes give 22 base64url characters once the padding is trimmed.
        _issued[nonce] = DateTime.UtcNow;
        return nonce;
    }

    /// <summary>
    /// Consumes a nonce exactly once. Returns false for one we never issued, one already used, and
    /// one past its TTL — all three are replay or staleness conditions the caller answers badNonce over.
    /// </summary>
    public static bool TryConsume(string? nonce)
    {
        if (string.IsNullOrEmpty(nonce)) return false;
        if (!_issued.TryRemove(nonce, out var issuedAt)) return false;
        // The entry is removed before the age check, so an expired nonce also leaves the table the
        // first time it is presented.
        return DateTime.UtcNow - issuedAt <= _ttl;
    }

    private static void Sweep()
    {
        // Below 1024 entries nothing is swept. Expired nonces stay until they are presented or the
        // table reaches that size.
        if (_issued.Count < 1024) return;
        var cutoff = DateTime.UtcNow - _ttl;
        // Enumerating a ConcurrentDictionary tolerates concurrent removal, so issuing and
        // consuming can run during a sweep.
        foreach (var kv in _issued)
            if (kv.Value < cutoff)
                _issued.TryRemove(kv.Key, out _);
    }

    private static string Base64Url(ReadOnlySpan<byte> bytes)
        => Convert.ToBase64String(bytes)
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
