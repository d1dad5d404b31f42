namespace Lordalin
{
    public partial class MainForm
    {
        // App Settings › Organisation, Doc Template, Email / SMTP and Pending Requests.
        private Panel BuildAppSettingsOrganisationPage(nx app) => new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
        private Panel BuildAppSettingsDocTemplatePage(nx app) => new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
        private Panel BuildAppSettingsEmailPage(nx app) => new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
        private Panel BuildAppSettingsPendingRequestsPage(nx app) => new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
    }
}
