namespace Lordalin.Services;

/// <summary>Look-ups on PKI servers that the health report's topology uses.</summary>
public static class ServerDiscoveryService
{
    /// <summary>
    /// The physical paths of every virtual directory of the server's IIS sites, joined by " | ";
    /// "" when IIS reports an error or has none.
    /// </summary>
    public static string GetCesPhysicalPaths(string serverName)
    {
        var info = IisService.GetInfo(serverName);
        if (info.Error != null) return "";
        return string.Join(" | ", info.Sites.SelectMany(s => s.Apps).SelectMany(a => a.VirtualDirs)
            .Select(v => v.PhysicalPath).Where(p => !string.IsNullOrEmpty(p)));
    }
}
