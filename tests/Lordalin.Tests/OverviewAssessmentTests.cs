using System.Reflection;
using System.Windows.Forms;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;
using Lordalin.Stubs.Ca;
using Xunit;

namespace Lordalin.Tests;

/// <summary>The Assessment Overview's Run Assessment, filter row and server cards, used as a user does, in a trial install.</summary>
public class OverviewAssessmentTests
{
    [Fact]
    public void Run_Assessment_finishes_each_run_and_the_trial_cap_refuses_the_sixth() => OnOverview(null, form =>
    {
        int start = AppSettings.GetTrialScanCount();
        Assert.True(start <= 2, "trial scans already used: " + start);
        var run = Field<Button>(form, "_btnRunAssessment");
        for (int n = start + 1; n <= 6; n++)
        {
            Run(form);
            Assert.NotEmpty(Field<System.Collections.IList>(form, "_overviewFindings"));
            // The status line reads the stored run, as showing the section sets it.
            Assert.StartsWith("Last assessed:", Field<Label>(form, "_lblOvStatus").Text);
            // Runs 1-4 leave Run enabled; the fifth uses the last trial scan and the sixth is refused.
            Assert.Equal(Math.Min(n, 5), AppSettings.GetTrialScanCount());
            Assert.Equal(n < 5, run.Enabled);
        }
    });

    [Fact]
    public void Run_Assessment_lists_the_GPOs_linked_to_a_saved_server_in_the_GPO_navigator() => OnOverview(null, form =>
    {
        Run(form);
        var listed = Field<ListView>(form, "lsvGpoList").Items.Cast<ListViewItem>().Select(i => i.Text).ToList();
        Assert.Contains("PKI Certificate Autoenrollment", listed);
        Assert.Contains("Default Domain Policy", listed);
        Assert.All(Field<ListView>(form, "lsvGpoList").Items.Cast<ListViewItem>(), i => Assert.Equal("DC=lordalin,DC=test", ((GpoService.GpoInfo)i.Tag).Domain));
    });

    [Fact]
    public void Clear_before_any_load_resets_the_filters_with_the_saved_servers_listed() => OnOverview(null, form =>
    {
        Field<Button>(form, "_btnClearOverview").PerformClick();
        var server = Field<ComboBox>(form, "_cboOverviewServer");
        Assert.Equal("All", server.Text);
        Assert.Contains("ca1.lordalin.test", server.Items.Cast<object>().Select(o => o.ToString()));
    });

    [Fact]
    public void A_card_severity_in_English_shows_only_the_cards_of_that_severity() => OnOverview(() =>
        AuditService.SaveAssessmentRun(new[]
        {
            new AssessmentFindingRecord("Good", "Health", "ca1.lordalin.test", "Issuing CA", "CRL Validity", "CRL is current.", "", "CA Health", "", ""),
            new AssessmentFindingRecord("Critical", "Health", "ca1.lordalin.test", "Issuing CA", "Certificate Chain", "Chain is invalid.", "", "CA Health", "", "")
        }), form =>
    {
        var severity = Field<ComboBox>(form, "_cboOverviewSeverity");
        severity.SelectedItem = "Good";
        Pump(5);
        var cards = Field<Panel>(form, "pnlOverviewCards");
        var pills = All(cards).OfType<Label>().Select(l => l.Text)
            .Where(t => t is "🟢 Good" or "🔴 Critical").ToList();
        Assert.Equal(new[] { "🟢 Good" }, pills);
        // After the severity choice and a resize, each rebuilt the cards: the server's header is shown
        // once, and over no card.
        form.Width -= 120;
        Pump(5);
        var headers = cards.Controls.OfType<Panel>().Where(p => p.Tag as string == "server-card").ToList();
        Assert.Equal(new[] { "ca1.lordalin.test" }, headers.Select(h => h.Controls[0].Text));
        Assert.DoesNotContain(cards.Controls.Cast<Control>(), c => c != headers[0] && c.Visible && c.Bounds.IntersectsWith(headers[0].Bounds));
    });

