using System;
using System.Drawing;

namespace Lordalin.Helpers
{
    public static class ColorHelper
    {
        // CA cert: threshold-based (standard PKI: 30d critical, 90d warning)
        // Root CRL: linear gradient over 90 days (red→green)
        public static Color GetExpiryColor(double daysRemaining, bool isRootCrl = false)
        {
            if (isRootCrl)
            {
                var t = Math.Max(0.0, Math.Min(1.0, daysRemaining / 90.0));
                int r = (int)(255.0 * (1.0 - t));
                int g = (int)(180.0 * t);
                return Color.FromArgb(r, g, 0);
            }

            // Boundaries are inclusive: exactly 30 days is red and exactly 90 is amber.
            if (daysRemaining <= 30) return Color.FromArgb(220, 53, 53);
            if (daysRemaining <= 90) return Color.FromArgb(220, 170, 0);
            return Color.FromArgb(40, 160, 60);
        }
    }
}
