using System.Security.Cryptography;
using System.Text;

namespace Lordalin.Helpers;

/// <summary>
/// Time-based one-time passwords (RFC 6238: HMAC-SHA1, 30-second steps, 6 digits) with
/// Base32 secrets, as authenticator apps read them from an otpauth:// URI.
/// </summary>
public static class TotpHelper
{
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    private const int StepSeconds = 30;
    private const int Digits = 6;

    /// <summary>A new random 160-bit secret, Base32 without padding.</summary>
    public static string GenerateSecret()
    {
        var bytes = new byte[20];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        return Base32Encode(bytes);
    }

    /// <summary>otpauth://totp/{issuer}:{user}?secret=...&amp;issuer=... for a QR code.</summary>
    public static string BuildOtpAuthUri(string userName, string secret, string issuer)
    {
        string label = Uri.EscapeDataString(issuer) + ":" + Uri.EscapeDataString(userName);
        return $"otpauth://totp/{label}?secret={secret}&issuer={Uri.EscapeDataString(issuer)}&algorithm=SHA1&digits={Digits}&period={StepSeconds}";
    }

    /// <summary>True when <paramref name="code"/> matches the current step or one step either side.</summary>
    public static bool Validate(string secret, string code)
    {
        if (string.IsNullOrWhiteSpace(secret) || string.IsNullOrWhiteSpace(code)) return false;
        code = code.Replace(" ", "").Trim();
        if (code.Length != Digits || !code.All(char.IsDigit)) return false;
        byte[] key;
        try { key = Base32Decode(secret); } catch (FormatException) { return false; }
        long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / StepSeconds;
        for (long s = step - 1; s <= step + 1; s++)
            if (ComputeCode(key, s) == code) return true;
        return false;
    }

    internal static string ComputeCode(byte[] key, long step)
    {
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        using var hmac = new HMACSHA1(key);
        var hash = hmac.ComputeHash(counter);
        int offset = hash[hash.Length - 1] & 0x0F;
        int binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (binary % 1_000_000).ToString("D6");
    }

    private static string Base32Encode(byte[] data)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b; bits += 8;
            while (bits >= 5) { sb.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
        }
        if (bits > 0) sb.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    internal static byte[] Base32Decode(string text)
    {
        var clean = text.Trim().TrimEnd('=').Replace(" ", "").ToUpperInvariant();
        var result = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in clean)
        {
            int v = Base32Alphabet.IndexOf(c);
            if (v < 0) throw new FormatException("Invalid Base32 character: " + c);
            buffer = (buffer << 5) | v; bits += 5;
            if (bits >= 8) { result.Add((byte)((buffer >> (bits - 8)) & 0xFF)); bits -= 8; }
        }
        return result.ToArray();
    }
}