    [Fact]
    public void Clicking_a_finding_card_shows_its_finding_text_inside_the_card() => OnOverview(() =>
        AuditService.SaveAssessmentRun(new[]
        {
            new AssessmentFindingRecord("Critical", "Health", "ca1.lordalin.test", "Issuing CA", "Certificate Chain", "Chain is invalid.", "", "CA Health", "", "")
        }), form =>
    {
        All(Field<Panel>(form, "_overviewFilterPanel")).OfType<Button>().Single(b => b.Text == "Load").PerformClick();
        Pump(5);
        var cards = Field<Panel>(form, "pnlOverviewCards");
        var card = All(cards).OfType<Label>().Single(l => l.Text == "Certificate Chain").Parent!;
        var detail = All(card).OfType<Label>().Single(l => l.Text == "Chain is invalid.");
        Assert.False(detail.Visible);
        AppSettingsConsoleHost.Click(card);
        Pump(2);
        Assert.True(detail.Visible);
        Assert.True(card.ClientRectangle.Contains(detail.Parent!.Bounds), $"detail {detail.Parent.Bounds} outside card {card.ClientRectangle}");
    });

    [Fact]
    public void Clicking_a_server_header_shows_its_Not_assessable_and_Controls_in_place_headers_over_no_card() => OnOverview(() =>
        AuditService.SaveAssessmentRun(new[]
        {
            new AssessmentFindingRecord("Good", "Health", "ca1.lordalin.test", "Issuing CA", "CRL Validity", "CRL is current.", "", "CA Health", "", ""),
            new AssessmentFindingRecord("NA", "Health", "ca1.lordalin.test", "Issuing CA", "OCSP Responder", "No responder.", "", "CA Health", "", "")
        }), form =>
    {
        All(Field<Panel>(form, "_overviewFilterPanel")).OfType<Button>().Single(b => b.Text == "Load").PerformClick();
        Pump(5);
        var cards = Field<Panel>(form, "pnlOverviewCards");
        AppSettingsConsoleHost.Click(cards.Controls.OfType<Panel>().Single(p => p.Tag as string == "server-card").Controls[0]);
        Pump(2);
        foreach (var text in new[] { "Not assessable", "Controls in place" })
        {
            var section = All(cards).OfType<Label>().Single(l => l.Text.Contains(text)).Parent!;
            Assert.True(section.Visible, text + " hidden");
            Assert.True(cards.ClientRectangle.Contains(section.Bounds), $"{text} {section.Bounds} outside {cards.ClientRectangle}");
            Assert.DoesNotContain(cards.Controls.Cast<Control>(), c => c != section && c.Visible && c.Bounds.IntersectsWith(section.Bounds));
        }
    });

    [Fact]
    public void A_run_with_Scan_Foreign_Forests_goes_on_under_the_current_identity() => OnOverview(null, form =>
    {
        AppSettings.SaveForeignForest("lordalin.test", @"LORDALIN\pkiadmin", "Lordalin-Test1");
        // A failed run's message box is closed, so the assertions below report it.
        var closer = StatisticsDocumentationTests.AnswerDialogs("-", "", "Assessment");
        try
        {
            Field<CheckBox>(form, "_chkScanForeignForests").Checked = true;
            Run(form);
            var checks = Field<System.Collections.IList>(form, "_overviewFindings").Cast<object>()
                .Select(f => (string)f.GetType().GetProperty("CheckName")!.GetValue(f)!);
            Assert.Contains("Foreign Forest Server Scan Privilege", checks);
        }
        finally
        {
            closer.Dispose();
            AppSettings.DeleteForeignForest("lordalin.test");
        }
    });

    [Fact]
    public void Built_in_templates_of_the_directory_read_as_default_and_the_Lordalin_ones_as_custom()
    {
        var templates = LdapService.GetTemplateList().ToDictionary(t => t.ShortName);
        foreach (var name in new[] { "User", "Machine", "WebServer", "DomainController", "SubCA" })
            Assert.False(templates[name].IsCustomTemplate, name);
        Assert.True(templates["LordalinWebServer"].IsCustomTemplate);
        Assert.True(templates["LordalinUserAuth"].IsCustomTemplate);
    }

