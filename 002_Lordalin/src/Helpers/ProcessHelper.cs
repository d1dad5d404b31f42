using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Lordalin.Helpers
{
    public static class ProcessHelper
    {
        /// <summary>
        /// Always uses a 20 second timeout and no cancellation token, so a hung certutil returns
        /// the timeout line rather than blocking.
        /// </summary>
        public static (int ExitCode, string[] Output) RunCertutil(params string[] args)
        {
            return RunProcess("certutil", args, timeoutMs: 20000);
        }

        public static (int ExitCode, string[] Output) RunProcess(
            string exe, string[] args, int timeoutMs = 30000, CancellationToken ct = default)
        {
            // Short names are resolved against the system directory before start, so the inherited
            // PATH does not decide which executable runs.
            var psi = new ProcessStartInfo(ResolveExe(exe))
            {
                UseShellExecute        = false,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                CreateNoWindow         = true,
                WorkingDirectory       = SafeWorkingDir()
            };
            // ArgumentList quotes each entry separately, so arguments with spaces need no manual
            // quoting.
            // Mono splits the command line by shell rules, where a lone backslash escapes the next character.
            foreach (var a in args) psi.ArgumentList.Add(Environment.OSVersion.Platform == PlatformID.Win32NT ? a : a.Replace("\\", "\\\\"));

            using var proc = new Process { StartInfo = psi };
            proc.Start();

            // Read stdout and stderr asynchronously to avoid deadlock
            var outTask = proc.StandardOutput.ReadToEndAsync();
            var errTask = proc.StandardError.ReadToEndAsync();

            // Cancellation kills the whole process tree; the empty catch covers a process that has
            // already exited.
            using var ctReg = ct.Register(() => { try { proc.Kill(true); } catch { } });

            // On timeout the exit code is -1 and the output is a single message line, so callers
            // cannot tell it from a tool that itself returned -1.
            if (!proc.WaitForExit(timeoutMs))
            {
                try { proc.Kill(true); } catch { }
                return (-1, new[] { $"Process '{exe}' timed out after {timeoutMs / 1000} seconds." });
            }
            // Only reached after the process exited; cancellation surfaces here as
            // OperationCanceledException instead of a result.
            ct.ThrowIfCancellationRequested();

            var stdout = outTask.GetAwaiter().GetResult();
            var stderr = errTask.GetAwaiter().GetResult();
            // Splitting on both '\r' and '\n' turns each CRLF into an empty entry, so Output
            // contains blank lines between real ones.
            var combined = (stdout + "\n" + stderr).Split(new[] { '\r', '\n' });
            return (proc.ExitCode, combined);
        }

        // ProcessStartInfo.WorkingDirectory defaults to the current directory if not set.
        // Pin the working directory to a path we know exists and is readable:
        // TEMP > system32 > exe dir.
        private static string SafeWorkingDir()
        {
            try
            {
                var t = Path.GetTempPath();
                if (!string.IsNullOrEmpty(t) && Directory.Exists(t)) return t;
            }
            catch { }
            try
            {
                var sys = Environment.SystemDirectory;
                if (!string.IsNullOrEmpty(sys) && Directory.Exists(sys)) return sys;
            }
            catch { }
            try
            {
                var bdir = AppContext.BaseDirectory;
                if (!string.IsNullOrEmpty(bdir) && Directory.Exists(bdir)) return bdir;
            }
            catch { }
            // An empty string leaves the working directory unset, so the child falls back to the
            // current directory.
            return "";
        }

        // Resolve short process names (e.g. "certutil") to a full path under
        // the system directory when the input is not already an absolute path.
        // This avoids dependence on the inherited PATH.
        private static string ResolveExe(string exe)
        {
            if (string.IsNullOrEmpty(exe)) return exe;
            try
            {
                // Rooted paths are passed through untouched, including ones that do not exist.
                if (Path.IsPathRooted(exe)) return exe;

                // Append .exe when it is missing.
                var name = exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe : exe + ".exe";
                var sys  = Environment.SystemDirectory;

                // PowerShell lives under WindowsPowerShell\v1.0 rather than
                // directly in the system directory.
                if (string.Equals(name, "powershell.exe", StringComparison.OrdinalIgnoreCase))
                {
                    var ps1 = Path.Combine(sys, "WindowsPowerShell", "v1.0", "powershell.exe");
                    if (File.Exists(ps1)) return ps1;
                }

                var candidate = Path.Combine(sys, name);
                if (File.Exists(candidate)) return candidate;
            }
            catch { }
            // If nothing under the system directory matches, the bare name is returned and normal
            // search rules apply.
            return exe;
        }
    }
}
