using System;
using System.Text;

namespace Lordalin.Helpers
{
    /// <summary>Small text helpers of the console UI.</summary>
    public static class UiHelpers
    {
        /// <summary>Replaces every occurrence of <paramref name="s"/> in <paramref name="v"/>, ignoring case.</summary>
        public static string ReplaceIgnoreCase(string v, string s, string r)
        {
            if (string.IsNullOrEmpty(v) || string.IsNullOrEmpty(s)) return v ?? "";
            var sb = new StringBuilder(v.Length);
            int pos = 0;
            int hit;
            while ((hit = v.IndexOf(s, pos, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                sb.Append(v, pos, hit - pos).Append(r);
                pos = hit + s.Length;
            }
            return sb.Append(v, pos, v.Length - pos).ToString();
        }
    }
}
