using Microsoft.Win32;

namespace Lordalin.Services;

/// <summary>Reads key trees of a server's HKLM over the Remote Registry service.</summary>
public static class RemoteRegistryService
{
    private const int MaxDepth = 6;

    /// <summary>
    /// One tree node per existing base path under HKLM of <paramref name="server"/>, with its
    /// sub-keys (each node's Tag is its full key path). The error is "" when every path was read.
    /// </summary>
    public static (List<TreeNode> Nodes, string Error) GetRegistryNodesForPaths(string server, IEnumerable<string> basePaths)
    {
        var nodes = new List<TreeNode>();
        var errors = new List<string>();
        try
        {
            using var hklm = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server);
            foreach (var path in basePaths)
            {
                try
                {
                    using var key = hklm.OpenSubKey(path);
                    if (key == null) continue;
                    nodes.Add(BuildNode(key, path, path, 0));
                }
                catch (Exception ex) { errors.Add($"{path}: {ex.Message}"); }
            }
        }
        catch (Exception ex) { errors.Add(ex.Message); }
        return (nodes, string.Join("; ", errors));
    }

    /// <summary>True when the message reads as a denied logon or access rather than an unreachable host.</summary>
    public static bool IsAuthenticationError(string error) =>
        !string.IsNullOrEmpty(error) &&
        (error.IndexOf("access", StringComparison.OrdinalIgnoreCase) >= 0 && error.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0
         || error.IndexOf("logon", StringComparison.OrdinalIgnoreCase) >= 0
         || error.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0
         || error.IndexOf("credential", StringComparison.OrdinalIgnoreCase) >= 0
         || error.IndexOf("unauthorized", StringComparison.OrdinalIgnoreCase) >= 0);

    private static TreeNode BuildNode(RegistryKey key, string text, string fullPath, int depth)
    {
        var node = new TreeNode(text) { Tag = fullPath };
        if (depth >= MaxDepth) return node;
        foreach (var name in key.GetSubKeyNames())
        {
            try
            {
                using var sub = key.OpenSubKey(name);
                if (sub != null) node.Nodes.Add(BuildNode(sub, name, fullPath + "\\" + name, depth + 1));
            }
            catch { node.Nodes.Add(new TreeNode(name) { Tag = fullPath + "\\" + name }); }
        }
        return node;
    }
}
