namespace Lordalin.Models;

/// <summary>One installed product from the Uninstall registry keys of a server.</summary>
public class InstalledProductEntry
{
    public string DisplayName    { get; set; } = "";
    public string DisplayVersion { get; set; } = "";
    public string Publisher      { get; set; } = "";
}
