/*
 * Turns integer flag masks into readable text for the export, and maps severity labels to
 * six-digit hex RGB colour strings with no leading '#'. Each decoder tests a fixed set of bits,
 * collects a label for each set bit, and returns the hex value followed by the labels. The two
 * colour methods check the same keywords in the same order, so a given label gets matching strong
 * and faded shades.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Lordalin.Services;

public static partial class ExportService
{
#region ADCS Flag Decoders

    /// <summary>
    /// Bits with no entry here, such as 0x2 or 0x8000, add no label but still show in the hex part.
    /// For example, 0x00000030 gives "0x00000030  (Exportable Key, Strong Key Protection
    /// Required)".
    /// </summary>
    internal static string DecodePrivateKeyFlags(int flags)
    {
        var list = new System.Collections.Generic.List<string>();
        if ((flags & 0x00000001) != 0)
            list.Add("Require Private Key Archival (KRA)");
        if ((flags & 0x00000010) != 0)
            list.Add("Exportable Key");
        if ((flags & 0x00000020) != 0)
            list.Add("Strong Key Protection Required");
        if ((flags & 0x00000040) != 0)
            list.Add("Require Alternate Signature Algorithm");
        if ((flags & 0x00000080) != 0)
            list.Add("Require Same Key On Renewal");
        if ((flags & 0x00000100) != 0)
            list.Add("Use Legacy Provider");
        if ((flags & 0x00000200) != 0)
            list.Add("EK Trust On Use");
        if ((flags & 0x00000400) != 0)
            list.Add("EK Validate Cert");
        if ((flags & 0x00000800) != 0)
            list.Add("EK Validate Key");
        if ((flags & 0x00001000) != 0)
            list.Add("Attestation Preferred");
        if ((flags & 0x00002000) != 0)
            list.Add("Attestation Required");
        if ((flags & 0x00004000) != 0)
            list.Add("Attestation Without Policy");
        // This is the only bit tested above the 0x4000 range. Any other high bits fall through
        // without a label.
        if ((flags & 0x00200000) != 0)
            list.Add("Windows Hello Logon Key");
        // If no known bit is set, the text reads "(none)". This happens for zero, and also for a
        // mask like 0x2 that has only unlisted bits set.
        var decoded = list.Count == 0 ? "(none)" : string.Join(", ", list);
        // X8 pads to eight digits. A negative int prints its two's-complement form, so -1 becomes
        // "0xFFFFFFFF".
        return $"0x{flags:X8}  ({decoded})";
    }

    /// <summary>
    /// Bits 0x1 to 0x10 and 0x100 have no label here, so a value of 0x00000100 decodes to "(none)".
    /// </summary>
    internal static string DecodeGeneralFlags(int flags)
    {
        var list = new System.Collections.Generic.List<string>();
        if ((flags & 0x00000020) != 0)
            list.Add("Auto-Enrollment");
        if ((flags & 0x00000040) != 0)
            list.Add("Machine / Computer Template");
        if ((flags & 0x00000080) != 0)
            list.Add("Is CA");
        if ((flags & 0x00000200) != 0)
            list.Add("Add OCSP No-Check Extension");
        if ((flags & 0x00000400) != 0)
            list.Add("Enable Key Reuse On Keyset Full");
        if ((flags & 0x00000800) != 0)
            list.Add("No Revocation Info In Issued Certs");
        if ((flags & 0x00001000) != 0)
            list.Add("Include Symmetric Algorithms");
        if ((flags & 0x00010000) != 0)
            list.Add("Is Default");
        if ((flags & 0x00020000) != 0)
            list.Add("Is Modified");
        var decoded = list.Count == 0 ? "(none)" : string.Join(", ", list);
        return $"0x{flags:X8}  ({decoded})";
    }

#endregion

    /// <summary>
    /// Matches are case-insensitive substrings, and the first match wins. "Critical High" gives the
    /// Critical colour, and "Below target" gives the Low colour because it contains "low". A null
    /// label throws a NullReferenceException.
    /// </summary>
    private static string SeverityBarColor(string label)
    {
        if (label.Contains("Critical", StringComparison.OrdinalIgnoreCase))
            return "BB2020";
        if (label.Contains("High", StringComparison.OrdinalIgnoreCase))
            return "D46000";
        if (label.Contains("Moderate", StringComparison.OrdinalIgnoreCase))
            return "B88800";
        if (label.Contains("Low", StringComparison.OrdinalIgnoreCase))
            return "7A9400";
        if (label.Contains("Informational", StringComparison.OrdinalIgnoreCase))
            return "3388BB";
        if (label.Contains("Good", StringComparison.OrdinalIgnoreCase))
            return "1E9950";
        if (label.Contains("Risk Accepted", StringComparison.OrdinalIgnoreCase))
            return "6E8080";
        // A label that matches none of the keywords, including an empty one, gets neutral grey.
        return "888888";
    }

    /// <summary>
    /// Uses the same keyword order as SeverityBarColor, so each label gets a lighter version of the
    /// same hue.
    /// </summary>
    private static string SeverityBarColorFaded(string label)
    {
        if (label.Contains("Critical", StringComparison.OrdinalIgnoreCase))
            return "E8AAAA";
        if (label.Contains("High", StringComparison.OrdinalIgnoreCase))
            return "EEC799";
        if (label.Contains("Moderate", StringComparison.OrdinalIgnoreCase))
            return "E8D888";
        if (label.Contains("Low", StringComparison.OrdinalIgnoreCase))
            return "C8D888";
        if (label.Contains("Informational", StringComparison.OrdinalIgnoreCase))
            return "99BBCC";
        if (label.Contains("Good", StringComparison.OrdinalIgnoreCase))
            return "99CCAA";
        if (label.Contains("Risk Accepted", StringComparison.OrdinalIgnoreCase))
            return "AABBBB";
        // Unmatched labels get a lighter grey than the "888888" used in SeverityBarColor.
        return "BBBBBB";
    }
}
