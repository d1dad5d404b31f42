namespace Lordalin.Models;

/// <summary>One CA-related Windows event read from a CA server's event logs.</summary>
public class CaEventRecord
{
    public DateTime Time       { get; set; }
    public string   ServerName { get; set; } = "";
    public int      EventId    { get; set; }
    /// <summary>"Error", "Warning", "Information", ...</summary>
    public string   Level      { get; set; } = "";
    public string   Source     { get; set; } = "";
    public string   LogName    { get; set; } = "";
    public string   Message    { get; set; } = "";
}
