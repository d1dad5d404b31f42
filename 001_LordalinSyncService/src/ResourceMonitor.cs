using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Lordalin.SyncService;

/// <summary>
/// Samples this machine's free CPU and free physical memory, in percent, for the
/// <see cref="SyncWorker"/> throttle gate. Windows: the "% Processor Time" counter and
/// GlobalMemoryStatusEx; elsewhere: /proc/stat and /proc/meminfo.
/// </summary>
public class ResourceMonitor
{
    private static readonly bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    private readonly object _gate = new();
    private PerformanceCounter? _cpu;
    private long _lastIdle = -1, _lastTotal = -1;

    public virtual float SampleCpuFreePct()
    {
        lock (_gate)
        {
            if (IsWindows)
            {
                if (_cpu is null)
                {
                    // The first NextValue of a rate counter is always 0; prime it over a short interval.
                    _cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                    _cpu.NextValue();
                    Thread.Sleep(500);
                }
                return Clamp(100f - _cpu.NextValue());
            }
            if (_lastTotal < 0)
            {
                ReadProcStat(out _lastIdle, out _lastTotal);
                Thread.Sleep(500);
            }
            ReadProcStat(out var idle, out var total);
            long dIdle = idle - _lastIdle, dTotal = total - _lastTotal;
            _lastIdle = idle; _lastTotal = total;
            return dTotal <= 0 ? 100f : Clamp(100f * dIdle / dTotal);
        }
    }

    public virtual float SampleMemoryFreePct()
    {
        if (IsWindows)
        {
            var st = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            return GlobalMemoryStatusEx(ref st) && st.ullTotalPhys > 0 ? Clamp(100f * st.ullAvailPhys / st.ullTotalPhys) : 100f;
        }
        long total = 0, avail = 0;
        foreach (var line in File.ReadAllLines("/proc/meminfo"))
        {
            if (line.StartsWith("MemTotal:", StringComparison.Ordinal)) total = KiB(line);
            else if (line.StartsWith("MemAvailable:", StringComparison.Ordinal)) avail = KiB(line);
        }
        return total > 0 ? Clamp(100f * avail / total) : 100f;
    }

    /// <summary>First line of /proc/stat: "cpu user nice system idle iowait irq softirq steal ..."; idle counts idle + iowait.</summary>
    private static void ReadProcStat(out long idle, out long total)
    {
        var f = File.ReadLines("/proc/stat").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var v = f.Skip(1).Take(8).Select(long.Parse).ToArray();
        total = v.Sum();
        idle = v[3] + (v.Length > 4 ? v[4] : 0);
    }

    private static long KiB(string line) => long.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);

    private static float Clamp(float pct) => Math.Max(0f, Math.Min(100f, pct));

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);
}
