using System;
using System.IO;
using PdfSharp.Fonts;

namespace Lordalin.Helpers
{
    /// <summary>
    /// PDFsharp's fallback font resolver. PDFsharp 6.2 reads fonts only from the Windows font
    /// folder, so off Windows it finds none: there "Arial" is drawn with Liberation Sans and
    /// "Courier New" with Liberation Mono (Debian's fonts-liberation, metric-compatible, so lines
    /// wrap and pages break as with the Windows fonts).
    /// </summary>
    internal sealed class PdfFontResolver : IFontResolver
    {
        private const string FontDir = "/usr/share/fonts/truetype/liberation";

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            string family = familyName.StartsWith("Courier", StringComparison.OrdinalIgnoreCase) ? "LiberationMono" : "LiberationSans";
            string face = family + (bold && italic ? "-BoldItalic" : bold ? "-Bold" : italic ? "-Italic" : "-Regular");
            return File.Exists(Path.Combine(FontDir, face + ".ttf")) ? new FontResolverInfo(face) : null;
        }

        public byte[]? GetFont(string faceName) => File.ReadAllBytes(Path.Combine(FontDir, faceName + ".ttf"));
    }
}
