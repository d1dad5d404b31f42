using System.Security.Cryptography;
using System.Text;

namespace Lordalin.Services;

/// <summary>
/// Credentials a user entered for a server, kept in the AppKv table; the password is protected
/// with DPAPI for the current user.
/// </summary>
public static class ServerCredStore
{
    private static readonly byte[] _entropy = Encoding.UTF8.GetBytes("Lordalin-ServerCred-v1");

    public static void Set(string server, string domain, string user, string password)
    {
        var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(password ?? ""), _entropy, DataProtectionScope.CurrentUser);
        string key = "ServerCred:" + (server ?? "").Trim().ToLowerInvariant();
        AuditService.SetAppKv(key, string.Join("|", domain ?? "", user ?? "", Convert.ToBase64String(enc)));
    }
}
