namespace Lordalin.Models;

/// <summary>
/// One GPO applied to a server (from the server's Group Policy state, the collector package, or
/// LDAP gPLink), with the settings of its Machine Registry.pol.
/// </summary>
public class AppliedGpoEntry
{
    public string Guid  { get; set; } = "";
    public string Name  { get; set; } = "";
    /// <summary>Same as <see cref="Name"/>; the GPO's display name.</summary>
    public string GpoName => Name;
    /// <summary>Where the GPO is linked (a DN or a domain).</summary>
    public string Link  { get; set; } = "";
    public int    Order { get; set; }
    /// <summary>Registry hive the <see cref="Settings"/> apply to: the Machine Registry.pol gives "HKLM".</summary>
    public string Scope { get; set; } = "HKLM";
    public List<GpoRegistrySetting> Settings { get; set; } = new List<GpoRegistrySetting>();
}
