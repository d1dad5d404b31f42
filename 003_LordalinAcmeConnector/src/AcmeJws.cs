/*
 * Parses and checks JSON Web Signatures from ACME clients and derives values from their JSON Web
 * Keys. Parse splits a flattened JWS body into its base64url parts and decodes the header and
 * payload. It also keeps the encoded strings, because Verify and VerifyHmacSha256 check the
 * signature over them exactly as received. Thumbprint feeds KeyAuthorization, and
 * ExportSubjectPublicKeyInfoFromJwk feeds JwkMatchesCertPublicKey. Parse and the verify and match
 * helpers turn failures into false or Ok = false, while Thumbprint, the export and Base64UrlDecode
 * throw.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lordalin.AcmeConnector;

public static class AcmeJws
{
    /// <summary>
    /// When parsing fails, only Ok = false and Error are set. JwkJson and Kid stay null when the
    /// header lacks them, so callers can tell which form of key reference the header used.
    /// </summary>
    public sealed class Parsed
    {
        public bool Ok { get; init; }
        public string Error { get; init; }
        public string Alg { get; init; } = "";
        public string Nonce { get; init; } = "";
        public string Url { get; init; } = "";
        public string JwkJson { get; init; }
        public string Kid { get; init; }
        public string PayloadJson { get; init; } = "";
        public string ProtectedB64 { get; init; } = "";
        public string PayloadB64 { get; init; } = "";
        public string SignatureB64 { get; init; } = "";
    }

    public static Parsed Parse(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A missing protected or signature member makes GetProperty throw and ends in the
            // catch. A missing payload is treated as an empty string.
            var protB64 = root.GetProperty("protected").GetString() ?? "";
            var payB64 = root.TryGetProperty("payload", out var pl) ? pl.GetString() ?? "" : "";
            var sigB64 = root.GetProperty("signature").GetString() ?? "";

            var headerJson = Encoding.UTF8.GetString(Base64UrlDecode(protB64));
            using var hdr = JsonDocument.Parse(headerJson);
            var h = hdr.RootElement;
            var alg = h.TryGetProperty("alg", out var a) ? a.GetString() ?? "" : "";
            var nonce = h.TryGetProperty("nonce", out var n) ? n.GetString() ?? "" : "";
            var url = h.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
            // The jwk is kept as raw JSON text so Verify, Thumbprint and the export helper can
            // parse it again. kid is read with GetString, which throws if kid is not a string.
            string jwkJson = h.TryGetProperty("jwk", out var j) ? j.GetRawText() : null;
            string kid = h.TryGetProperty("kid", out var k) ? k.GetString() : null;

            // An empty payload is not decoded, so PayloadJson stays empty instead of failing.
            var payloadJson = payB64.Length == 0 ? "" : Encoding.UTF8.GetString(Base64UrlDecode(payB64));
            return new Parsed
            {
                Ok = true, Alg = alg, Nonce = nonce, Url = url, JwkJson = jwkJson, Kid = kid,
                PayloadJson = payloadJson, ProtectedB64 = protB64, PayloadB64 = payB64, SignatureB64 = sigB64
            };
        }
        catch (Exception ex)
        {
            return new Parsed { Ok = false, Error = "malformed JWS: " + ex.Message };
        }
    }

    public static bool Verify(Parsed jws, string jwkJson)
    {
        try
        {
            // The signing input is the two encoded parts joined by a dot, exactly as sent.
            // Re-encoding the decoded JSON could change the bytes and make verification fail.
            var signingInput = Encoding.ASCII.GetBytes(jws.ProtectedB64 + "." + jws.PayloadB64);
            var sig = Base64UrlDecode(jws.SignatureB64);
            using var jwkDoc = JsonDocument.Parse(jwkJson);
            var jwk = jwkDoc.RootElement;
            var kty = jwk.GetProperty("kty").GetString() ?? "";

            // The key type and the header alg must match as a pair. An EC key with RS256, or an
            // RSA key with ES256, falls through to the warning and returns false.
            if (kty == "EC" && jws.Alg == "ES256")
            {
                // The curve is set to P-256 without reading crv. Coordinates of the wrong size
                // make Create throw, and the catch then returns false.
                var ecParams = new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint
                    {
                        X = Base64UrlDecode(jwk.GetProperty("x").GetString()),
                        Y = Base64UrlDecode(jwk.GetProperty("y").GetString())
                    }
                };
                using var ec = ECDsa.Create(ecParams);
                // ES256 signatures arrive as the raw 64-byte concatenation of r and s rather than
                // DER, so the IEEE P1363 format is required.
                return ec.VerifyData(signingInput, sig, HashAlgorithmName.SHA256,
                                     DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
            if (kty == "RSA" && jws.Alg == "RS256")
            {
                var rsaParams = new RSAParameters
                {
                    Modulus = Base64UrlDecode(jwk.GetProperty("n").GetString()),
                    Exponent = Base64UrlDecode(jwk.GetProperty("e").GetString())
                };
                using var rsa = RSA.Create(rsaParams);
                return rsa.VerifyData(signingInput, sig, HashAlgorithmName.SHA256,
                                      RSASignaturePadding.Pkcs1);
            }
            AcmeFileLog.Warn($"JWS verify: unsupported kty/alg combination ({kty}/{jws.Alg}).");
            return false;
        }
        catch (Exception ex)
        {
            AcmeFileLog.Warn("JWS verify failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>RFC 7638 JWK thumbprint of a public key.</summary>
    public static string Thumbprint(string jwkJson)
    {
        using var doc = JsonDocument.Parse(jwkJson);
        var r = doc.RootElement;
        var kty = r.GetProperty("kty").GetString() ?? "";
        string json;
        switch (kty)
        {
            case "EC":
                // Only the required members are hashed, in lexicographic order and with no
                // whitespace, so extra JWK members or a different member order give the same
                // thumbprint.
                json = $"{{\"crv\":\"{r.GetProperty("crv").GetString()}\",\"kty\":\"EC\",\"x\":\"{r.GetProperty("x").GetString()}\",\"y\":\"{r.GetProperty("y").GetString()}\"}}";
                break;
            case "RSA":
                json = $"{{\"e\":\"{r.GetProperty("e").GetString()}\",\"kty\":\"RSA\",\"n\":\"{r.GetProperty("n").GetString()}\"}}";
                break;
            default:
                throw new NotSupportedException($"Unsupported JWK kty '{kty}'.");
        }
        // The 32-byte SHA-256 digest encodes to 43 base64url characters once the padding is
        // trimmed.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(json));
        return Base64UrlEncode(hash);
    }

    /// <summary>
    /// For example, token abc and thumbprint XYZ give abc.XYZ. An unsupported key type throws, as
    /// it does in Thumbprint.
    /// </summary>
    public static string KeyAuthorization(string token, string jwkJson) => token + "." + Thumbprint(jwkJson);

    /// <summary>Verify an HMAC-SHA256 JWS ("HS256"), e.g. an external-account-binding inner JWS.</summary>
    public static bool VerifyHmacSha256(string protectedB64, string payloadB64, string signatureB64, byte[] macKey)
    {
        try
        {
            var input = Encoding.ASCII.GetBytes(protectedB64 + "." + payloadB64);
            using var hmac = new HMACSHA256(macKey);
            var expected = hmac.ComputeHash(input);
            var actual = Base64UrlDecode(signatureB64);
            // The comparison takes the same time whatever the contents. A decoded signature of a
            // different length returns false.
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch (Exception ex)
        {
            AcmeFileLog.Warn("EAB HMAC verify failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Export the DER SubjectPublicKeyInfo for a JWK public key (for comparing a directly-made
    /// RS256/ES256 signing key against an inbound cert's public key for identification).
    /// </summary>
    public static byte[] ExportSubjectPublicKeyInfoFromJwk(string jwkJson)
    {
        using var doc = JsonDocument.Parse(jwkJson);
        var r = doc.RootElement;
        var kty = r.GetProperty("kty").GetString() ?? "";
        if (kty == "EC")
        {
            // As in Verify, an EC key is always taken as P-256, so the exported
            // SubjectPublicKeyInfo names that curve.
            var ecParams = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint
                {
                    X = Base64UrlDecode(r.GetProperty("x").GetString()),
                    Y = Base64UrlDecode(r.GetProperty("y").GetString())
                }
            };
            using var ec = ECDsa.Create(ecParams);
            return ec.ExportSubjectPublicKeyInfo();
        }
        if (kty == "RSA")
        {
            var rsaParams = new RSAParameters
            {
                Modulus = Base64UrlDecode(r.GetProperty("n").GetString()),
                Exponent = Base64UrlDecode(r.GetProperty("e").GetString())
            };
            using var rsa = RSA.Create(rsaParams);
            return rsa.ExportSubjectPublicKeyInfo();
        }
        throw new NotSupportedException($"Unsupported JWK kty '{kty}'.");
    }

    public static bool JwkMatchesCertPublicKey(string jwkJson, System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
    {
        try
        {
            var jwkSpki = ExportSubjectPublicKeyInfoFromJwk(jwkJson);
            var certSpki = cert.PublicKey.ExportSubjectPublicKeyInfo();
            // Both sides are DER SubjectPublicKeyInfo, so equal bytes mean the same key and
            // algorithm parameters. A JWK that cannot be exported logs a warning and gives false.
            return CryptographicOperations.FixedTimeEquals(jwkSpki, certSpki);
        }
        catch (Exception ex)
        {
            AcmeFileLog.Warn("JWK/cert public-key match failed: " + ex.Message);
            return false;
        }
    }

    public static byte[] Base64UrlDecode(string s)
    {
        // Maps the URL-safe alphabet back and restores the padding. A length of 22 (remainder 2)
        // gets two '=' and a length of 23 gets one. A remainder of 1 is not valid base64, so
        // FromBase64String throws.
        s = s.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// Inverse of Base64UrlDecode: encodes as standard base64, drops the padding, then swaps '+'
    /// and '/' for '-' and '_'.
    /// </summary>
    public static string Base64UrlEncode(ReadOnlySpan<byte> bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