    /// <summary>
    /// Starts MainForm as Program does (<see cref="StatisticsDocumentationTests.OnForm"/>) with the PKI server ca1
    /// saved and <paramref name="seed"/> run on the new database, opens the Assessment tab and runs <paramref name="test"/>.
    /// </summary>
    private static void OnOverview(Action? seed, Action<MainForm> test) => StatisticsDocumentationTests.OnForm(() =>
    {
        AppSettings.SavePkiServer("ca1.lordalin.test", "Issuing CA");
        seed?.Invoke();
    }, form =>
    {
        All(form).OfType<TabControl>().First().SelectedIndex = 1;
        Pump(20);
        test(form);
    });

    /// <summary>Clicks Run Assessment and waits for the run to end, with its overlay gone.</summary>
    private static void Run(MainForm form)
    {
        Field<Button>(form, "_btnRunAssessment").PerformClick();
        var until = DateTime.UtcNow.AddSeconds(40);
        while (Field<bool>(form, "_assessmentRunning") && DateTime.UtcNow < until) Pump(1);
        Pump(5);
        Assert.False(Field<bool>(form, "_assessmentRunning"), $"run still running: {Field<Label>(form, "_lblOvStatus").Text} / {Field<Label>(form, "_statusLabel").Text}");
        Assert.False(Field<Panel>(form, "_pnlAssessOverlay").Visible, "overlay after the run");
    }

    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    private static readonly QueueContext Queue = new();

    private static void Pump(int ticks)
    {
        for (int i = 0; i < ticks; i++)
        {
            Application.DoEvents();
            if (SynchronizationContext.Current != Queue) SynchronizationContext.SetSynchronizationContext(Queue);
            while (Queue.Work.TryDequeue(out var w)) w.Item1(w.Item2);
            Thread.Sleep(25);
        }
    }

