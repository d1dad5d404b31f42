using Lordalin.Helpers;

namespace Lordalin.Services;

/// <summary>
/// The console's tasks in the Windows Task Scheduler folder \BrivaRia\, read and queried with
/// schtasks.exe.
/// </summary>
public static class ScheduledTasksService
{
    public const string TaskFolder = @"\BrivaRia\";

    /// <summary>Scheduled scan modes; the task of a mode is named Lordalin_{mode}.</summary>
    public enum ScanMode { CLIENT }

    public sealed record ScheduledTaskInfo(ScanMode ScanMode, string TaskName, string Status, DateTime? LastRun, DateTime? NextRun);
    public sealed record FolderTaskInfo(string Name, string Status, DateTime? LastRun, DateTime? NextRun);

    private static readonly Dictionary<ScanMode, string> _displayNames = new()
    {
        [ScanMode.CLIENT] = "Client scan",
    };

    public static string GetTaskName(ScanMode mode) => "Lordalin_" + mode;

    /// <summary>(key, display name) of every scan mode, the key being the ScanMode name.</summary>
    public static IEnumerable<(string Key, string DisplayName)> AllScanModes() =>
        Enum.GetValues(typeof(ScanMode)).Cast<ScanMode>().Select(m => (m.ToString(), _displayNames[m]));

    /// <summary>Task name → display name of the known (managed) tasks, case-insensitive.</summary>
    public static Dictionary<string, string> TaskNamesAndDisplays() =>
        Enum.GetValues(typeof(ScanMode)).Cast<ScanMode>()
            .ToDictionary(GetTaskName, m => _displayNames[m], StringComparer.OrdinalIgnoreCase);

    public static IEnumerable<string> AllKnownTaskNames() => TaskNamesAndDisplays().Keys;

    /// <summary>Display name of a task not managed here: "Lordalin_Nightly_Backup" shows as "Nightly Backup".</summary>
    public static string ResolveCaforgeDisplayName(string taskName)
    {
        var name = taskName.StartsWith("Lordalin_", StringComparison.OrdinalIgnoreCase) ? taskName.Substring(9) : taskName;
        return name.Replace('_', ' ').Trim();
    }

    public static bool TaskExists(string taskName) => Query(TaskFolder + taskName).Count > 0;

    /// <summary>
    /// "✔ OK-Pending" after a successful last run, "✘ Error-Done" after a failed one,
    /// "⌛ Running..." while it runs, "—" when it never ran or cannot be read.
    /// </summary>
    public static string GetLastRunStatus(string taskName)
    {
        var rows = Query(TaskFolder + taskName);
        if (rows.Count == 0) return "—";
        var r = rows[0];
        if (Get(r, "Status").Equals("Running", StringComparison.OrdinalIgnoreCase)) return "⌛ Running...";
        var result = Get(r, "Last Result");
        if (result.Length == 0 || ParseDate(Get(r, "Last Run Time")) == null) return "—";
        return result == "0" ? "✔ OK-Pending" : "✘ Error-Done";
    }

    /// <summary>The managed tasks that exist, one per scan mode.</summary>
    public static List<ScheduledTaskInfo> GetAll()
    {
        var list = new List<ScheduledTaskInfo>();
        foreach (ScanMode mode in Enum.GetValues(typeof(ScanMode)))
        {
            var rows = Query(TaskFolder + GetTaskName(mode));
            if (rows.Count == 0) continue;
            var r = rows[0];
            list.Add(new ScheduledTaskInfo(mode, GetTaskName(mode), Get(r, "Status"),
                ParseDate(Get(r, "Last Run Time")), ParseDate(Get(r, "Next Run Time"))));
        }
        return list;
    }

    /// <summary>Every task in the \BrivaRia\ folder.</summary>
    public static List<FolderTaskInfo> GetFolderTasks() =>
        Query(TaskFolder)
            .Select(r => new FolderTaskInfo(Get(r, "TaskName").Replace(TaskFolder, "").TrimStart('\\'), Get(r, "Status"),
                                            ParseDate(Get(r, "Last Run Time")), ParseDate(Get(r, "Next Run Time"))))
            .Where(t => t.Name.Length > 0)
            .GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .ToList();

    private static List<Dictionary<string, string>> Query(string taskNameOrFolder)
    {
        try
        {
            var (code, lines) = ProcessHelper.RunProcess("schtasks", new[] { "/Query", "/TN", taskNameOrFolder, "/FO", "CSV", "/V" }, 15000);
            if (code != 0) return new();
            return ParseCsv(lines.Where(l => l.Length > 0));
        }
        catch { return new(); }
    }

    internal static List<Dictionary<string, string>> ParseCsv(IEnumerable<string> lines)
    {
        var rows = new List<Dictionary<string, string>>();
        string[]? header = null;
        foreach (var line in lines)
        {
            var cells = SplitCsv(line);
            if (header == null || cells.SequenceEqual(header)) { header = cells; continue; }
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < header.Length && i < cells.Length; i++) row[header[i]] = cells[i];
            rows.Add(row);
        }
        return rows;
    }

    private static string[] SplitCsv(string line)
    {
        var cells = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"') { if (quoted && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; } else quoted = !quoted; }
            else if (c == ',' && !quoted) { cells.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        cells.Add(sb.ToString());
        return cells.ToArray();
    }

    private static string Get(Dictionary<string, string> row, string col) => row.TryGetValue(col, out var v) ? v.Trim() : "";

    private static DateTime? ParseDate(string s) =>
        DateTime.TryParse(s, out var d) && d.Year > 1999 ? d : null;
}
