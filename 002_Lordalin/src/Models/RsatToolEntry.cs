namespace Lordalin.Models;

/// <summary>One RSAT tool (Windows feature or capability) and whether it is installed.</summary>
public class RsatToolEntry
{
    public string Name      { get; set; } = "";
    public string Category  { get; set; } = "";
    public bool   Installed { get; set; }
}
