// Stand-in for an installed AD CS deployment: creates the two enterprise CAs of the stand-in domain
// (ca1.lordalin.test\LORDALIN-CA1, ca2.lordalin.test\LORDALIN-CA2) with the templates the stand-in
// directory publishes on them, and a few requests in each state (issued, pending, denied, failed, revoked),
// all made through CaAuthority so every certificate is really signed.
using System.Security.Cryptography;

namespace Lordalin.Stubs.Ca;

public static class CaSeed
{
    public const string Ca1 = "ca1.lordalin.test\\LORDALIN-CA1";
    public const string Ca2 = "ca2.lordalin.test\\LORDALIN-CA2";

    // The forest OID and template OIDs of the stand-in directory (stubs/ad/seed.py).
    private const string ForestOid = "1.3.6.1.4.1.311.21.8.4471297.12587543.9145062.3104271.15123740.35";
    private const string DomainSid = "S-1-5-21-3623811015-3361044348-30300820";
    private const string EkuClient = "1.3.6.1.5.5.7.3.2", EkuServer = "1.3.6.1.5.5.7.3.1",
                         EkuEfs = "1.3.6.1.4.1.311.10.3.4", EkuEmail = "1.3.6.1.5.5.7.3.4";

    public static List<CaTemplate> AllTemplates() => new()
    {
        new() { Name = "User", DisplayName = "User", Eku = { EkuEfs, EkuEmail, EkuClient }, ValidityDays = 365 },
        new() { Name = "Machine", DisplayName = "Computer", Eku = { EkuClient, EkuServer }, ValidityDays = 365 },
        new() { Name = "WebServer", DisplayName = "Web Server", Eku = { EkuServer }, ValidityDays = 730 },
        // msPKI-Enrollment-Flag 38 carries CT_FLAG_PEND_ALL_REQUESTS: requests wait for a CA manager.
        new() { Name = "DomainController", DisplayName = "Domain Controller", Oid = ForestOid + ".1.15", Eku = { EkuClient, EkuServer }, ValidityDays = 365, PendAllRequests = true },
        new() { Name = "SubCA", DisplayName = "Subordinate Certification Authority", ValidityDays = 1825, IsCa = true },
        new() { Name = "LordalinWebServer", DisplayName = "Lordalin Web Server", Oid = ForestOid + ".13579246.2468013", Eku = { EkuServer }, ValidityDays = 365 },
        new() { Name = "LordalinUserAuth", DisplayName = "Lordalin User Authentication", Oid = ForestOid + ".13579246.2468014", Eku = { EkuClient }, ValidityDays = 365 },
    };

    private static readonly Dictionary<string, string[]> Published = new()
    {
        ["LORDALIN-CA1"] = new[] { "User", "Machine", "WebServer", "DomainController", "SubCA", "LordalinWebServer", "LordalinUserAuth" },
        ["LORDALIN-CA2"] = new[] { "User", "Machine", "LordalinWebServer" },
    };

    /// <summary>Manage CA / Issue and Manage for BUILTIN\Administrators, Domain Admins and Enterprise Admins; Read and Enroll for Authenticated Users.</summary>
    public static string DefaultSecuritySddl =>
        $"O:S-1-5-32-544G:S-1-5-32-544D:(A;;0x3;;;S-1-5-32-544)(A;;0x3;;;{DomainSid}-512)(A;;0x3;;;{DomainSid}-519)(A;;0x300;;;S-1-5-11)";

