using System.Drawing;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
using Lordalin.Stubs.Ca;
using Xunit;

namespace Lordalin.Tests;

public class AppSettingsTests
{
    [Fact]
    public void Pin_hash_verifies_the_pin_only()
    {
        var s = new AppSettings();
        Assert.True(s.VerifyPin("anything"));          // no PIN set yet
        s.SetPin("2468");
        Assert.True(s.HasPin);
        Assert.True(s.VerifyPin("2468"));
        Assert.False(s.VerifyPin("2469"));
        s.PinHash = "not-a-hash";
        Assert.False(s.VerifyPin("2468"));
    }

    [Fact]
    public void Licence_is_trial_from_the_install_date_and_expired_when_the_date_is_not_this_installation_s()
    {
        var id = AppSettings.GetOrCreateInstallationId();
        Assert.Equal(AppSettings.LicenseStatus.Trial, AppSettings.GetLicenseStatus(id, ""));
        Assert.InRange(AppSettings.GetTrialDaysRemaining(id), 1, AppSettings.TrialDays);
        Assert.True(AppSettings.IsEvaluationInstall());
        // The stored install date is bound to the installation id: under another id it does not
        // verify, and the licence reads Expired.
        Assert.Equal(AppSettings.LicenseStatus.Expired, AppSettings.GetLicenseStatus("OTHER-" + id, ""));
    }
}

public class ExportServiceTests
{
    [Fact]
    public void Export_is_refused_in_evaluation_mode_and_writes_nothing()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
        Assert.Throws<InvalidOperationException>(() => ExportService.ExportToPdf(path, new()));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Assessment_report_without_a_licence_is_a_watermarked_sample_with_the_worst_finding_per_role()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".docx");
        var rows = new List<(string, string, string, string, string, string, string, string, string, string, string, string)>
        {
            ("High", "OS", "ca1.lordalin.test", "Issuing CA", "OS", "SMBv1 enabled", "OS-002", "Registry", "SMB1=1", "Disable SMBv1", "", ""),
            ("Critical", "ESC", "ca1.lordalin.test", "Issuing CA", "Templates", "ESC1 template", "ESC1-001", "LDAP", "Enrollee supplies subject", "Remove the flag", "https://learn.microsoft.com/ad-cs", ""),
            ("Good", "OCS", "ocsp1.lordalin.test", "OCSP", "OCSP", "Responder reachable", "OCS-001", "HTTP", "", "", "", ""),
        };
        try
        {
            ExportService.ExportAssessmentOverviewToDocx(path, rows, null, null, "Lordalin Test", null, null, null,
                "2026-12-13 10:00:00 UTC", "", null, true, null, null, "", "", "");
            using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(path, false);
            var main = doc.MainDocumentPart!;
            string text = main.Document.Body!.InnerText;
            Assert.Contains("3 finding(s) on 2 server(s).", text);
            Assert.Contains("Enterprise Issuing Certificate Authority", text);
            Assert.Contains("Online Certificate Status Protocol Responder", text);
            Assert.Contains("Recommendation: Remove the flag", text);
            Assert.DoesNotContain("SMBv1", text);                                  // only the worst finding of the role
            Assert.Single(main.ChartParts);                                        // findings by result
            Assert.Contains(main.HeaderParts, h => h.Header!.OuterXml.Contains("BrivaRia Sample"));
        }
        finally { File.Delete(path); }
    }
}

