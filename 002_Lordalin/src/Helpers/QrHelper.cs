/*
 * Turns a string into a QR code image. The text's UTF-8 bytes are packed into a byte-mode bit
 * stream, split into blocks that each get Reed–Solomon check bytes, interleaved, and laid into a
 * module grid around the fixed finder, alignment and timing patterns. The GF(2^8) tables built in
 * the static constructor back every Reed–Solomon step, and the per-version tables give codeword
 * counts, block layout and alignment centres for versions 1 to 12. A parallel grid marks reserved
 * function cells so data placement and masking skip them. All eight masks are scored and the
 * lowest-penalty one is kept, then format and version bits are written and the grid is drawn as
 * black squares on a white bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace Lordalin.Helpers
{
    /// <summary>
    /// Pure-C# QR Code Model 2 encoder — byte mode, ECC level M, lowest-penalty mask, versions 1-12.
    /// Produces a System.Drawing.Bitmap that can be assigned to PictureBox.Image.
    /// </summary>
    internal static class QrHelper
    {
        // ── Lookup tables ─────────────────────────────────────────────────────────
        private static readonly int[] TotalCw = { 0, 26, 44, 70, 100, 134, 172, 196, 242, 292, 346, 404, 466 };
        /// <summary>
        /// Indexed by version: cpb is the check-byte count per block and bpS the number of blocks;
        /// entry 0 only pads the table so the version can index it directly.
        /// </summary>
        private static readonly (int cpb, int bpS)[] BlkM =
        {
            (0,0),(10,1),(16,1),(26,1),(18,2),(24,2),(16,4),(18,4),(22,4),(22,5),(26,5),(30,5),(22,8)
        };
        /// <summary>
        /// Alignment centre coordinates per version; every pairing of two entries is a candidate
        /// centre, and version 1 has none.
        /// </summary>
        private static readonly int[][] AlignPos =
        {
            null,
            Array.Empty<int>(), new[]{6,18}, new[]{6,22}, new[]{6,26}, new[]{6,30},
            new[]{6,34}, new[]{6,22,38}, new[]{6,24,42}, new[]{6,26,46},
            new[]{6,28,50}, new[]{6,30,54}, new[]{6,32,58}
        };

        // Galois field GF(2^8) with primitive polynomial x^8+x^4+x^3+x^2+1 (0x11D)
        private static readonly byte[] GfExp = new byte[512];
        /// <summary>
        /// GfLog[x] is the power i with GfExp[i] == x; zero has no logarithm, which is why GfMul
        /// tests for zero before looking one up.
        /// </summary>
        private static readonly byte[] GfLog = new byte[256];
        static QrHelper()
        {
            int x = 1;
            // Each step multiplies x by 2 and, when bit 8 becomes set, reduces by XOR with 0x11D,
            // so x walks through the nonzero field elements.
            for (int i = 0; i < 255; i++) { GfExp[i] = (byte)x; GfLog[x] = (byte)i; x <<= 1; if ((x & 0x100) != 0) x ^= 0x11D; }
            // The second half repeats the 255-entry cycle, so GfExp[i] equals GfExp[i % 255] for
            // any index below 510.
            for (int i = 255; i < 512; i++) GfExp[i] = GfExp[i - 255];
        }

        /// <summary>
        /// Multiplies by adding logarithms mod 255; for example GfMul(2, 2) gives GfExp[1 + 1] = 4.
        /// </summary>
        private static byte GfMul(int a, int b) => a == 0 || b == 0 ? (byte)0 : GfExp[(GfLog[a & 0xFF] + GfLog[b & 0xFF]) % 255];

        /// <summary>
        /// Builds the product of (x − 2^i) for i = 0..degree−1, storing coefficients highest power
        /// first with the leading 1 left implicit, so degree bytes describe a polynomial of that
        /// degree.
        /// </summary>
        private static byte[] RsDivisor(int degree)
        {
            var d = new byte[degree];
            d[degree - 1] = 1;
            int root = 1;
            for (int i = 0; i < degree; i++)
            {
                // Multiplies the running polynomial by (x − root): each coefficient is scaled by
                // root and the next one XORed in, since addition and subtraction are both XOR in
                // this field.
                for (int j = 0; j < degree; j++)
                {
                    d[j] = GfMul(d[j], root);
                    if (j + 1 < degree) d[j] ^= d[j + 1];
                }
                root = GfMul(root, 2);
            }
            return d;
        }

        /// <summary>
        /// Long division of data by the divisor: each input byte XOR the leading remainder byte
        /// gives the factor, the remainder shifts left one place, and factor times divisor is XORed
        /// in. The div.Length bytes left over are the block's check bytes.
        /// </summary>
        private static byte[] RsRemainder(byte[] data, byte[] div)
        {
            var rem = new byte[div.Length];
            foreach (byte b in data)
            {
                byte f = (byte)(b ^ rem[0]);
                Array.Copy(rem, 1, rem, 0, rem.Length - 1);
                rem[rem.Length - 1] = 0;
                for (int i = 0; i < div.Length; i++) rem[i] ^= GfMul(div[i], f);
            }
            return rem;
        }

        // ── Public API ────────────────────────────────────────────────────────────

        /// <summary>
        /// Encode <paramref name="text"/> as a UTF-8 QR code and return a bitmap.
        /// </summary>
        /// <param name="moduleSize">Pixel width of each module (cell).</param>
        /// <param name="border">Quiet-zone width in modules (standard = 4).</param>
        public static Bitmap GenerateQrBitmap(string text, int moduleSize = 5, int border = 4)
        {
            // An empty string still encodes, as a version-1 symbol with a zero length field.
            var raw   = Encoding.UTF8.GetBytes(text);
            var mod   = Encode(raw);
            int n     = mod.GetLength(0);
            // With the defaults, a 21-module version-1 symbol gives (21 + 8) × 5 = 145 pixels per
            // side.
            int total = (n + border * 2) * moduleSize;
            // The bitmap goes to the caller, who owns and must dispose it; only the Graphics is
            // released here.
            var bmp   = new Bitmap(total, total);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.White);
            var black = System.Drawing.Brushes.Black;
            for (int r = 0; r < n; r++)
                for (int c = 0; c < n; c++)
                    if (mod[r, c])
                        g.FillRectangle(black, (c + border) * moduleSize, (r + border) * moduleSize, moduleSize, moduleSize);
            return bmp;
        }

        // ── Core encoder ──────────────────────────────────────────────────────────
        private static int DataCw(int v) => TotalCw[v] - BlkM[v].cpb * BlkM[v].bpS;

        /// <summary>
        /// Order matters: patterns and reservations must fill func before PlaceData, which writes
        /// only where func is false, and masking uses the same grid to leave patterns untouched.
        /// </summary>
        private static bool[,] Encode(byte[] data)
        {
            // 1. Pick smallest version
            int ver = 1;
            for (; ver <= 12; ver++)
            {
                // Header bits are a 4-bit mode indicator plus the length field, 8 bits up to
                // version 9 and 16 from version 10.
                int cci = 4 + (ver < 10 ? 8 : 16);
                // Example: version 1 has 26 − 10 = 16 data codewords, so (128 − 12) / 8 = 14 bytes
                // fit; a 15-byte input moves on to version 2.
                if (data.Length <= (DataCw(ver) * 8 - cci) / 8) break;
            }
            // ver reaches 13 only when the loop ran out without finding a version that fits.
            if (ver > 12) throw new InvalidOperationException($"Input too long ({data.Length} bytes) for supported QR versions.");

            // totalCw receives DataCw's count, which excludes check bytes.
            int   totalCw = DataCw(ver);
            var (cpb, bpS) = BlkM[ver];
            int   numG    = bpS;

            // 2. Build data bit-stream
            var bits = new List<bool>();
            // Appends the low len bits of val, most significant first.
            void Append(int val, int len) { for (int i = len - 1; i >= 0; i--) bits.Add(((val >> i) & 1) == 1); }
            Append(4, 4);
            Append(data.Length, ver < 10 ? 8 : 16);
            foreach (byte b in data) Append(b, 8);

            int cap = totalCw * 8;
            // Up to four zero terminator bits, cut short when capacity is already reached.
            for (int i = 0; i < 4 && bits.Count < cap; i++) bits.Add(false);
            while (bits.Count % 8 != 0) bits.Add(false);
            byte[] pads = { 0xEC, 0x11 };
            // Example: one byte at version 1 makes 4 + 8 + 8 + 4 = 24 bits, then 13 alternating
            // pad bytes reach the 128-bit capacity.
            for (int i = 0; bits.Count < cap; i++) Append(pads[i % 2], 8);

            var cw = new byte[totalCw];
            for (int i = 0; i < totalCw; i++)
                for (int j = 0; j < 8; j++)
                    if (bits[i * 8 + j]) cw[i] |= (byte)(1 << (7 - j));

            // 3. Blocks + Reed-Solomon
            int   shortLen   = totalCw / numG;
            // When the count doesn't divide evenly, the last longBlocks blocks take one extra
            // byte. Version 12 has 466 − 22 × 8 = 290 data codewords over 8 blocks: six of 36 and
            // two of 37.
            int   longBlocks = totalCw % numG;
            var   dBlocks    = new List<byte[]>();
            var   eBlocks    = new List<byte[]>();
            // One divisor serves every block because each gets exactly cpb check bytes.
            var   div        = RsDivisor(cpb);
            int   off        = 0;
            for (int g = 0; g < numG; g++)
            {
                int bLen = shortLen + (g >= numG - longBlocks ? 1 : 0);
                var bl   = cw.AsSpan(off, bLen).ToArray();
                off += bLen;
                dBlocks.Add(bl);
                eBlocks.Add(RsRemainder(bl, div));
            }

            // 4. Interleave
            var final = new List<byte>();
            // Runs to shortLen inclusive so the long blocks' extra byte comes last; the length
            // check skips short blocks in that final round.
            for (int i = 0; i < shortLen + 1; i++)
                foreach (var bl in dBlocks)
                    if (i < bl.Length) final.Add(bl[i]);
            for (int i = 0; i < cpb; i++)
                foreach (var ec in eBlocks) final.Add(ec[i]);

            // 5. Matrix
            int sz = ver * 4 + 17;
            var mat = new bool[sz, sz];
            var func = new bool[sz, sz];
            // Finders sit at the top-left, top-right and bottom-left corners.
            DrawFinder(mat, func, 0,      0,      sz);
            DrawFinder(mat, func, 0,      sz - 7, sz);
            DrawFinder(mat, func, sz - 7, 0,      sz);
            var ap = AlignPos[ver];
            foreach (int ar in ap)
                foreach (int ac in ap)
                {
                    // Centres overlapping a finder are skipped; for version 2 (size 25, positions
                    // 6 and 18) only (18, 18) is drawn.
                    if (ar <= 8 && ac <= 8) continue;
                    if (ar <= 8 && ac >= sz - 8) continue;
                    if (ar >= sz - 8 && ac <= 8) continue;
                    DrawAlign(mat, func, ar, ac);
                }
            DrawTiming(mat, func, sz);
            // Reserves format cells now so PlaceData avoids them; their values are written only
            // after masking.
            for (int i = 0; i <= 8; i++) { func[i, 8] = true; func[8, i] = true; }
            for (int i = sz - 7; i < sz; i++) func[i, 8] = true;
            for (int i = sz - 8; i < sz; i++) func[8, i] = true;
            func[sz - 8, 8] = true;
            if (ver >= 7)
                for (int i = 0; i < 18; i++)
                {
                    // From version 7, two 6×3 areas beside the top-right and bottom-left finders
                    // are reserved for version information.
                    func[i / 3, sz - 11 + i % 3] = true;
                    func[sz - 11 + i % 3, i / 3] = true;
                }

            // 7. Data placement
            PlaceData(mat, func, final, sz);

            // 8. Masking — pick best (lowest penalty) then recommit
            int bestMask = 0, bestPen = int.MaxValue;
            for (int m = 0; m < 8; m++)
            {
                // Each trial is scored before format and version bits are written, so those
                // reserved cells are still unset.
                int pen = Penalty(Masked(mat, func, m, sz), sz);
                if (pen < bestPen) { bestPen = pen; bestMask = m; }
            }

            // The winning mask is reapplied to the unmasked grid to build the returned matrix.
            var fin = Masked(mat, func, bestMask, sz);
            WriteFormat(fin, func, bestMask, sz);
            if (ver >= 7) WriteVersionInfo(fin, func, ver, sz);
            return fin;
        }

        // ── Matrix helpers ────────────────────────────────────────────────────────
        private static void DrawFinder(bool[,] m, bool[,] f, int row, int col, int sz)
        {
            // Covers the 7×7 pattern plus a one-module light border, dropping border cells outside
            // the grid; dark cells are the outer ring and the 3×3 centre.
            for (int r = -1; r <= 7; r++)
                for (int c = -1; c <= 7; c++)
                {
                    int rr = row + r, cc = col + c;
                    if (rr < 0 || rr >= sz || cc < 0 || cc >= sz) continue;
                    bool dark = r >= 0 && r <= 6 && c >= 0 && c <= 6 &&
                                (r == 0 || r == 6 || c == 0 || c == 6 || (r >= 2 && r <= 4 && c >= 2 && c <= 4));
                    m[rr, cc] = dark; f[rr, cc] = true;
                }
        }

        private static void DrawAlign(bool[,] m, bool[,] f, int row, int col)
        {
            for (int r = -2; r <= 2; r++)
                for (int c = -2; c <= 2; c++)
                {
                    bool dark = Math.Abs(r) == 2 || Math.Abs(c) == 2 || (r == 0 && c == 0);
                    m[row + r, col + c] = dark; f[row + r, col + c] = true;
                }
        }

        private static void DrawTiming(bool[,] m, bool[,] f, int sz)
        {
            // Alternates along row 6 and column 6 between the finders, dark at even indexes.
            for (int i = 8; i < sz - 8; i++)
            {
                bool d = i % 2 == 0;
                m[6, i] = d; f[6, i] = true;
                m[i, 6] = d; f[i, 6] = true;
            }
        }

        /// <summary>
        /// Walks two-column strips from the right edge, alternating direction and filling the right
        /// column of each pair first, skipping function cells. Cells left after the last bit stay
        /// light.
        /// </summary>
        private static void PlaceData(bool[,] m, bool[,] f, List<byte> cw, int sz)
        {
            int bi = 0, bits = cw.Count * 8;
            for (int right = sz - 1; right >= 1; right -= 2)
            {
                // Column 6 is the vertical timing line, so every strip to its left shifts over by
                // one.
                if (right == 6) right = 5;
                for (int vert = 0; vert < sz; vert++)
                    for (int j = 0; j < 2; j++)
                    {
                        int c    = right - j;
                        // At size 21 the first strip (right 20) gives (21 & 2) == 0 and runs
                        // bottom to top; the next (right 18) gives 2 and runs top to bottom.
                        int row  = ((right + 1) & 2) == 0 ? sz - 1 - vert : vert;
                        if (f[row, c] || bi >= bits) continue;
                        // Reads bit bi of the codeword list, each byte's most significant bit
                        // first.
                        m[row, c] = ((cw[bi >> 3] >> (7 - (bi & 7))) & 1) == 1;
                        bi++;
                    }
            }
        }

        /// <summary>
        /// Returns a new grid and leaves the input unmasked, so every mask is tried from the same
        /// start.
        /// </summary>
        private static bool[,] Masked(bool[,] m, bool[,] f, int mask, int sz)
        {
            var res = new bool[sz, sz];
            for (int r = 0; r < sz; r++)
                for (int c = 0; c < sz; c++)
                {
                    // Function cells never flip; a data cell flips where the chosen mask's
                    // row/column formula holds.
                    bool invert = !f[r, c] && mask switch
                    {
                        0 => (r + c) % 2 == 0,
                        1 => r % 2 == 0,
                        2 => c % 3 == 0,
                        3 => (r + c) % 3 == 0,
                        4 => (r / 2 + c / 3) % 2 == 0,
                        5 => (r * c % 2 + r * c % 3) == 0,
                        6 => (r * c % 2 + r * c % 3) % 2 == 0,
                        7 => ((r + c) % 2 + r * c % 3) % 2 == 0,
                        _ => false
                    };
                    res[r, c] = m[r, c] ^ invert;
                }
            return res;
        }

        private static void WriteFormat(bool[,] m, bool[,] f, int mask, int sz)
        {
            // With the ECC bits zero, the 5-bit format value equals the mask number.
            int data = mask;  // ECC-M = 00
            int rem  = data;
            // Shifts in a 10-bit polynomial remainder after the 5 data bits, then XORs a fixed
            // constant; for mask 0 the 15-bit word is that constant itself.
            for (int i = 0; i < 10; i++) rem = (rem << 1) ^ ((rem >> 9) * 0x537);
            int bits = ((data << 10) | rem) ^ 0x5412;

            void S(int r, int c, bool d) { m[r, c] = d; f[r, c] = true; }
            bool B(int i) => ((bits >> i) & 1) == 1;

            // First copy runs down column 8 and along row 8 around the top-left finder, stepping
            // over the timing cells at index 6.
            for (int i = 0; i <= 5; i++) { S(i, 8,  B(i));  S(8, 5 - i, B(i + 9)); }
            S(7, 8, B(6)); S(8, 8, B(7)); S(8, 7, B(8));
            // Second copy: bits 0–7 along row 8 at the right edge, bits 8–14 down column 8 at the
            // bottom.
            for (int i = 0; i < 8; i++) S(8, sz - 1 - i,      B(i));
            for (int i = 8; i < 15; i++) S(sz - 15 + i, 8,    B(i));
            S(sz - 8, 8, true);
        }

        private static void WriteVersionInfo(bool[,] m, bool[,] f, int ver, int sz)
        {
            // Same division scheme with a 12-bit remainder, giving an 18-bit word with the version
            // in its top 6 bits.
            int rem = ver;
            for (int i = 0; i < 12; i++) rem = (rem << 1) ^ ((rem >> 11) * 0x1F25);
            int bits = (ver << 12) | rem;
            for (int i = 0; i < 18; i++)
            {
                bool b = ((bits >> i) & 1) == 1;
                // Bit i goes to row i / 3, column sz − 11 + i % 3, and the transposed cell
                // receives the same bit.
                int r  = i / 3, c = sz - 11 + i % 3;
                m[r, c] = b; f[r, c] = true;
                m[c, r] = b; f[c, r] = true;
            }
        }

        /// <summary>
        /// Adds four terms over the whole grid; the lowest total wins.
        /// </summary>
        private static int Penalty(bool[,] m, int sz)
        {
            int p = 0;
            // N1: horizontal runs
            for (int r = 0; r < sz; r++)
            {
                int run = 1;
                for (int c = 1; c < sz; c++)
                {
                    // A run of five equal cells adds 3 and each further cell 1, so a run of seven
                    // costs 5.
                    if (m[r, c] == m[r, c - 1]) { if (++run == 5) p += 3; else if (run > 5) p++; }
                    else run = 1;
                }
            }
            // N1: vertical runs
            for (int c = 0; c < sz; c++)
            {
                int run = 1;
                for (int r = 1; r < sz; r++)
                {
                    if (m[r, c] == m[r - 1, c]) { if (++run == 5) p += 3; else if (run > 5) p++; }
                    else run = 1;
                }
            }
            // N2: 2×2 blocks
            for (int r = 0; r < sz - 1; r++)
                for (int c = 0; c < sz - 1; c++)
                    if (m[r, c] == m[r + 1, c] && m[r, c] == m[r, c + 1] && m[r, c] == m[r + 1, c + 1]) p += 3;
            // N3: finder-like patterns
            var pA = new[] { true,false,true,true,true,false,true,false,false,false,false };
            // Both 11-cell sequences hold a dark 1:1:3:1:1 pattern with four light cells on one
            // side; each match, horizontal or vertical, adds 40.
            var pB = new[] { false,false,false,false,true,false,true,true,true,false,true };
            for (int r = 0; r < sz; r++)
                for (int c = 0; c + 11 <= sz; c++)
                {
                    bool hA = true, hB = true;
                    for (int k = 0; k < 11 && (hA || hB); k++)
                    { if (m[r, c + k] != pA[k]) hA = false; if (m[r, c + k] != pB[k]) hB = false; }
                    if (hA) p += 40; if (hB) p += 40;
                }
            for (int c = 0; c < sz; c++)
                for (int r = 0; r + 11 <= sz; r++)
                {
                    bool hA = true, hB = true;
                    for (int k = 0; k < 11 && (hA || hB); k++)
                    { if (m[r + k, c] != pA[k]) hA = false; if (m[r + k, c] != pB[k]) hB = false; }
                    if (hA) p += 40; if (hB) p += 40;
                }
            // N4: dark module ratio
            int dark = 0;
            for (int r = 0; r < sz; r++) for (int c = 0; c < sz; c++) if (m[r, c]) dark++;
            // The dark percentage is rounded down to a multiple of 5; at 57 % dark, frac is 55 and
            // the term is min(5, 10) × 2 = 10.
            int frac = dark * 100 / (sz * sz) / 5 * 5;
            p += Math.Min(Math.Abs(frac - 50), Math.Abs(frac + 5 - 50)) * 2;
            return p;
        }
    }
}
