namespace Lordalin
{
    public partial class MainForm
    {
        // App Settings › PKI Groups, Events to Track, Configs (Foreign Forests, Template Settings, Cert Expiry, References, ACME Connector) and Assessments.
        private Panel BuildAppSettingsPkiGroupsPage(nx app) => new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
        private Panel BuildAppSettingsEventsToTrackPage(nx app) => new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
        private Panel BuildAppSettingsForeignForestsPage(nx app) => new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
        private Panel BuildAppSettingsTemplateSettingsPage(nx app) => new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
        private Panel BuildAppSettingsCertExpiryPage(nx app) => new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
        private Panel BuildAppSettingsReferencesPage(nx app) => new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
        private Panel BuildAppSettingsAcmePage(nx app) => new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
        private Panel BuildAppSettingsAssessmentsPage(nx app) => new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
    }
}