public class InspectorTests
{
    [Fact]
    public void Csr_inspector_reports_a_file_that_is_no_request()
    {
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4 });
        try { Assert.False(CsrInspector.Inspect(file).Ok); } finally { File.Delete(file); }
    }

    [Fact]
    public void Csr_inspector_reads_subject_key_sans_ekus_and_template_of_a_pem_request()
    {
        using var key = new System.Security.Cryptography.RSACryptoServiceProvider(2048);
        var der = CaCrypto.CreateCsr(key, CaCrypto.EncodeName("CN=www.lordalin.test, O=Lordalin"), new[]
        {
            ("2.5.29.17", false, CaCrypto.BuildSan(new[] { "dns:www.lordalin.test" })),
            ("2.5.29.37", false, CaCrypto.ExtendedKeyUsage(new[] { "1.3.6.1.5.5.7.3.1" })),
            ("1.3.6.1.4.1.311.20.2", false, CaCrypto.TemplateName("WebServer")),
        });
        var file = Path.GetTempFileName();
        File.WriteAllText(file, CaCrypto.Pem("CERTIFICATE REQUEST", der));
        try
        {
            var info = CsrInspector.Inspect(file);
            Assert.True(info.Ok, info.ParseError);
            Assert.Equal("www.lordalin.test", info.CommonName);
            Assert.Equal(("RSA", 2048), (info.KeyAlgorithm, info.KeySizeBits));
            Assert.Contains(info.SubjectAltNames, s => s.Contains("www.lordalin.test"));
            Assert.Contains(info.Ekus, e => e.Oid == "1.3.6.1.5.5.7.3.1");
            Assert.Equal(("WebServer", false), (info.EmbeddedTemplate, info.EmbeddedTemplateIsOid));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void Crl_inspector_reads_a_signed_crl_with_its_revocations()
    {
        using var key = new System.Security.Cryptography.RSACryptoServiceProvider(2048);
        var when = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var der = CaCrypto.SignCrl(CaCrypto.EncodeName("CN=LORDALIN-CA1, DC=lordalin, DC=test"), new byte[] { 0xAB, 0xCD }, 42,
            when, when.AddDays(7), new[] { (new byte[] { 0x9F, 0x2E }, when, 1), (new byte[] { 0x7A }, when, 6) }, key);
        var crl = CrlInspector.Parse(der);
        Assert.True(crl.Ok, crl.ParseError);
        Assert.Contains("LORDALIN-CA1", crl.Issuer);
        Assert.Equal(when, crl.ThisUpdate.ToUniversalTime());
        Assert.Equal(when.AddDays(7), crl.NextUpdate?.ToUniversalTime());
        Assert.Equal(42, (int)crl.CrlNumber!.Value);
        Assert.False(crl.IsDelta);
        Assert.Equal("ABCD", crl.AkiHex.ToUpperInvariant());
        Assert.Equal(new[] { ("9F2E", (int?)1), ("7A", (int?)6) }, crl.Entries.Select(e => (e.SerialHex, e.ReasonCode)).ToArray());
    }

    [Fact]
    public void Crl_inspector_reports_bytes_that_are_no_crl() =>
        Assert.False(CrlInspector.Parse(new byte[] { 0x30, 0x03, 0x02, 0x01 }).Ok);
}

public class AdcsServiceTests
{
    [Fact]
    public void Pending_requests_are_issued_on_resubmit_and_denied_on_deny()
    {
        var store = Path.Combine(Path.GetTempPath(), "lordalin-ca-" + Guid.NewGuid().ToString("N"));
        var before = Environment.GetEnvironmentVariable(CaStore.EnvStore);
        Environment.SetEnvironmentVariable(CaStore.EnvStore, store);
        try
        {
            var dc = CaSeed.AllTemplates().Single(t => t.Name == "DomainController");   // waits for a CA manager
            var db = CaAuthority.CreateCa("ca1.lordalin.test", "LORDALIN-CA1", new[] { dc }, CaSeed.DefaultSecuritySddl);
            int Pending(string cn)
            {
                using var key = new System.Security.Cryptography.RSACryptoServiceProvider(2048);
                var csr = CaCrypto.CreateCsr(key, CaCrypto.EncodeName("CN=" + cn), Array.Empty<(string, bool, byte[])>());
                return CaAuthority.Submit(db, Convert.ToBase64String(csr), "CertificateTemplate:DomainController").RequestId;
            }
            int first = Pending("dc1.lordalin.test"), second = Pending("dc2.lordalin.test");
            CaStore.Save(db);

            const string config = @"ca1.lordalin.test\LORDALIN-CA1";
            Assert.Equal((3, "Issued"), AdcsService.ResubmitRequest(config, first.ToString()));
            AdcsService.DenyRequest(config, second.ToString());
            var after = CaStore.Read("LORDALIN-CA1").Requests;
            Assert.Equal(CaAuthority.DB_DISP_ISSUED, after.Single(r => r.RequestId == first).Disposition);
            Assert.Equal(CaAuthority.DB_DISP_DENIED, after.Single(r => r.RequestId == second).Disposition);
            Assert.Throws<ArgumentException>(() => AdcsService.DenyRequest(config, "x"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(CaStore.EnvStore, before);
            try { Directory.Delete(store, true); } catch { }
        }
    }
}

public class CollectorServiceTests
{
    [Fact]
    public void Collector_package_made_for_a_session_imports_once()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lordalin-collector-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        AuditService.Configure("SQLite", null, dir);
        try
        {
            // The console hands out the kit; its session.dat carries the key the collector encrypts with.
            var kit = Path.Combine(dir, "kit.zip");
            var session = CollectorService.GenerateDownload(kit);
            string header;
            using (var z = System.IO.Compression.ZipFile.OpenRead(kit))
            using (var r = new StreamReader(z.GetEntry("session.dat")!.Open()))
                header = r.ReadToEnd();
            var h = System.Text.Json.Nodes.JsonNode.Parse(header)!;
            Assert.Equal(session.SessionId, (string)h["sessionId"]!);

            byte[] zip;
            using (var ms = new MemoryStream())
            {
                using (var a = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
                using (var w = new StreamWriter(a.CreateEntry("manifest.json").Open()))
                    w.Write("{\"hostname\":\"ca1.lordalin.test\",\"roles\":\"Issuing CA, IIS\",\"osVersion\":\"Windows Server 2022\"}");
                zip = ms.ToArray();
            }
            var pkg = Path.Combine(dir, "ca1.lordalinpkg");
            File.WriteAllBytes(pkg, CollectorService.BuildPackage(session.SessionId, zip,
                Convert.FromBase64String((string)h["aesKey"]!), Convert.FromBase64String((string)h["aesIv"]!)));

            var result = CollectorService.Import(pkg);
            Assert.True(result.Success, result.Error);
            Assert.Equal(("ca1.lordalin.test", "Issuing CA", "Windows Server 2022"), (result.Hostname, result.NormalizedRole, result.OsVersion));
            Assert.NotNull(CollectorService.LoadSessions().Single(s => s.SessionId == session.SessionId).ImportedAt);

            var again = CollectorService.Import(pkg);
            Assert.False(again.Success);
            Assert.Contains("single-use", again.Error);
        }
        finally
        {
            AuditService.CloseConnections();
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    [Fact]
    public void Collected_sql_server_instance_values_give_the_db_role()
    {
        // The collector stores the key's values (instance name -> instance id), as the live path reads them.
        var data = CollectorService.BuildServerCollectionData("db1.lordalin.test", "", new Dictionary<string, string>
        {
            ["registry/security.json"] = "{\"SOFTWARE\\\\Microsoft\\\\Microsoft SQL Server\\\\Instance Names\\\\SQL\":{\"MSSQLSERVER\":\"MSSQL16.MSSQLSERVER\"}}",
        });
        Assert.Contains("DB", LdapService.DetectAllRolesFromCollection(data).roles);
    }
}

public class RulesAndHelpersTests
{
    [Theory]
    [InlineData(FilterOperator.StartsWith, "svc_", "SVC_web", true)]
    [InlineData(FilterOperator.NotContains, "adm", "jdoe", true)]
    [InlineData(FilterOperator.Wildcard, "svc_*", "x_svc_web", false)]
    [InlineData(FilterOperator.Wildcard, "svc_?eb", "svc_web", true)]
    [InlineData(FilterOperator.Regex, "^a.+z$", "abcz", true)]
    [InlineData(FilterOperator.Regex, "([", "anything", false)]
    public void Filter_rule_operators(FilterOperator op, string value, string candidate, bool expected) =>
        Assert.Equal(expected, new FilterRule { Operator = op, Value = value }.Matches(candidate));

    [Fact]
    public void Filter_rule_with_empty_value_never_matches() =>
        Assert.False(new FilterRule { Operator = FilterOperator.NotContains, Value = "" }.Matches("x"));

    [Fact]
    public void Qr_bitmap_is_square_with_its_quiet_zone()
    {
        using var bmp = QrHelper.GenerateQrBitmap("otpauth://totp/Lordalin:alice?secret=JBSWY3DPEHPK3PXP", 4, 4);
        Assert.Equal(bmp.Width, bmp.Height);
        Assert.Equal(0, (bmp.Width / 4 - 8 - 21) % 4);           // 21 + 4k modules
        Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(1, 1).ToArgb());
        Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(4 * 4 + 1, 4 * 4 + 1).ToArgb()); // finder corner
    }

    [Fact]
    public void Lang_is_english_for_unknown_languages_and_formats_arguments()
    {
        Lang.Set("de");
        Assert.False(Lang.IsFrench);
        Assert.Equal("", Lang.T(null!));
        Assert.Equal("Found 5 CA(s)", Lang.T("Found {0} CA(s)", 5));
        Assert.Equal("{literal}", Lang.T("{literal}", new object[0]));
    }

    [Fact]
    public void Lang_in_french_falls_back_to_the_english_key()
    {
        Lang.Set("FR");
        try
        {
            Assert.True(Lang.IsFrench);
            Assert.Equal("Refresh", Lang.T("Refresh"));
        }
        finally { Lang.Set("en"); }
    }

    [Fact]
    public void Qr_bitmap_carries_the_same_format_information_beside_the_top_left_finder_as_in_its_second_copy()
    {
        // One pixel per module, no quiet zone; the 15 format bits (bit 0 first) where ISO/IEC 18004 places each copy.
        using var bmp = QrHelper.GenerateQrBitmap("otpauth://totp/Lordalin:alice?secret=JBSWY3DPEHPK3PXP", 1, 0);
        int n = bmp.Width;
        bool Dark((int Row, int Col) m) => bmp.GetPixel(m.Col, m.Row).ToArgb() == Color.Black.ToArgb();
        var first = Enumerable.Range(0, 15).Select(i => i < 6 ? (i, 8) : i < 8 ? (i + 1, 8) : i == 8 ? (8, 7) : (8, 14 - i));
        var second = Enumerable.Range(0, 15).Select(i => i < 8 ? (8, n - 1 - i) : (n - 15 + i, 8));
        Assert.Equal(second.Select(Dark), first.Select(Dark));
    }
}
