using System.Text;

namespace Lordalin.SyncService;

/// <summary>
/// Static file logger for the sync service — support diagnostics that live OUTSIDE
/// the database so an operator can read the file directly even when the app is shut
/// down or the DB is locked. Writes to the folder configured in AppKv LogPath
/// with a fallback to the default folder.
/// </summary>
public static class SyncFileLog
{
    private static readonly object _lock = new();
    /// <summary>
    /// Null means use DefaultDir; SetLogDir stores blank input as null.
    /// </summary>
    private static string? _override;

    public static string DefaultDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "BrivaRia", "Lordalin", "Logs");

    public static string LogDir
    {
        // The lock is re-entrant, so Append can read LogDir while it already holds _lock.
        get { lock (_lock) return string.IsNullOrWhiteSpace(_override) ? DefaultDir : _override!; }
    }

    /// <summary>Change the log folder at runtime — the service reads LogPath from AppKv on each tick.</summary>
    public static void SetLogDir(string? dir)
    {
        lock (_lock) _override = string.IsNullOrWhiteSpace(dir) ? null : dir;
    }

    private const long RollSizeBytes = 2 * 1024 * 1024; // 2 MB per file

    public static void Info(string msg) => Append("sync-service.log", "INFO ", msg);
    public static void Warn(string msg) => Append("sync-service.log", "WARN ", msg);
    public static void Error(string msg) => Append("sync-service.log", "ERROR", msg);

    /// <summary>
    /// Dedicated DB-traffic log, kept apart from the main service log.
    /// </summary>
    public static void Db(string msg) => Append("sync-service-db.log", "DB   ", msg);

    private static void Append(string fileName, string level, string message)
    {
        try
        {
            lock (_lock)
            {
                // The folder is created on every write, because LogDir can switch at runtime to a
                // folder that doesn't exist yet.
                Directory.CreateDirectory(LogDir);
                var path = Path.Combine(LogDir, fileName);

                // Roll the file when it exceeds the size cap — keep history in numbered files.
                if (File.Exists(path) && new FileInfo(path).Length >= RollSizeBytes)
                {
                    // Numbered files start at 1 and take the first unused number, so the highest
                    // number is the newest rollover. Example: with .1 and .2 present, the current
                    // file becomes .3.
                    int n = 1;
                    string roll;
                    do
                    { roll = Path.Combine(LogDir, $"{Path.GetFileNameWithoutExtension(fileName)}.{n}.log"); n++; }
                    while (File.Exists(roll));
                    File.Move(path, roll);
                }

                // Timestamps use local time, unlike the UTC values written to the database.
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
                File.AppendAllText(path, line, Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never throw.
        }
    }
}
