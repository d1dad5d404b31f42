using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Lordalin.AcmeConnector;

// <summary>External Account Binding (EAB) for the ACME connector. A new ACME account may have to prove it
// belongs to a pre-registered owner: the client supplies a JWS whose protected header carries a "kid"
// naming a pre-registered key, and an HS256 MAC over the account JWK made with that pre-shared secret.
//
// Credentials are kept as a JSON list in the AppKv table under "AcmeClients".
//
// Validation: protected header names kid and url, payload = account public key JWK,
// signature = HMAC-SHA256(key = base64url-decoded hmac_key, data = protected '.' payload).</summary>
public static class AcmeEab
{
    public sealed class Credential
    {
        // EAB key identifier -- matched against the 'kid' of the protected JWS to select which HMAC key
        // to verify the signature against
        public string KeyId { get; set; } = "";
        // HS256 signing secret, base64url-encoded -- base64url-decoded before the MAC is verified
        public string HmacKey { get; set; } = "";
        // Optional change-ticket reference. Not secret, just traceability
        public string ChangeTicket { get; set; } = "";
        // Optional source IP/host recorded alongside the credential -- informational metadata
        public string SourceIp { get; set; } = "";
        // Free-text owner this credential was issued to (person or team)
        public string ServerOwner { get; set; } = "";
        // Creation time of the credential. Not checked by Validate below
        public string Created { get; set; } = "";
        /// <summary>
        /// A disabled credential is skipped by Find, so Validate reports it exactly like an unknown
        /// key-id.
        /// </summary>
        public bool Enabled { get; set; } = true;
    }

    // <summary>Loads the EAB credential list from AcmeClients AppKv ([] when absent or
    // unreadable). A read failure logs a warning and yields an empty list.</summary>
    public static List<Credential> Load()
    {
        // A database failure here returns "", which gives an empty list, so every EAB check then
        // fails as an unknown key-id.
        var json = AcmeDbAccess.GetAppKv("AcmeClients", "");
        if (string.IsNullOrWhiteSpace(json)) return new();
        try { return JsonSerializer.Deserialize<List<Credential>>(json) ?? new(); }
        catch (Exception ex) { AcmeFileLog.Warn($"AcmeEab.Load failed: {ex.Message}"); return new(); }
    }

    // <summary>Looks up an enabled credential by EAB key-id. Null when the key-id is empty or unknown or the
    // matching credential is disabled.</summary>
    public static Credential? Find(string keyId)
    {
        if (string.IsNullOrEmpty(keyId)) return null;
        // Key-ids match case-sensitively. When duplicates exist, the first enabled entry wins.
        return Load().FirstOrDefault(c => c.Enabled && string.Equals(c.KeyId, keyId, StringComparison.Ordinal));
    }

    // <summary>Validates an external_account_binding JWS against the account key. The HMAC key is resolved
    // from the 'kid' in the protected JWS against the stored EAB credentials.</summary>
    //
    // <param name="eabJson">The flattened-JWS JSON object carried in newAccount's external_account_binding
    // member: {"protected":"...","payload":"...","signature":"..."}.</param>
    // <param name="newAccountUrl">The URL the EAB protected header must carry.</param>
    // <param name="accountJwkJson">The JWK of the account key in the outer request body; the inner payload
    // must have the same thumbprint.</param>
    // <param name="keyId">When true is returned: the 'kid' the credential was pre-registered under.</param>
    //
    // <returns>True when the EAB ties the account to a pre-registered owner; false (with reason set)
    // otherwise.</returns>
    public static bool Validate(string eabJson, string newAccountUrl, string accountJwkJson, out string? keyId, out string reason)
    {
        // Outputs are reset first, so on any false return keyId is null.
        keyId = null; reason = "";
        var p = AcmeJws.Parse(eabJson);
        if (!p.Ok) { reason = p.Error ?? "malformed EAB JWS"; return false; }
        if (string.IsNullOrEmpty(p.Kid))
        {
            // No kid -> no way to pick which pre-registered HMAC key the signature is verified against.
            reason = "EAB JWS has no 'kid' (key identifier)";
            return false;
        }
        // Each validation reloads the list from the database, so a change to AcmeClients applies
        // on the next request without a restart.
        var cred = Find(p.Kid);
        if (cred is null) { reason = "unknown or disabled EAB key-id"; return false; }
        if (string.IsNullOrEmpty(cred.HmacKey)) { reason = "EAB credential has no HMAC key"; return false; }
        // The url must match before the MAC is checked; the comparison ignores case, so URLs
        // differing only in case are accepted.
        if (!string.Equals(p.Url, newAccountUrl, StringComparison.OrdinalIgnoreCase))
        { reason = "EAB JWS 'url' does not match the newAccount URL"; return false; }
        byte[] key;
        // The stored key is the base64url text, not raw bytes. Decoding failure is reported
        // separately from a MAC mismatch.
        try { key = AcmeJws.Base64UrlDecode(cred.HmacKey); }
        catch (Exception ex) { reason = "EAB HMAC key is not valid base64url: " + ex.Message; return false; }
        if (!AcmeJws.VerifyHmacSha256(p.ProtectedB64, p.PayloadB64, p.SignatureB64, key))
        { reason = "EAB MAC verification failed"; return false; }
        // Inner payload must carry the SAME account public key being registered -- ties the pre-registered
        // owner to the actual ACME account key.
        try
        {
            // Thumbprints are compared rather than raw JSON, so member order or whitespace in the
            // JWK does not matter.
            if (!string.Equals(AcmeJws.Thumbprint(p.PayloadJson), AcmeJws.Thumbprint(accountJwkJson), StringComparison.Ordinal))
            { reason = "EAB-bound key does not match the account key"; return false; }
        }
        catch (Exception ex) { reason = "could not compare EAB-bound key: " + ex.Message; return false; }
        // The stored KeyId is returned. It equals the JWS kid exactly, because Find matches
        // ordinally.
        keyId = cred.KeyId;
        return true;
    }
}
