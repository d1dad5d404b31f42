using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Xunit;

namespace Lordalin.AcmeConnector.Tests;

public class AcmeRouteTests : IClassFixture<LicensedConnector>
{
    private readonly ConnectorHost H;
    public AcmeRouteTests(LicensedConnector host) => H = host;

    private static string PathOf(string url) => new Uri(url).AbsolutePath;
    private static object Order(params string[] names) => new { identifiers = names.Select(n => new { type = "dns", value = n }).ToArray() };

    private static string Csr(params string[] names)
    {
        using var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=" + names[0], k, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var n in names) san.AddDnsName(n);
        req.CertificateExtensions.Add(san.Build());
        return AcmeKey.B64(req.CreateSigningRequest());
    }

    [Fact]
    public async Task DirectoryAndNewNonceAnswer()
    {
        var dir = JsonDocument.Parse(await H.Http.GetStringAsync(H.Base + "/directory")).RootElement;
        Assert.Equal(H.Base + "/acme/new-nonce", dir.GetProperty("newNonce").GetString());
        Assert.Equal(H.Base + "/acme/key-change", dir.GetProperty("keyChange").GetString());
        Assert.True(dir.GetProperty("meta").GetProperty("externalAccountRequired").GetBoolean());

        using var get = await H.Http.GetAsync(H.Base + "/acme/new-nonce");
        Assert.Equal(HttpStatusCode.NoContent, get.StatusCode);
        Assert.NotEmpty(get.Headers.GetValues("Replay-Nonce").Single());
        Assert.NotEmpty(await H.NonceAsync()); // HEAD
        Assert.Contains("licensed=True", await H.Http.GetStringAsync(H.Base + "/healthz"));
    }

    [Fact]
    public async Task NewAccountFollowsRestrictedMode()
    {
        var key = new AcmeKey();
        var none = await H.PostAsync("/acme/new-account", new { termsOfServiceAgreed = true }, key, null);
        Assert.Equal("urn:ietf:params:acme:error:externalAccountRequired", none.ProblemType);

        var badMac = await H.PostAsync("/acme/new-account", new { externalAccountBinding = key.Eab(ConnectorHost.EabKid, "d3Jvbmcta2V5", H.Base + "/acme/new-account") }, key, null);
        Assert.Equal(HttpStatusCode.Forbidden, badMac.Status);
        var otherKey = await H.PostAsync("/acme/new-account", new { externalAccountBinding = new AcmeKey().Eab(ConnectorHost.EabKid, ConnectorHost.EabHmac, H.Base + "/acme/new-account") }, key, null);
        Assert.Contains("does not match the account key", otherKey.Body);

        string kid = await H.NewAccountAsync(key);
        Assert.Equal(H.Base + "/acme/acct/" + key.Thumbprint, kid);

        H.SetKv("AcmeRestrictedMode", "false");
        try
        {
            var open = await H.PostAsync("/acme/new-account", new { termsOfServiceAgreed = true }, new AcmeKey(), null);
            Assert.Equal(HttpStatusCode.Created, open.Status);
        }
        finally { H.SetKv("AcmeRestrictedMode", "true"); }
    }

    [Fact]
    public async Task JwsWithBadSignatureReusedNonceOrWrongUrlIsRefused()
    {
        var key = new AcmeKey();
        string kid = await H.NewAccountAsync(key);

        var forged = await H.PostAsync("/acme/new-order", Order("a.lordalin.test"), new AcmeKey(), kid);
        Assert.Equal(HttpStatusCode.Unauthorized, forged.Status);

        string nonce = await H.NonceAsync();
        Assert.Equal(HttpStatusCode.Created, (await H.PostAsync("/acme/new-order", Order("a.lordalin.test"), key, kid, nonce: nonce)).Status);
        var replay = await H.PostAsync("/acme/new-order", Order("a.lordalin.test"), key, kid, nonce: nonce);
        Assert.Equal("urn:ietf:params:acme:error:badNonce", replay.ProblemType);

        var wrongUrl = await H.PostAsync("/acme/new-order", Order("a.lordalin.test"), key, kid, url: H.Base + "/acme/new-account");
        Assert.Equal(HttpStatusCode.BadRequest, wrongUrl.Status);
        Assert.Contains("'url' header does not match", wrongUrl.Body);
    }

