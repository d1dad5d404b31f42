using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Lordalin.Services
{
    /// <summary>
    /// Lightweight file logger for Lordalin. Writes to
    ///   %ProgramData%\BrkrOps\Lordalin\Logs\lordalin_YYYY-MM-DD.log
    ///
    /// Always-on entries: session banner, scan summary, errors.
    /// Verbose-only entries: per-call timing of LDAP / WMI / SQL / HSM.
    ///
    /// Usernames are replaced with a fixed placeholder (User), and registered
    /// server hostnames are replaced with their role tag (e.g. &lt;PKI_ISSUING_1&gt;).
    /// </summary>
    public static class AppLogger
    {
        private const long RollSizeBytes = 2 * 1024 * 1024; // 2 MB

        private static readonly object _lock = new();
        private static string _logDir = "";
        private static bool _verbose = false;
        private static readonly Dictionary<string, string> _serverAliases
            = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> _roleCounters
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Default ProgramData path (used before a config-driven override is in effect).</summary>
        public static string DefaultLogDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                         "BrivaRia", "Lordalin", "Logs");

        /// <summary>
        /// Resolves the effective log directory. Priority order:
        ///   1. Explicit set from <see cref="Configure"/>,
        ///   2. HKLM\SOFTWARE\BrivaRia\Lordalin\LogPath,
        ///   3. ProgramData default.
        /// </summary>
        public static string EffectiveLogDir
        {
            get
            {
                lock (_lock)
                {
                    if (!string.IsNullOrWhiteSpace(_logDir))
                        return _logDir;
                }
                // The registry read happens outside the lock, so other loggers are not held up by
                // it. An empty or missing LogPath value falls through to the ProgramData default.
                try
                {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                        "SOFTWARE\\BrivaRia\\Lordalin");
                    var reg = key?.GetValue("LogPath") as string;
                    if (!string.IsNullOrWhiteSpace(reg)) return reg;
                }
                catch { /* fall through */ }
                return DefaultLogDir;
            }
        }

        /// <summary>
        /// Configures log directory and verbosity. Call once
        /// at startup — before the first log write.
        /// </summary>
        public static void Configure(string logDir, bool verbose)
        {
            lock (_lock)
            {
                _logDir  = logDir ?? "";
                _verbose = verbose;
            }
        }

        /// <summary>
        /// Registers server names so log entries can show stable, anonymous
        /// aliases (e.g. &lt;PKI_ISSUING_1&gt;) instead of the real FQDN. Alias
        /// is built from whatever server type the caller supplies (e.g. "PKI-Issuing").
        /// </summary>
        public static void RegisterServers(IEnumerable<(string Name, string Role)> servers)
        {
            lock (_lock)
            {
                // Each call replaces every earlier registration and restarts numbering, so the
                // aliases stay stable only until the next call.
                _serverAliases.Clear();
                _roleCounters.Clear();
                foreach (var (name, role) in servers)
                {
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    var clean = name.Trim();
                    // Names are trimmed before the lookup, and the comparison ignores case, so
                    // "dc1" and " DC1 " share the first alias.
                    if (_serverAliases.ContainsKey(clean))
                        continue; // already registered
                    // Roles are counted after normalising to upper case, so "pki-issuing" and
                    // "PKI-Issuing" share one counter. For example, two such servers become
                    // <PKI-ISSUING_1> and <PKI-ISSUING_2>.
                    var r = string.IsNullOrWhiteSpace(role) ? "SRV" : role.Trim().ToUpperInvariant();
                    // When a role is new, TryGetValue leaves n at 0, so the first alias for that
                    // role ends in _1.
                    _roleCounters.TryGetValue(r, out var n);
                    _roleCounters[r] = ++n;
                    _serverAliases[clean] = $"<{r}_{n}>";
                }
            }
        }

        /// <summary>Returns the anonymous alias registered for a server; if unknown, "&lt;host&gt;".</summary>
        public static string AnonServer(string? serverName)
        {
            if (serverName == null) return "<null>";
            lock (_lock)
            {
                // An unregistered name maps to the generic "<host>" instead of its own text, so it
                // never reaches the log.
                return _serverAliases.TryGetValue(serverName.Trim(), out var alias) ? alias : "<host>";
            }
        }

        /// <summary>Always returns "User" — no environment data is logged.</summary>
        public static string AnonUser() => "User";

        /// <summary>Log an informational event (always).</summary>
        public static void Info(string message)  => Write("INFO   ", message);

        /// <summary>Log a warning event (always).</summary>
        public static void Warn(string message)  => Write("WARN   ", message);

        /// <summary>Log an error event (always).</summary>
        public static void Error(string message, Exception? ex = null)
        {
            // Only the exception type name is logged. The message and stack trace are left out.
            var text = ex != null ? $"{message} [{ex.GetType().Name}]" : message;
            Write("ERROR  ", text);
        }

        /// <summary>Log a verbose event. Only written when Verbose is on in Configure().</summary>
        public static void Verbose(string message)
        {
            bool on;
            // The flag is read under the lock because Configure can change it from another thread.
            lock (_lock) { on = _verbose; }
            if (on) Write("VERBOSE", message);
        }

        /// <summary>Start a Stopwatch. Caller should pair with VerboseEnd in a try/finally.</summary>
        public static Stopwatch VerboseStart(string operation)
        {
            Verbose($"→ {operation}");
            return Stopwatch.StartNew();
        }

        /// <summary>Logs millisecond duration + ok/fail for the matching VerboseStart.</summary>
        public static void VerboseEnd(Stopwatch sw, string operation, bool ok, int? count = null)
        {
            sw.Stop();
            var status = ok ? "ok" : "fail";
            var countStr = count.HasValue ? $" rows={count.Value}" : "";
            Verbose($"← {operation} {status}{countStr} {sw.ElapsedMilliseconds}ms");
        }

        // ── Internals ────────────────────────────────────────────────────

        private static void Write(string level, string message)
        {
            try
            {
                // The path lookup, roll and append all happen under one lock, so two threads
                // cannot both move the same file or interleave partial lines.
                lock (_lock)
                {
                    // Write uses the same directory that EffectiveLogDir reports, including the
                    // registry path when only the registry value is set.
                    var dir = EffectiveLogDir;
                    // The date comes from local time at each write, so the first entry after
                    // midnight starts a new daily file without any restart.
                    var datePart = $"lordalin_{DateTime.Now:yyyy-MM-dd}";
                    var path = Path.Combine(dir, datePart + ".log");

                    Directory.CreateDirectory(dir);

                    // Roll if current file is over size threshold
                    if (File.Exists(path) && new FileInfo(path).Length >= RollSizeBytes)
                    {
                        // Tries the suffixes .1, .2, ... in turn and takes the first one that is
                        // not in use, so an earlier rolled file is never overwritten. If .1 and .2
                        // already exist, the current file is moved to lordalin_YYYY-MM-DD.3.log.
                        var n = 1;
                        string rolled;
                        do
                        {
                            rolled = Path.Combine(dir, $"{datePart}.{n}.log");
                            n++;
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
                // Logging must never break the application
            }
        }
    }
}
