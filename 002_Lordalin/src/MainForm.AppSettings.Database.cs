namespace Lordalin
{
    public partial class MainForm
    {
        // App Settings › Database and Data › Data Locations.
        private Panel BuildAppSettingsDatabasePage(nx app) => new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
        private Panel BuildAppSettingsDataLocationsPage(nx app) => new Panel { Dock = DockStyle.Fill, BackColor = ClrBackground, AutoScroll = true, Visible = false };
    }
}
