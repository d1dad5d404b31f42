using Lordalin.Services;

namespace Lordalin.Helpers;

/// <summary>Reads one request row of a CA through <c>certutil -view</c>.</summary>
public static class CertUtilHelper
{
    /// <summary>
    /// The Subject Alternative Name extension of a request, as the lines of certutil's full view
    /// (see <see cref="CertSearchService.ParseSanFromFullView"/>); "" when it cannot be read.
    /// </summary>
    public static string FetchExtensionSan(string caConfig, string requestId)
    {
        var (code, lines) = ProcessHelper.RunCertutil("-config", caConfig, "-view", "-restrict", "RequestID=" + requestId);
        return code == 0 ? CertSearchService.ParseSanFromFullView(lines) : "";
    }

    /// <summary>
    /// All columns of one request row, as certutil prints them ("  Column Name: value"), in
    /// output order. Quotes around values are removed; multi-line values keep their first line.
    /// </summary>
    public static List<KeyValuePair<string, string>> ViewCertificateByRequestId(string caConfig, string requestId)
    {
        var fields = new List<KeyValuePair<string, string>>();
        var (code, lines) = ProcessHelper.RunCertutil("-config", caConfig, "-view", "-restrict", "RequestID=" + requestId, "-out", "*");
        if (code != 0) return fields;
        return ParseViewRow(lines);
    }

    internal static List<KeyValuePair<string, string>> ParseViewRow(IEnumerable<string> lines)
    {
        var fields = new List<KeyValuePair<string, string>>();
        bool inRow = false;
        foreach (var line in lines)
        {
            if (line.StartsWith("Row ", StringComparison.OrdinalIgnoreCase)) { if (inRow) break; inRow = true; continue; }
            if (!inRow || !line.StartsWith("  ") || line.StartsWith("    ")) continue;
            int colon = line.IndexOf(':');
            if (colon <= 0) continue;
            string key = line.Substring(0, colon).Trim();
            string value = line.Substring(colon + 1).Trim();
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"') value = value.Substring(1, value.Length - 2);
            fields.Add(new KeyValuePair<string, string>(key, value));
        }
        return fields;
    }
}
