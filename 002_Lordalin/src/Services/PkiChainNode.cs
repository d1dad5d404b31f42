namespace Lordalin.Services;

/// <summary>
/// One certificate of a chain built by <see cref="PkiChainService.BuildChain"/>, leaf (tier 0) to root.
/// </summary>
public class PkiChainNode
{
    /// <summary>CA the leaf was read from; empty for the CA tiers.</summary>
    public string   SourceCA  { get; set; } = "";
    public int      Tier      { get; set; }
    public string   TierLabel { get; set; } = "";
    public string   Subject   { get; set; } = "";
    public string   Issuer    { get; set; } = "";
    public bool     IsRoot    { get; set; }
    public DateTime NotAfter  { get; set; }
    public double   DaysLeft  { get; set; }
    public List<string> AIAUrls { get; set; } = new List<string>();
    public List<string> CDPUrls { get; set; } = new List<string>();
}