    [Fact]
    public async Task NewOrderRefusesWildcardIpAndNamesOutsideAuthorizedDomains()
    {
        var key = new AcmeKey();
        string kid = await H.NewAccountAsync(key);
        foreach (var (name, reason) in new[] { ("*.lordalin.test", "wildcard"), ("127.0.0.1", "IP identifiers"), ("www.example.com", "Authorized Domains") })
        {
            var r = await H.PostAsync("/acme/new-order", Order(name), key, kid);
            Assert.Equal(HttpStatusCode.Forbidden, r.Status);
            Assert.Equal("urn:ietf:params:acme:error:rejectedIdentifier", r.ProblemType);
            Assert.Contains(reason, r.Body);
        }
    }

    [Fact]
    public async Task OrderIsValidatedFinalizedDownloadedAndRevoked()
    {
        var key = new AcmeKey();
        string kid = await H.NewAccountAsync(key);
        var order = await H.PostAsync("/acme/new-order", Order("www.lordalin.test"), key, kid);
        Assert.Equal(HttpStatusCode.Created, order.Status);
        Assert.Equal("pending", order.Json.GetProperty("status").GetString());

        var authz = await H.PostAsync(PathOf(order.Json.GetProperty("authorizations")[0].GetString()!), null, key, kid);
        var chall = authz.Json.GetProperty("challenges")[0];
        string token = chall.GetProperty("token").GetString()!;
        lock (H.Challenges.KeyAuths) H.Challenges.KeyAuths[token] = token + "." + key.Thumbprint;
        var done = await H.PostAsync(PathOf(chall.GetProperty("url").GetString()!), new { }, key, kid);
        Assert.Equal("valid", done.Json.GetProperty("status").GetString());
        Assert.Contains("http://www.lordalin.test/.well-known/acme-challenge/" + token, H.Challenges.Requested);

        var ready = await H.PostAsync(PathOf(order.Location!), null, key, kid);
        Assert.Equal("ready", ready.Json.GetProperty("status").GetString());
        string finalize = PathOf(ready.Json.GetProperty("finalize").GetString()!);

        var extra = await H.PostAsync(finalize, new { csr = Csr("www.lordalin.test", "mail.lordalin.test") }, key, kid);
        Assert.Equal("urn:ietf:params:acme:error:badCSR", extra.ProblemType);
        Assert.Contains("mail.lordalin.test", extra.Body);

        var valid = await H.PostAsync(finalize, new { csr = Csr("www.lordalin.test") }, key, kid);
        Assert.Equal("valid", valid.Json.GetProperty("status").GetString());
        var pem = await H.PostAsync(PathOf(valid.Json.GetProperty("certificate").GetString()!), null, key, kid);
        var chain = new X509Certificate2Collection();
        chain.ImportFromPem(pem.Body);
        Assert.True(chain.Count >= 2);
        Assert.Contains("www.lordalin.test", chain[0].GetNameInfo(X509NameType.DnsName, false));
        Assert.Equal(chain[1].Subject, chain[0].Issuer);

        var revoke = await H.PostAsync("/acme/revoke-cert", new { certificate = AcmeKey.B64(chain[0].RawData), reason = 4 }, key, kid);
        Assert.Equal(HttpStatusCode.OK, revoke.Status);
        Assert.True(CaStandIn.IsRevoked(H, chain[0].SerialNumber));
    }

    [Fact]
    public async Task KeyChangeRollsTheAccountToTheNewKey()
    {
        var oldKey = new AcmeKey(); var newKey = new AcmeKey();
        string kid = await H.NewAccountAsync(oldKey);
        var inner = JsonSerializer.Deserialize<JsonElement>(newKey.Sign(new { account = kid, oldKey = oldKey.Jwk }, H.Base + "/acme/key-change", null, null));
        var change = await H.PostAsync("/acme/key-change", inner, oldKey, kid);
        Assert.Equal(HttpStatusCode.OK, change.Status);

        Assert.Equal(HttpStatusCode.Created, (await H.PostAsync("/acme/new-order", Order("k.lordalin.test"), newKey, kid)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await H.PostAsync("/acme/new-order", Order("k.lordalin.test"), oldKey, kid)).Status);
    }
}

public class LicenceGateTests
{
    [Fact]
    public async Task UnlicensedInstallAnswers503OnDirectoryAndAcmeButHealthzStaysUp()
    {
        using var h = new ConnectorHost(licenseStatus: "Trial");
        Assert.Contains("licensed=False", await h.Http.GetStringAsync(h.Base + "/healthz"));
        using var dir = await h.Http.GetAsync(h.Base + "/directory");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, dir.StatusCode);
        using var nonce = await h.Http.GetAsync(h.Base + "/acme/new-nonce");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, nonce.StatusCode);
    }
}
