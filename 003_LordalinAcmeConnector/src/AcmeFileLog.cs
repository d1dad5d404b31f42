/*
 * Appends timestamped, level-tagged lines to one connector log file under the machine-wide
 * application data folder, and moves that file aside once it reaches 2 MiB. Info, Warn and Error
 * all pass through Append, which uses a single lock so writers in this process take turns. Append
 * swallows every exception, so callers never see a logging failure.
 */
using System.Text;

namespace Lordalin.AcmeConnector;

public static class AcmeFileLog
{
    private static readonly object _lock = new();

    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes. The size is checked before each write, so the file can
    /// grow slightly past this limit.
    /// </summary>
    private const long RollSizeBytes = 2 * 1024 * 1024;

    public static string LogDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "BrivaRia", "Lordalin", "Logs");

    public static void Info(string msg) => Append("acme-connector.log", "INFO ", msg);
    public static void Warn(string msg) => Append("acme-connector.log", "WARN ", msg);
    public static void Error(string msg) => Append("acme-connector.log", "ERROR", msg);

    private static void Append(string fileName, string level, string message)
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(LogDir);
                var path = Path.Combine(LogDir, fileName);
                if (File.Exists(path) && new FileInfo(path).Length >= RollSizeBytes)
                {
                    // Picks the first unused numbered name. If acme-connector.1.log and .2.log
                    // already exist, the loop stops at acme-connector.3.log, so the newest rolled
                    // file has the highest number.
                    var i = 1;
                    string rolled;
                    do
                    {
                        rolled = Path.Combine(LogDir, $"{Path.GetFileNameWithoutExtension(fileName)}.{i}.log");
                        i++;
                    }
                    while (File.Exists(rolled));
                    File.Move(path, rolled);
                }
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
                File.AppendAllText(path, line, Encoding.UTF8);
            }
        }
        catch
        {
            // Never let logging failures affect the protocol handling.
        }
    }
}
