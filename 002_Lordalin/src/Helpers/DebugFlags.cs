using Microsoft.Win32;

namespace Lordalin.Helpers
{
    /// <summary>
    /// Чете debug флагове от HKLM\SOFTWARE\BrivaRia\Lordalin.
    /// Без зададен флаг поведението не се променя.
    /// </summary>
    public static class DebugFlags
    {
        private const string RegPath = @"SOFTWARE\BrivaRia\Lordalin";

        /// <summary>
        /// True при debug deploy (HKLM\SOFTWARE\BrivaRia\Lordalin\DebugMode ≠ 0).
        /// </summary>
        public static bool DebugMode
        {
            // Read from the registry on every access, with no caching, so changes apply without a
            // restart.
            get
            {
                try
                {
                    using var key = Registry.LocalMachine.OpenSubKey(RegPath);
                    // Only a DWORD (int) counts. A string value such as "1" reads as false.
                    return key?.GetValue("DebugMode") is int v && v != 0;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Admin-only force-reimport. Strict gated by DebugMode.
        /// </summary>
        public static bool AllowReimport => DebugMode;
    }
}
