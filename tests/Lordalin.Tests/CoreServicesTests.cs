using System.Drawing;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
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
}
