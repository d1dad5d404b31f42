using System;

namespace Lordalin.Helpers
{
    /// <summary>Display forms of values shown in the console's lists and labels.</summary>
    public static class DisplayHelpers
    {
        /// <summary>
        /// A CA as it is shown: the CA name of a config string ("server\CA name" → "CA name");
        /// a value without a backslash is shown as it is.
        /// </summary>
        public static string ShortenCaDisplay(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";
            int bs = v.LastIndexOf('\\');
            return bs >= 0 && bs < v.Length - 1 ? v.Substring(bs + 1) : v;
        }
    }
}
