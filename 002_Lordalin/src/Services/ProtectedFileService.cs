using System.Security.Cryptography;
using System.Text;

namespace Lordalin.Services;

/// <summary>
/// Serves config files with at-rest protection:
///
///   - loose <c>.txt</c>/<c>.docx</c> files in the docs folder are sealed with DPAPI
///     (machine scope) — only this machine can decrypt them.
///
///   - compiled-in resources are AES-encrypted inside the binary and decrypted in memory.
///
/// Callers keep referring to the plaintext path; <see cref="FindBest"/> resolves it to the
/// sealed sibling when one exists.
/// </summary>
public static class ProtectedFileService
{
    // --- Embedded-resource AES layer ---
    // The process always contains the key it needs to decrypt its own resources, so this is
    // obfuscation + source-tree hygiene, not a secret-hiding guarantee.
    private static readonly byte[] AesKey = Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000");
    private static readonly byte[] AesIv = Convert.FromHexString("00000000000000000000000000000000");
    private const string DpapiExt = ".dpapi";
    /// <summary>
    /// LocalMachine scope lets any account on this machine unprotect the data, while other machines
    /// cannot.
    /// </summary>
    private static readonly DataProtectionScope Scope = DataProtectionScope.LocalMachine;

    /// <summary>
    /// Seals any loose <c>.txt</c>/<c>.docx</c> in <paramref name="docsDir"/> to
    /// <c>&lt;name&gt;.dpapi</c>, deleting the plaintext. Files that fail to seal are left as they are.
    /// </summary>
    public static void SealDocsFolder(string docsDir)
    {
        if (!Directory.Exists(docsDir)) return;
        foreach (var path in Directory.GetFiles(docsDir)
                     .Where(p => p.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ||
                                 p.EndsWith(".docx", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                // The sealed copy is written before the plaintext is deleted, so a failed write
                // leaves the plaintext in place. An existing .dpapi file is overwritten.
                var sealed_ = ProtectedData.Protect(File.ReadAllBytes(path), null, Scope);
                File.WriteAllBytes(path + DpapiExt, sealed_);
                // If this delete fails, both files exist and FindBest prefers the sealed one.
                File.Delete(path);
            }
            catch { /* leave plaintext rather than break the whole thing */ }
        }
    }

    /// <summary>
    /// Best available path for <paramref name="canonicalPath"/> (the plaintext path the rest
    /// of the program refers to — nothing else needs to know about <c>.dpapi</c>):
    /// the sealed sibling if present, else the plaintext original, else null.
    /// </summary>
    public static string? FindBest(string canonicalPath)
    {
        var sealed_ = canonicalPath + DpapiExt;
        // The sealed file wins even when the plaintext is newer.
        if (File.Exists(sealed_)) return sealed_;
        if (File.Exists(canonicalPath)) return canonicalPath;
        return null;
    }

    public static byte[] ReadAllBytes(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // The choice is made by extension alone; the content is not inspected.
        if (!IsProtected(path)) return bytes;
        return ProtectedData.Unprotect(bytes, null, Scope);
    }

    public static string[] ReadAllLines(string path)
    {
        if (!IsProtected(path)) return File.ReadAllLines(path);
        var raw = ProtectedData.Unprotect(File.ReadAllBytes(path), null, Scope);
        // A trailing newline yields a final empty element, unlike File.ReadAllLines.
        return Encoding.UTF8.GetString(raw).ReplaceLineEndings("\n").Split('\n');
    }

    private static bool IsProtected(string path) =>
        path.EndsWith(DpapiExt, StringComparison.OrdinalIgnoreCase);

    /// <summary>AES-256/CBC decrypt for the embedded-resource protection layer (see <see cref="AesKey"/>).</summary>
    public static byte[] DecryptAes(byte[] ciphertext)
    {
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = AesKey; aes.IV = AesIv;
        // The ciphertext must be a multiple of 16 bytes with valid padding, otherwise a
        // CryptographicException is thrown.
        aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
        using var d = aes.CreateDecryptor();
        return d.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
    }

    /// <summary>
    /// Reads and AES-decrypts an embedded resource's bytes directly from the running
    /// binary's own manifest — no plaintext intermediate ever touches disk.
    /// Returns <c>null</c> if absent (no matching embedded payload in this build).
    /// </summary>
    public static byte[]? ReadEmbeddedBytes(string resourceName)
    {
        var full = "Lordalin.Resources.Encrypted." + resourceName;
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(full);
        if (stream is null) return null;
        // ReadExactly throws if the stream yields fewer bytes than its Length.
        var encrypted = new byte[stream.Length];
        stream.ReadExactly(encrypted);
        return DecryptAes(encrypted);
    }

    public static string[]? ReadEmbeddedLines(string resourceName)
    {
        var bytes = ReadEmbeddedBytes(resourceName);
        // As with ReadAllLines, a trailing newline produces a final empty entry.
        return bytes is null ? null : Encoding.UTF8.GetString(bytes).ReplaceLineEndings("\n").Split('\n');
    }
}