    private sealed class QueueContext : SynchronizationContext
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> Work = new();
        public override void Post(SendOrPostCallback d, object? state) => Work.Enqueue((d, state));
    }

    private static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }

    [Fact]
    public void Run_Assessment_lists_the_enrollment_agent_certificate_of_a_CA_without_HSM() => StatisticsDocumentationTests.WithCa(() =>
        OnOverview(() => CaStore.Update("LORDALIN-CA1", db =>
        {
            // CA1 (a software key) publishes the Enrollment Agent template and issues one.
            db.Templates.Add(new CaTemplate { Name = "EnrollmentAgent", DisplayName = "Enrollment Agent" });
            using var key = System.Security.Cryptography.RSA.Create();
            var csr = CaCrypto.CreateCsr(key, CaCrypto.EncodeName("CN=Enrollment Agent"), Array.Empty<(string, bool, byte[])>());
            return CaAuthority.Submit(db, Convert.ToBase64String(csr), "CertificateTemplate:EnrollmentAgent", @"LORDALIN\alice");
        }), form =>
        {
            Run(form);
            var checks = Field<System.Collections.IList>(form, "_overviewFindings").Cast<object>()
                .Select(f => (string)f.GetType().GetProperty("CheckName")!.GetValue(f)!);
            Assert.Contains("Enrollment Agent — No HSM — LORDALIN-CA1", checks);
        }));

    [Fact]
    public void Remove_Accepted_Risk_on_a_GPO_card_asks_for_a_code_and_a_wrong_one_keeps_the_risk()
    {
        const string Risk = "GPO:ca1.lordalin.test:{0F0F0F0F-1111-2222-3333-444455556666}";
        OnOverview(() =>
        {
            AuditService.SaveTotpUser("alice", "JBSWY3DPEHPK3PXP");
            AppSettings.SaveAcceptedRisk(Risk, @"LORDALIN\alice", "alice", "OneDrive policy kept on purpose");
        }, form =>
        {
            // ca1's applied GPO sets a consumer-only component, so its card carries an issue (here accepted).
            Field<Dictionary<string, ServerCollectionData>>(form, "_liveServerCollections")["ca1.lordalin.test"] = new ServerCollectionData
            {
                AppliedGpos = { new AppliedGpoEntry { Guid = "{0F0F0F0F-1111-2222-3333-444455556666}", Name = "PKI Test Policy", Order = 1,
                    Settings = { new GpoRegistrySetting { Key = @"SOFTWARE\Policies\Microsoft\OneDrive", ValueName = "DisableFileSync", Data = "1", Type = 4 } } } }
            };
            Field<Action<Panel>>(form, "_asmntActivate")(All(form).OfType<Panel>().Last(p => p.Tag as string == "CAs"));
            Pump(10);
            All(form).OfType<Button>().First(b => b.Text.Trim() == "GPO").PerformClick();
            // The code dialog gets a wrong code, then is closed; so is the refusal after it.
            using var answer = new System.Windows.Forms.Timer { Interval = 300 };
            answer.Tick += (_, _) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    var boxes = All(f).OfType<TextBox>().ToList();
                    if (All(f).OfType<Button>().FirstOrDefault(b => b.Text == "Verify") is { } verify && boxes[1].Text == "")
                    {
                        boxes[0].Text = "alice";
                        boxes[1].Text = "000000";
                        verify.PerformClick();
                    }
                    else f.DialogResult = DialogResult.OK;
                }
            };
            answer.Start();
            All(form).OfType<Button>().Single(b => b.Text == "↩  Remove Accepted Risk").PerformClick();
            Assert.True(AppSettings.LoadAcceptedRisks().ContainsKey(Risk));
            Assert.Contains(AuditService.LoadRecent(50, "TOTPDenied"), r => r.Target == "RemoveAcceptedGpoRisk");
        });
    }

    [Fact]
    public void Switching_the_language_retitles_the_filter_bar() => OnOverview(null, form =>
    {
        // The sources hold no French UI table; one entry stands in for it.
        var fr = (Dictionary<string, string>)typeof(Lang).GetField("_fr", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        fr["Critical"] = "Critique";
        using var restart = StatisticsDocumentationTests.AnswerDialogs("-", "", "Restart?");
        try
        {
            Field<ComboBox>(form, "_cmbLanguage").SelectedIndex = 1;
            Assert.Equal("🔴\nCritique", Field<Button>(form, "_ovSevCrit").Text);
        }
        finally
        {
            fr.Remove("Critical");
            Lang.Set("en");
        }
    });

    [Fact]
    public void A_finding_accepted_as_a_risk_is_counted_under_Risk_Accepted() => OnOverview(() =>
    {
        AuditService.SaveAssessmentRun(new[]
        {
            new AssessmentFindingRecord("Critical", "Health", "ca1.lordalin.test", "Issuing CA", "Certificate Chain", "Chain is invalid.", "", "CA Health", "", "")
        });
        AppSettings.SaveAcceptedRisk("OV|ca1.lordalin.test|certificate chain", @"LORDALIN\alice", "alice", "Lab chain kept on purpose");
    }, form =>
    {
        Assert.Equal("Risk Accepted: 1", Field<Label>(form, "_lblOvSumRiskAccepted").Text);
        Assert.Equal("Critical: 0", Field<Label>(form, "_lblOvSumCritical").Text);
    });

    [Fact]
    public void Run_Assessment_adds_no_Not_Detected_row_for_a_template_check_that_found_templates() => OnOverview(null, form =>
    {
        Run(form);
        var checks = Field<System.Collections.IList>(form, "_overviewFindings").Cast<object>()
            .Select(f => (string)f.GetType().GetProperty("CheckName")!.GetValue(f)!).ToList();
        // The directory's templates sign with SHA-1, and Lordalin User Authentication is published on one of two CAs.
        Assert.Contains("SHA-1 Signature Algorithm — Lordalin Web Server", checks);
        Assert.DoesNotContain("SHA-1 Signature Algorithm — Not Detected", checks);
        Assert.Contains("Template Published on Single CA (TPL-013) — Lordalin User Authentication", checks);
        Assert.DoesNotContain("Template Published on Single CA (TPL-013) — Not Detected", checks);
    });
}