    /// <summary>Creates both CAs unless they exist (reset: delete them first). Returns what it did, one line each.</summary>
    public static List<string> Run(bool reset)
    {
        var log = new List<string>();
        foreach (var config in new[] { Ca1, Ca2 })
        {
            var (host, name) = CaStore.ParseConfig(config);
            if (reset && Directory.Exists(CaStore.FolderOf(name)))
            {
                Directory.Delete(CaStore.FolderOf(name), true);
                log.Add("removed " + CaStore.FolderOf(name));
            }
            if (CaStore.Exists(name))
            {
                log.Add($"{config}: already seeded ({CaStore.FolderOf(name)})");
                continue;
            }
            using (CaStore.Lock(name))
            {
                var tpls = AllTemplates().Where(t => Published[name].Contains(t.Name)).ToList();
                var db = CaAuthority.CreateCa(host, name, tpls, DefaultSecuritySddl);
                SeedRequests(db, name == "LORDALIN-CA1");
                CaAuthority.PublishCrl(db);
                CaStore.Save(db);
                log.Add($"{config}: created with {db.Requests.Count} requests in {db.Folder}");
            }
        }
        return log;
    }

    private static void SeedRequests(CaDb db, bool first)
    {
        const string web = "LordalinWebServer";
        // Issued
        Submit(db, "CN=web01.lordalin.test", new[] { "dns:web01.lordalin.test", "dns:www.lordalin.test" }, web, "LORDALIN\\web01$");
        Submit(db, "CN=Alice Martin, OU=Staff, DC=lordalin, DC=test", new[] { "upn:alice@lordalin.test", "rfc822:alice@lordalin.test" }, "User", "LORDALIN\\alice");
        Submit(db, "CN=ws01.lordalin.test", new[] { "dns:ws01.lordalin.test" }, "Machine", "LORDALIN\\WS01$");
        // Revoked (key compromise) and on hold
        var rev = Submit(db, "CN=old-web.lordalin.test", new[] { "dns:old-web.lordalin.test" }, web, "LORDALIN\\web01$");
        CaAuthority.Revoke(db, rev.SerialNumber, 1, null);
        var hold = Submit(db, "CN=Bob Durand, OU=Staff, DC=lordalin, DC=test", new[] { "upn:bob@lordalin.test" }, "User", "LORDALIN\\bob");
        CaAuthority.Revoke(db, hold.SerialNumber, 6, null);
        // Pending (CA1: DomainController needs approval) or denied by the policy (template not on CA2)
        Submit(db, "CN=dc1.lordalin.test", new[] { "dns:dc1.lordalin.test", "dns:lordalin.test" }, "DomainController", "LORDALIN\\DC1$");
        var pend2 = Submit(db, "CN=dc2.lordalin.test", new[] { "dns:dc2.lordalin.test" }, "DomainController", "LORDALIN\\DC2$");
        if (pend2.Disposition == CaAuthority.DB_DISP_PENDING) CaAuthority.DenyPending(db, pend2.RequestId);
        // Denied by the policy module: a template this CA does not publish
        Submit(db, "CN=sub.lordalin.test", Array.Empty<string>(), first ? "KerberosAuthentication" : "SubCA", "LORDALIN\\Administrator");
        // Failed: a request that does not parse
        CaAuthority.Submit(db, Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("not a PKCS#10 request")),
                           "CertificateTemplate:" + web, "LORDALIN\\svc-legacy");
        if (first)
        {
            // A second pending request stays pending for the console's approve/deny actions
            Submit(db, "CN=dc3.lordalin.test", new[] { "dns:dc3.lordalin.test" }, "DomainController", "LORDALIN\\DC3$");
            Submit(db, "CN=intranet.lordalin.test", new[] { "dns:intranet.lordalin.test" }, "WebServer", "LORDALIN\\web01$");
        }
    }

    private static CaRequest Submit(CaDb db, string subject, string[] sans, string template, string requester)
    {
        using var key = RSA.Create();
        if (key.KeySize != 2048) key.KeySize = 2048;
        var exts = new List<(string, bool, byte[])>();
        if (sans.Length > 0) exts.Add((CaCrypto.OidSan, false, CaCrypto.BuildSan(sans)));
        var csr = CaCrypto.CreateCsr(key, CaCrypto.EncodeName(subject), exts);
        return CaAuthority.Submit(db, Convert.ToBase64String(csr), "CertificateTemplate:" + template, requester);
    }
}
