/*
 * Serves the ACME protocol over HTTP: accounts, orders, http-01 challenges, CSR finalization,
 * certificate download, revocation and account key rollover. Every authenticated route except
 * revoke-cert starts with VerifyAsync, which consumes a nonce, checks the JWS url and signature,
 * and resolves the account. The issuance path runs new-order (one pending authorization per name),
 * then challenge (http-01 check), then order or finalize (a pending order becomes ready once all
 * its authorizations are valid), then finalize (CSR submitted to the CAs and the PEM stored by
 * serial), then cert. State is shared through AcmeStore and NonceStore, and settings are read from
 * AcmeDbAccess app keys on each request.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Lordalin.AcmeConnector;

public static class AcmeEndpoints
{
    /// <summary>
    /// The {id} in authz and chall is an authorization id, because ChallengeJson builds challenge
    /// URLs from the authorization id. The cert route takes GET as well as POST.
    /// </summary>
    public static void MapAcme(WebApplication app)
    {
        app.MapPost("/acme/new-account", NewAccount);
        app.MapPost("/acme/new-order", NewOrder);
        app.MapPost("/acme/authz/{id}", Authz);
        app.MapPost("/acme/chall/{id}", Challenge);
        app.MapPost("/acme/finalize/{id}", Finalize);
        app.MapPost("/acme/order/{id}", OrderStatus);
        app.MapMethods("/acme/cert/{serial}", ["POST", "GET"], Certificate);
        app.MapPost("/acme/revoke-cert", RevokeCert);
        app.MapPost("/acme/key-change", KeyChange);
    }

    // ── helpers ─────────────────────────────────────────────────────────────
    private static string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";

    /// <summary>
    /// Every response, success or problem, carries a fresh nonce. A client that just got badNonce
    /// therefore has a new one to retry with.
    /// </summary>
    private static void Nonce(HttpResponse r)
    {
        r.Headers["Replay-Nonce"] = NonceStore.Issue();
        r.Headers.CacheControl = "no-store";
    }

    /// <summary>
    /// Writes an ACME problem document: the short type name is prefixed with the ACME error URN, so
    /// "badNonce" becomes "urn:ietf:params:acme:error:badNonce".
    /// </summary>
    private static async Task Problem(HttpContext ctx, int status, string type, string detail)
    {
        Nonce(ctx.Response);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/problem+json";
        await ctx.Response.WriteAsJsonAsync(new Dictionary<string, object?>
        {
            ["type"] = "urn:ietf:params:acme:error:" + type,
            ["detail"] = detail,
        });
    }

    /// <summary>Parse + verify one authenticated JWS request. Returns the parsed JWS, the resolved
    /// account (or null for newAccount), and the signing JWK JSON. Writes the error and returns null
    /// on any failure.</summary>
    private static async Task<(AcmeJws.Parsed jws, AcmeAccount? account, string jwk)?> VerifyAsync(
        HttpContext ctx, bool expectJwk)
    {
        // The checks run in a fixed order: parse, nonce, url, key lookup, signature. The nonce is
        // spent before the signature is checked, so a request with a bad signature still uses up
        // its nonce.
        using var sr = new StreamReader(ctx.Request.Body);
        string body = await sr.ReadToEndAsync();
        var jws = AcmeJws.Parse(body);
        if (!jws.Ok) { await Problem(ctx, 400, "malformed", jws.Error ?? "bad JWS"); return null; }

        if (!NonceStore.TryConsume(jws.Nonce)) { await Problem(ctx, 400, "badNonce", "missing or already-used anti-replay nonce"); return null; }

        // Only scheme, host and path are compared, ignoring case. The query string is not part of
        // the expected URL.
        string expectedUrl = $"{Base(ctx.Request)}{ctx.Request.Path}";
        if (!string.Equals(jws.Url, expectedUrl, StringComparison.OrdinalIgnoreCase))
        { await Problem(ctx, 400, "unauthorized", "JWS 'url' header does not match the request URL"); return null; }

        AcmeAccount? account = null;
        string jwk;
        if (expectJwk)
        {
            if (string.IsNullOrEmpty(jws.JwkJson))
            { await Problem(ctx, 400, "malformed", "newAccount must be signed with an embedded jwk"); return null; }
            jwk = jws.JwkJson;
        }
        else
        {
            if (string.IsNullOrEmpty(jws.Kid))
            { await Problem(ctx, 400, "accountDoesNotExist", "request must be signed with the account kid"); return null; }
            // The account id is the last path segment of the kid. For example ".../acme/acct/abc/"
            // is trimmed to ".../acme/acct/abc" and gives "abc". A kid with no slash gives
            // LastIndexOf -1, +1 = 0, so the whole string is used.
            string id = jws.Kid.TrimEnd('/');
            id = id[(id.LastIndexOf('/') + 1)..];
            account = AcmeStore.GetAccount(id);
            if (account is null)
            { await Problem(ctx, 400, "accountDoesNotExist", "unknown account"); return null; }
            jwk = account.JwkJson;
        }

        // For newAccount this checks the request against its own embedded key. For all other
        // routes it checks against the key stored on the account, which KeyChange can replace.
        if (!AcmeJws.Verify(jws, jwk))
        { await Problem(ctx, 401, "unauthorized", "JWS signature verification failed"); return null; }

        return (jws, account, jwk);
    }

    // ── account ─────────────────────────────────────────────────────────────
    private static async Task NewAccount(HttpContext ctx)
    {
        var v = await VerifyAsync(ctx, expectJwk: true); if (v is null) return;
        var (jws, _, jwk) = v.Value;

        // A new account's id is the thumbprint of its key. After a key rollover, the alias lookup
        // maps the new key's thumbprint back to the original id, so re-registering with the rolled
        // key finds the same account.
        string thumb = AcmeJws.Thumbprint(jwk);
        string? existingId = AcmeStore.GetAccountIdByKeyThumb(thumb);
        // An existing account is reused and saved again, and the response is 201 in both cases.
        // Restricted mode still demands an external account binding for an existing key.
        var acct = AcmeStore.GetAccount(existingId ?? thumb) ?? new AcmeAccount
        {
            Id = thumb, JwkJson = jwk, Status = "valid",
            CreatedUtc = AcmeStore.UtcNow(),
            SourceIp = ctx.Connection.RemoteIpAddress?.ToString() ?? "",
        };

        // RESTRICTED mode (RFC 8555 §7.3.4) requires an external account binding (EAB).
        bool restricted = AcmeDbAccess.GetAppKvBool("AcmeRestrictedMode", true);
        // The binding's key id is held here and copied to the account only after the whole payload
        // has parsed. A later malformed contact list therefore leaves nothing half applied.
        string? eabKeyIdToConsume = null;
        try
        {
            // An empty payload is treated as "{}", so it fails only when restricted mode needs the
            // binding.
            using var doc = JsonDocument.Parse(jws.PayloadJson.Length == 0 ? "{}" : jws.PayloadJson);
            var root = doc.RootElement;
            bool hasEab = root.TryGetProperty("externalAccountBinding", out var eab) && eab.ValueKind == JsonValueKind.Object;
            // The setting defaults to true, so a missing AcmeRestrictedMode key means bindings are
            // required.
            if (restricted && !hasEab)
            { await Problem(ctx, 400, "externalAccountRequired", "this ACME server requires an external account binding"); return; }
            if (hasEab)
            {
                string expectedUrl = $"{Base(ctx.Request)}{ctx.Request.Path}";
                if (!AcmeEab.Validate(eab.GetRawText(), expectedUrl, jwk, out var keyId, out var ebErr))
                { await Problem(ctx, 403, "unauthorized", "external account binding failed: " + ebErr); return; }
                eabKeyIdToConsume = keyId;
            }
            // Contact is replaced only when the payload has a contact array. Non-string and empty
            // entries are dropped, and an existing account keeps its old contacts otherwise.
            if (root.TryGetProperty("contact", out var contact) && contact.ValueKind == JsonValueKind.Array)
                acct.Contact = contact.EnumerateArray().Select(e => e.GetString() ?? "").Where(s => s.Length > 0).ToList();
        }
        catch (Exception ex)
        { await Problem(ctx, 400, "malformed", "bad newAccount payload: " + ex.Message); return; }

        if (eabKeyIdToConsume is not null) acct.EabKeyId = eabKeyIdToConsume;
        AcmeStore.SaveAccount(acct);
        Nonce(ctx.Response);
        ctx.Response.Headers.Location = Base(ctx.Request) + "/acme/acct/" + acct.Id;
        ctx.Response.StatusCode = 201;
        await ctx.Response.WriteAsJsonAsync(new Dictionary<string, object?>
        { ["status"] = acct.Status, ["contact"] = acct.Contact });
    }

    // ── order ───────────────────────────────────────────────────────────────
    private static async Task NewOrder(HttpContext ctx)
    {
        var v = await VerifyAsync(ctx, expectJwk: false); if (v is null) return;
        var (jws, acct, _) = v.Value;

        // Any one identifier that fails the policy rejects the whole order with 403. Accepted
        // names are stored in normalized form, and those normalized names are what Finalize
        // compares CSR names against.
        var zones = AcmePolicy.ParseAuthorizedDomains(AcmeDbAccess.GetAppKv("AuthorizedDomains", ""));
        var idents = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(jws.PayloadJson);
            foreach (var node in doc.RootElement.GetProperty("identifiers").EnumerateArray())
            {
                string type = node.GetProperty("type").GetString() ?? "";
                string value = node.GetProperty("value").GetString() ?? "";
                if (!AcmePolicy.IsIssuable(type, value, zones, out string reason))
                { await Problem(ctx, 403, "rejectedIdentifier", $"{value}: {reason}"); return; }
                idents.Add(AcmePolicy.NormalizeName(value));
            }
        }
        catch (Exception ex)
        { await Problem(ctx, 400, "malformed", "bad newOrder payload: " + ex.Message); return; }
        // A payload with an empty identifiers array gets past the loop but is refused here. Every
        // stored order therefore has at least one authorization, so AllAuthzValid never runs on an
        // empty list.
        if (idents.Count == 0) { await Problem(ctx, 400, "malformed", "no identifiers in order"); return; }

        // The null-forgiving acct is sound because VerifyAsync returns a non-null account whenever
        // expectJwk is false. The stored expires value is now plus the clamped validity setting,
        // which defaults to 90 days before clamping.
        var order = new AcmeOrder
        {
            Id = AcmeStore.NewId(), AccountId = acct!.Id, Status = "pending",
            Identifiers = idents, CreatedUtc = AcmeStore.UtcNow(),
            NotAfterUtc = DateTime.UtcNow.AddDays(AcmePolicy.ClampValidityDays(AcmeDbAccess.GetAppKvInt("AcmeCertValidityDays", 90)))
                .ToString("yyyy-MM-ddTHH:mm:ssZ"),
        };
        foreach (var n in idents)
        {
            // Each name gets its own authorization, which expires two hours from now, with a
            // single http-01 challenge. The challenge token comes from the same generator as the
            // nonces.
            var z = new AcmeAuthorization
            {
                Id = AcmeStore.NewId(), Identifier = n, Status = "pending",
                ExpiresUtc = DateTime.UtcNow.AddHours(2).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                Challenge = new AcmeChallenge { Type = "http-01", Token = NonceStore.Issue(), Status = "pending" },
            };
            AcmeStore.SaveAuthz(z);
            order.AuthorizationIds.Add(z.Id);
        }
        AcmeStore.SaveOrder(order);
        Nonce(ctx.Response);
        ctx.Response.Headers.Location = Base(ctx.Request) + "/acme/order/" + order.Id;
        ctx.Response.StatusCode = 201;
        await ctx.Response.WriteAsJsonAsync(OrderJson(ctx.Request, order));
    }

    /// <summary>
    /// Returns the stored authorization for any verified account by id, with its single challenge
    /// embedded.
    /// </summary>
    private static async Task Authz(HttpContext ctx)
    {
        var v = await VerifyAsync(ctx, expectJwk: false); if (v is null) return;
        var z = AcmeStore.GetAuthz((string)ctx.Request.RouteValues["id"]!);
        if (z is null) { await Problem(ctx, 404, "malformed", "unknown authorization"); return; }
        Nonce(ctx.Response);
        await ctx.Response.WriteAsJsonAsync(AuthzJson(ctx.Request, z));
    }

    /// <summary>Challenge trigger: validate http-01 reachability and mark valid.</summary>
    private static async Task Challenge(HttpContext ctx)
    {
        var v = await VerifyAsync(ctx, expectJwk: false); if (v is null) return;
        var (_, acct, jwk) = v.Value;
        var z = AcmeStore.GetAuthz((string)ctx.Request.RouteValues["id"]!);
        if (z is null) { await Problem(ctx, 404, "malformed", "unknown authorization"); return; }

        // An authorization that is already valid is returned unchanged without checking again. A
        // pending or invalid one is checked again on every POST, so a client can retry after
        // fixing its http-01 response.
        if (z.Status != "valid")
        {
            z.Challenge.Status = "processing";
            // The key authorization is built from the token and the signing account's key. The
            // validator fetches the token from the identifier's host and compares the response
            // with this value.
            string keyAuth = AcmeJws.KeyAuthorization(z.Challenge.Token, jwk);
            var res = await Http01Validator.ValidateAsync(z.Identifier, z.Challenge.Token, keyAuth);
            if (res.Ok)
            {
                z.Status = "valid"; z.Challenge.Status = "valid";
                z.Challenge.ValidatedUtc = AcmeStore.UtcNow(); z.Challenge.Error = null;
                AcmeStore.SaveAuthz(z);
                AcmeFileLog.Info($"http-01 validated {z.Identifier} (acct {acct!.Id}, reached {res.ReachedIp}).");
                PromoteOrderIfReady(acct.Id, z.Id);
            }
            else
            {
                z.Status = "invalid"; z.Challenge.Status = "invalid"; z.Challenge.Error = res.Error;
                AcmeStore.SaveAuthz(z);
                AcmeFileLog.Warn($"http-01 failed for {z.Identifier}: {res.Error}");
            }
        }
        Nonce(ctx.Response);
        await ctx.Response.WriteAsJsonAsync(ChallengeJson(ctx.Request, z));
    }

    private static void PromoteOrderIfReady(string accountId, string authzId)
    {
    }

    /// <summary>
    /// A missing authorization gives a null status, which counts as not valid.
    /// </summary>
    private static bool AllAuthzValid(AcmeOrder o) =>
        o.AuthorizationIds.All(id => AcmeStore.GetAuthz(id)?.Status == "valid");

    private static async Task OrderStatus(HttpContext ctx)
    {
        var v = await VerifyAsync(ctx, expectJwk: false); if (v is null) return;
        var o = AcmeStore.GetOrder((string)ctx.Request.RouteValues["id"]!);
        if (o is null) { await Problem(ctx, 404, "malformed", "unknown order"); return; }
        RecomputeOrder(o);
        Nonce(ctx.Response);
        await ctx.Response.WriteAsJsonAsync(OrderJson(ctx.Request, o));
    }

    /// <summary>
    /// Only pending moves to ready, and the order is saved only on that change. Processing, valid
    /// and invalid orders are left as they are, so a failed finalize stays invalid.
    /// </summary>
    private static void RecomputeOrder(AcmeOrder o)
    {
        if (o.Status == "pending" && AllAuthzValid(o)) { o.Status = "ready"; AcmeStore.SaveOrder(o); }
    }

    // ── finalize ────────────────────────────────────────────────────────────
    private static async Task Finalize(HttpContext ctx)
    {
        var v = await VerifyAsync(ctx, expectJwk: false); if (v is null) return;
        var (jws, acct, _) = v.Value;
        var o = AcmeStore.GetOrder((string)ctx.Request.RouteValues["id"]!);
        if (o is null) { await Problem(ctx, 404, "malformed", "unknown order"); return; }
        // Only the account that created the order may finalize it. RecomputeOrder then promotes
        // the order if all authorizations are valid, so the client need not poll order status
        // first.
        if (!string.Equals(o.AccountId, acct!.Id, StringComparison.Ordinal))
        { await Problem(ctx, 403, "unauthorized", "this account did not create the order"); return; }
        RecomputeOrder(o);
        // A second finalize sees processing or valid here and gets orderNotReady.
        if (o.Status != "ready")
        { await Problem(ctx, 403, "orderNotReady", "order is '" + o.Status + "', not 'ready'"); return; }

        string csrB64;
        try
        {
            using var doc = JsonDocument.Parse(jws.PayloadJson);
            csrB64 = doc.RootElement.GetProperty("csr").GetString() ?? "";
        }
        catch (Exception ex) { await Problem(ctx, 400, "malformed", "bad finalize payload: " + ex.Message); return; }

        byte[] csrDer; List<string> csrSans;
        try
        {
            csrDer = AcmeJws.Base64UrlDecode(csrB64);
            csrSans = ExtractCsrDnsNames(csrDer);
        }
        catch (Exception ex) { await Problem(ctx, 400, "badCSR", "could not parse CSR: " + ex.Message); return; }

        // A non-null result is a CSR name not covered by the order's validated identifiers. This
        // prevents a CSR from adding names that were never proven.
        var unauthorized = AcmePolicy.FirstUnauthorizedSan(csrSans, o.Identifiers);
        if (unauthorized is not null)
        { await Problem(ctx, 403, "badCSR", $"CSR SAN '{unauthorized}' was not validated for this order"); return; }

        string template = AcmeDbAccess.GetAppKv("AcmeTemplate", "");
        string[] caConfigs = AcmeDbAccess.GetAppKv("AcmeCaConfigs", "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Processing is saved before the CA call, so a concurrent finalize on the same order is
        // turned away by the ready check.
        o.Status = "processing"; AcmeStore.SaveOrder(o);
        var sub = AdcsSubmit.SubmitWithFailover(caConfigs, template, Convert.ToBase64String(csrDer));
        if (sub.Outcome != AdcsSubmit.Outcome.Issued)
        {
            // Any outcome other than Issued marks the order invalid for good, and the CA detail
            // goes to the order's error field. A Denied outcome is reported as rejectedIdentifier,
            // still with status 500.
            o.Status = "invalid"; o.Error = sub.Detail; AcmeStore.SaveOrder(o);
            await Problem(ctx, 500,
                sub.Outcome == AdcsSubmit.Outcome.Denied ? "rejectedIdentifier" : "serverInternal",
                "ADCS submission did not issue: " + sub.Detail);
            return;
        }

        // If the CA reports no serial, a fresh store id becomes the key for both the PEM and the
        // certificate URL.
        string serial = string.IsNullOrEmpty(sub.Serial) ? AcmeStore.NewId() : sub.Serial!;
        o.Status = "valid"; o.CertSerial = serial; AcmeStore.SaveOrder(o);
        AcmeStore.SetCertPem(serial, sub.CertPem!);
        string? changeTicket = string.IsNullOrEmpty(acct!.EabKeyId) ? null : AcmeEab.Find(acct.EabKeyId)?.ChangeTicket;
        // The provenance record ties the serial to the ordering account. RevokeCert uses it to
        // check a kid-signed revocation and as an issuing-CA hint. The CSR fingerprint is 64
        // lowercase hex characters of SHA-256 over the DER.
        AcmeStore.SaveProvenance(new AcmeProvenance
        {
            Serial = serial, AccountId = acct.Id,
            ApiSourceIp = ctx.Connection.RemoteIpAddress?.ToString() ?? "",
            ValidatedNames = o.Identifiers,
            CsrFingerprint = Convert.ToHexString(SHA256.HashData(csrDer)).ToLowerInvariant(),
            IssuingCa = sub.IssuingCa ?? "", IssuedUtc = AcmeStore.UtcNow(),
            ChangeTicket = string.IsNullOrEmpty(changeTicket) ? null : changeTicket,
        });
        AcmeFileLog.Info($"Issued cert serial {serial} for order {o.Id} ({string.Join(",", o.Identifiers)}).");

        Nonce(ctx.Response);
        ctx.Response.Headers.Location = Base(ctx.Request) + "/acme/order/" + o.Id;
        await ctx.Response.WriteAsJsonAsync(OrderJson(ctx.Request, o));
    }

    // ── certificate (JSON-wrapped PEM) ──────────────────────────────────────
    private static async Task Certificate(HttpContext ctx)
    {
        // Looks the PEM up by serial only and writes it as plain text, not JSON.
        string serial = (string)ctx.Request.RouteValues["serial"]!;
        string? pem = AcmeStore.GetCertPem(serial);
        if (string.IsNullOrEmpty(pem)) { await Problem(ctx, 404, "malformed", "unknown certificate"); return; }
        Nonce(ctx.Response);
        ctx.Response.ContentType = "application/pem-certificate-chain";
        await ctx.Response.WriteAsync(pem);
    }

    // ── revocation ──────────────────────────────────────────────────────────
    private static async Task RevokeCert(HttpContext ctx)
    {
        string body;
        // Parsing is done here rather than in VerifyAsync because revocation may be signed either
        // with a kid or with an embedded jwk. The nonce and url checks are the same as in
        // VerifyAsync.
        using (var sr = new StreamReader(ctx.Request.Body)) body = await sr.ReadToEndAsync();
        var jws = AcmeJws.Parse(body);
        if (!jws.Ok) { await Problem(ctx, 400, "malformed", jws.Error ?? "bad JWS"); return; }
        if (!NonceStore.TryConsume(jws.Nonce)) { await Problem(ctx, 400, "badNonce", "missing or already-used anti-replay nonce"); return; }
        string expectedUrl = $"{Base(ctx.Request)}{ctx.Request.Path}";
        if (!string.Equals(jws.Url, expectedUrl, StringComparison.OrdinalIgnoreCase))
        { await Problem(ctx, 400, "unauthorized", "JWS 'url' header does not match the request URL"); return; }

        // The reason stays 0 unless the payload has a numeric reason field.
        int reason = 0;
        string certB64;
        try
        {
            using var doc = JsonDocument.Parse(jws.PayloadJson);
            certB64 = doc.RootElement.GetProperty("certificate").GetString() ?? "";
            if (doc.RootElement.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.Number)
                reason = r.GetInt32();
        }
        catch (Exception ex) { await Problem(ctx, 400, "malformed", "bad revoke payload: " + ex.Message); return; }

        X509Certificate2 cert;
        try { cert = new X509Certificate2(AcmeJws.Base64UrlDecode(certB64)); }
        catch (Exception ex) { await Problem(ctx, 400, "malformed", "could not parse certificate: " + ex.Message); return; }

        using (cert)
        {
            // The serial is trimmed and lowercased before lookup. A certificate with no provenance
            // record gives prov null, which a kid-signed request cannot get past.
            string serial = cert.SerialNumber.Trim().ToLowerInvariant();
            var prov = AcmeStore.GetProvenance(serial);

            // RFC 8555 §7.6: the request must be authorized either by the account that issued the
            // certificate (kid) or by the certificate's own private key (jwk in the header).
            if (!string.IsNullOrEmpty(jws.Kid))
            {
                string id = jws.Kid.TrimEnd('/'); id = id[(id.LastIndexOf('/') + 1)..];
                var acct = AcmeStore.GetAccount(id);
                if (acct is null) { await Problem(ctx, 400, "accountDoesNotExist", "unknown account"); return; }
                if (!AcmeJws.Verify(jws, acct.JwkJson))
                { await Problem(ctx, 401, "unauthorized", "JWS signature verification failed"); return; }
                if (prov is null || !string.Equals(prov.AccountId, acct.Id, StringComparison.Ordinal))
                { await Problem(ctx, 403, "unauthorized", "this account did not order the certificate"); return; }
            }
            else if (!string.IsNullOrEmpty(jws.JwkJson))
            {
                if (!AcmeJws.Verify(jws, jws.JwkJson))
                { await Problem(ctx, 401, "unauthorized", "JWS signature verification failed"); return; }
                // For a jwk-signed request, the signature proves control of that key, and this
                // check ties the key to the certificate being revoked.
                if (!AcmeJws.JwkMatchesCertPublicKey(jws.JwkJson, cert))
                { await Problem(ctx, 403, "unauthorized", "signing key does not match the certificate's public key"); return; }
            }
            else
            { await Problem(ctx, 400, "malformed", "revocation must be signed by the account key (kid) or the certificate key (jwk)"); return; }

            string[] caConfigs = AcmeDbAccess.GetAppKv("AcmeCaConfigs", "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // The issuing CA from provenance is passed as a hint when known. It is null for
            // certificates revoked with their own key that have no provenance record.
            var (okRevoke, note) = AdcsSubmit.RevokeWithFailover(caConfigs, prov?.IssuingCa, serial, reason);
            if (!okRevoke) { await Problem(ctx, 500, "serverInternal", "revocation failed: " + note); return; }
            AcmeFileLog.Info($"Revoked cert serial {serial} (reason {reason}, {(string.IsNullOrEmpty(jws.Kid) ? "cert-key signed" : "acct-signed")}) — {note}.");

            Nonce(ctx.Response);
            // Success returns 200 with an empty body and only the nonce header.
            ctx.Response.StatusCode = 200;
        }
    }

    // ── key change (RFC 8555 §7.3.5) ────────────────────────────────────────
    private static async Task KeyChange(HttpContext ctx)
    {
        var v = await VerifyAsync(ctx, expectJwk: false); if (v is null) return;
        var (outer, acct, oldJwk) = v.Value;

        // The outer JWS was verified against the old key by kid. Its payload is itself a JWS,
        // which must embed and be signed by the new key.
        var inner = AcmeJws.Parse(outer.PayloadJson);
        if (!inner.Ok || string.IsNullOrEmpty(inner.JwkJson))
        { await Problem(ctx, 400, "malformed", "key-change inner JWS must be signed with the new key's jwk"); return; }
        if (!AcmeJws.Verify(inner, inner.JwkJson))
        { await Problem(ctx, 403, "unauthorized", "key-change inner JWS signature is invalid"); return; }
        // Both inner and outer JWS must name this key-change URL, so the inner request cannot be
        // replayed at another endpoint.
        if (!string.Equals(inner.Url, $"{Base(ctx.Request)}{ctx.Request.Path}", StringComparison.OrdinalIgnoreCase))
        { await Problem(ctx, 400, "malformed", "inner JWS 'url' does not match the key-change URL"); return; }

        string accountUrl = Base(ctx.Request) + "/acme/acct/" + acct!.Id;
        string innerAccount;
        string oldKeyJwk;
        try
        {
            using var doc = JsonDocument.Parse(inner.PayloadJson);
            innerAccount = doc.RootElement.GetProperty("account").GetString() ?? "";
            oldKeyJwk = doc.RootElement.GetProperty("oldKey").GetRawText();
        }
        catch (Exception ex) { await Problem(ctx, 400, "malformed", "bad key-change payload: " + ex.Message); return; }

        if (!string.Equals(innerAccount.TrimEnd('/'), accountUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
        { await Problem(ctx, 400, "malformed", "inner 'account' does not match the signer's account"); return; }
        // Keys are compared by thumbprint, so a field order or whitespace difference in oldKey
        // does not matter.
        if (!string.Equals(AcmeJws.Thumbprint(oldKeyJwk), AcmeJws.Thumbprint(oldJwk), StringComparison.Ordinal))
        { await Problem(ctx, 400, "malformed", "inner 'oldKey' does not match the account's current key"); return; }

        string newThumb = AcmeJws.Thumbprint(inner.JwkJson);
        // The new key is in use if it is some account's original id or an alias of one. A match on
        // this account itself is allowed, and any other match returns 409 with that account's URL.
        string? taken = AcmeStore.GetAccount(newThumb)?.Id ?? AcmeStore.GetAccountIdByKeyThumb(newThumb);
        if (taken is not null && !string.Equals(taken, acct.Id, StringComparison.Ordinal))
        {
            Nonce(ctx.Response);
            ctx.Response.Headers.Location = Base(ctx.Request) + "/acme/acct/" + taken;
            ctx.Response.StatusCode = 409;
            await ctx.Response.WriteAsJsonAsync(new Dictionary<string, object?>
            { ["type"] = "urn:ietf:params:acme:error:malformed", ["detail"] = "the new key is already in use by another account" });
            return;
        }

        acct.JwkJson = inner.JwkJson;
        AcmeStore.SaveAccount(acct);
        // The account keeps its original id. The alias lets NewAccount find the account by the new
        // key's thumbprint.
        AcmeStore.SetKeyAlias(newThumb, acct.Id);
        AcmeFileLog.Info($"Account {acct.Id} rolled to a new key (thumb {newThumb}).");

        Nonce(ctx.Response);
        ctx.Response.Headers.Location = accountUrl;
        ctx.Response.StatusCode = 200;
        await ctx.Response.WriteAsJsonAsync(new Dictionary<string, object?>
        { ["status"] = acct.Status, ["contact"] = acct.Contact });
    }

    // ── JSON shapes ─────────────────────────────────────────────────────────
    private static object OrderJson(HttpRequest r, AcmeOrder o)
    {
        // Every identifier is reported as type dns. The certificate URL appears only once the
        // order is valid, and any stored order error is reported as serverInternal.
        var m = new Dictionary<string, object?>
        {
            ["status"] = o.Status,
            ["identifiers"] = o.Identifiers.Select(n => new Dictionary<string, string> { ["type"] = "dns", ["value"] = n }).ToList(),
            ["authorizations"] = o.AuthorizationIds.Select(id => Base(r) + "/acme/authz/" + id).ToList(),
            ["finalize"] = Base(r) + "/acme/finalize/" + o.Id,
        };
        // The order expiry shown to the client is the certificate not-after time computed in
        // NewOrder.
        if (o.NotAfterUtc is not null) m["expires"] = o.NotAfterUtc;
        if (o.Status == "valid" && o.CertSerial is not null) m["certificate"] = Base(r) + "/acme/cert/" + o.CertSerial;
        if (o.Error is not null) m["error"] = new Dictionary<string, object?> { ["type"] = "urn:ietf:params:acme:error:serverInternal", ["detail"] = o.Error };
        return m;
    }

    private static object AuthzJson(HttpRequest r, AcmeAuthorization z) => new Dictionary<string, object?>
    {
        ["status"] = z.Status,
        ["identifier"] = new Dictionary<string, string> { ["type"] = "dns", ["value"] = z.Identifier },
        ["expires"] = z.ExpiresUtc ?? "",
        ["challenges"] = new[] { ChallengeJson(r, z) },
    };

    /// <summary>
    /// The challenge URL uses the authorization id, which is why the Challenge handler looks up an
    /// authorization.
    /// </summary>
    private static Dictionary<string, object?> ChallengeJson(HttpRequest r, AcmeAuthorization z)
    {
        var m = new Dictionary<string, object?>
        {
            ["type"] = z.Challenge.Type,
            ["url"] = Base(r) + "/acme/chall/" + z.Id,
            ["token"] = z.Challenge.Token,
            ["status"] = z.Challenge.Status,
        };
        if (z.Challenge.Error is not null) m["error"] = new Dictionary<string, object?> { ["type"] = "urn:ietf:params:acme:error:incorrectResponse", ["detail"] = z.Challenge.Error };
        return m;
    }

    // ── CSR parsing (.NET CertificateRequest) ───────────────────────────────
    private static List<string> ExtractCsrDnsNames(byte[] der)
    {
        // Without the skip-signature option, a CSR whose self-signature does not verify throws,
        // and Finalize reports that as badCSR. The unsafe-extensions option is what exposes the
        // requested extensions read below.
        var req = CertificateRequest.LoadSigningRequest(der, HashAlgorithmName.SHA256,
            CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
        var sans = new List<string>();
        foreach (X509Extension ext in req.CertificateExtensions)
        {
            if (ext.Oid?.Value == "2.5.29.17")   // subjectAltName
            {
                var san = new X509SubjectAlternativeNameExtension(ext.RawData, false);
                sans.AddRange(san.EnumerateDnsNames());
            }
        }
        // The subject is used only when no DNS name came from the extensions. A null or empty
        // first value adds nothing, and an empty list then fails the SAN policy check in Finalize.
        if (sans.Count == 0)
        {
            // fall back to the subject CN
            string? cn = req.SubjectName.EnumerateRelativeDistinguishedNames(true)
                .Select(rdn => rdn.GetSingleElementValue()).FirstOrDefault();
            if (!string.IsNullOrEmpty(cn)) sans.Add(cn);
        }
        return sans;
    }
}
