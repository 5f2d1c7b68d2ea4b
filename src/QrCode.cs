/*
 * Builds a QR module matrix from a string. The text's UTF-8 bytes are packed into a byte-mode bit
 * stream and padded to the data capacity of the smallest version from 1 to 4 that fits.
 * Reed-Solomon check bytes are appended, and the result is laid into a square grid. Function
 * patterns (finders, timing lines, alignment pattern, dark module and format strips) are drawn
 * first and flagged in a parallel array, so the zigzag data path routes around them. All eight
 * masks are tried on copies and scored, and the lowest-scoring one is written to the returned
 * matrix.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TorveFen
{
    /// <summary>
    /// Tiny self-contained QR encoder (byte mode, versions 1-4, EC level L).
    /// Encode() never throws: it returns null when the data will not fit.
    /// </summary>
    public static class QrCode
    {
        // Reed-Solomon block tables for EC level L (versions 1-4 all have a single block).
        private static readonly int[] Total = { 0, 26, 44, 70, 100 };
        /// <summary>
        /// Both tables are indexed by version, with index 0 unused. Total[v] - Ecc[v] is the number
        /// of data codewords; for example, version 2 holds 44 - 10 = 34 data bytes.
        /// </summary>
        private static readonly int[] Ecc   = { 0, 7, 10, 15, 20 };
        /// <summary>
        /// Only one alignment pattern is drawn per version, centred on the diagonal at
        /// (AlignPos[v], AlignPos[v]). For version 2 that is 18, which is size - 7 with size 25.
        /// </summary>
        private static readonly int[] AlignPos = { 0, 0, 18, 22, 26 }; // center column/row for v2..v4

        /// <summary>
        /// Exp holds α^i for i from 0 to 511; the table is doubled so GfMul can index it with
        /// Log[a] + Log[b] (at most 508) without reducing mod 255. Log is its inverse for non-zero
        /// bytes, and Log[0] stays unused.
        /// </summary>
        private static readonly byte[] Exp = new byte[512];
        private static readonly byte[] Log = new byte[256];

        // ===================================================================
        //  ENCODE
        // ===================================================================

        /// <summary>
        /// Encode UTF-8 <paramref name="text"/> to a module matrix, true = dark. Returns null if
        /// the bytes will not fit in version 4 at EC level L (78 bytes) - caller must have a
        /// plain-text fallback for that, and this method never throws.
        /// </summary>
        public static bool[,] Encode(string text)
        {
            // A null text is encoded exactly like an empty string.
            byte[] data = Encoding.UTF8.GetBytes(text ?? "");

            int v = -1;
            // The 2 bytes kept back hold the 4-bit mode and 8-bit length header (12 bits, rounded
            // up). For example, 5 bytes fit version 1 because 26 - 7 - 2 = 17, and version 4 tops
            // out at 100 - 20 - 2 = 78 bytes.
            for (int t = 1; t <= 4; t++) if (data.Length <= Total[t] - Ecc[t] - 2) { v = t; break; }
            if (v < 0) return null;

            // Version 1 is 21 modules square, and each further version adds 4 modules to the side.
            int size = 17 + 4 * v;
            int dataCw = Total[v] - Ecc[v];

            var bits = new List<bool>();
            AddBits(bits, 4, 4);                  // byte mode
            // An 8-bit length field is enough, because the capacity check above caps the payload
            // at 78 bytes.
            AddBits(bits, data.Length, 8);
            foreach (byte b in data) AddBits(bits, b, 8);

            // Up to four zero terminator bits are added (fewer if capacity is nearly full), then
            // zeros to the next byte boundary. For "HELLO": 4 + 8 + 40 = 52 bits, plus 4
            // terminator bits makes 56 bits, which is 7 whole bytes.
            for (int k = 0; k < 4 && bits.Count < dataCw * 8; k++) bits.Add(false); // terminator
            while (bits.Count % 8 != 0) bits.Add(false);

            var stream = new List<byte>();
            for (int i = 0; i < bits.Count; i += 8)
            {
                int w = 0;
                for (int k = 0; k < 8; k++) if (bits[i + k]) w |= 1 << (7 - k);
                stream.Add((byte)w);
            }
            // The remaining data codewords alternate between the two QR pad bytes, starting with
            // 236. For "HELLO" at version 1, this adds 12 pad bytes, taking 7 bytes up to 19.
            bool pad = true;
            while (stream.Count < dataCw) { stream.Add(pad ? (byte)236 : (byte)17); pad = !pad; }

            // Versions 1-4 at level L each use a single block, so the codewords are just the data
            // followed by its check bytes, with no interleaving.
            byte[] ec = RsEncode(stream.ToArray(), Ecc[v]);
            var cw = new List<byte>(stream);
            cw.AddRange(ec);

            var m = new bool[size, size];
            // fun marks function-pattern modules. ZigzagPath skips them and WriteData never writes
            // them, so masking leaves the patterns intact.
            var fun = new bool[size, size];

            // The finders go top-left, top-right (column size - 7) and bottom-left (row size - 7).
            PlaceFinder(m, fun, 0, 0);
            PlaceFinder(m, fun, 0, size - 7);
            PlaceFinder(m, fun, size - 7, 0);
            for (int i = 0; i < size; i++)
            {
                // The finder areas are already flagged, so only the stretch between finders
                // receives the alternating timing pattern, dark on even indices.
                if (!fun[6, i]) { m[6, i] = (i % 2 == 0); fun[6, i] = true; } // timing row
                if (!fun[i, 6]) { m[i, 6] = (i % 2 == 0); fun[i, 6] = true; } // timing col
            }
            if (v >= 2) PlaceAlign(m, fun, AlignPos[v], AlignPos[v]);

            // The fixed dark module sits at row 4v + 9 in column 8; for version 1 that is row 13.
            m[4 * v + 9, 8] = true; fun[4 * v + 9, 8] = true; // dark module
            ReserveFormat(fun, size);

            var path = ZigzagPath(size, fun);

            // Pick the mask with the lowest penalty.
            int best = 0;
            long bestScore = long.MaxValue;
            for (int mask = 0; mask < 8; mask++)
            {
                // Each candidate mask works on a copy of the function-pattern-only matrix, so
                // masks never stack. The winning mask is then applied to m itself.
                var m2 = (bool[,])m.Clone();
                WriteData(m2, path, cw, mask);
                WriteFormat(m2, size, mask);
                long sc = Penalty(m2, size);
                if (sc < bestScore) { bestScore = sc; best = mask; }
            }
            WriteData(m, path, cw, best);
            WriteFormat(m, size, best);
            return m;
        }

        private static void AddBits(List<bool> bits, int val, int n)
        {
            // Appends the low n bits of val, most significant first; for example, AddBits(bits, 4,
            // 4) appends 0, 1, 0, 0.
            for (int i = n - 1; i >= 0; i--) bits.Add(((val >> i) & 1) != 0);
        }

        private static void PlaceFinder(bool[,] m, bool[,] fun, int r0, int c0)
        {
            int size = m.GetLength(0);
            // The loop covers the 7x7 finder plus a one-module light ring (offsets -1 and 7) that
            // acts as the separator, clipped at the matrix edge. Dark cells are the finder's outer
            // ring and its 3x3 centre.
            for (int dr = -1; dr <= 7; dr++)
                for (int dc = -1; dc <= 7; dc++)
                {
                    int r = r0 + dr, c = c0 + dc;
                    if (r < 0 || c < 0 || r >= size || c >= size) continue;
                    bool dark = (dr >= 0 && dr <= 6 && dc >= 0 && dc <= 6) &&
                                (dr == 0 || dr == 6 || dc == 0 || dc == 6 ||
                                 (dr >= 2 && dr <= 4 && dc >= 2 && dc <= 4));
                    m[r, c] = dark; fun[r, c] = true;
                }
        }

        private static void PlaceAlign(bool[,] m, bool[,] fun, int cr, int cc)
        {
            for (int dr = -2; dr <= 2; dr++)
                for (int dc = -2; dc <= 2; dc++)
                {
                    // Cells at Chebyshev distance 0 or 2 from the centre are dark and those at
                    // distance 1 are light, which gives the 5x5 ring-and-dot pattern.
                    bool dark = Math.Max(Math.Abs(dr), Math.Abs(dc)) != 1;
                    m[cr + dr, cc + dc] = dark; fun[cr + dr, cc + dc] = true;
                }
        }

        /// <summary>
        /// Reserve both format strips so WriteData lays the data stream around them instead of
        /// having it overwritten by the format bits afterwards.
        /// </summary>
        private static void ReserveFormat(bool[,] fun, int size)
        {
            // Index 6 is skipped because the timing row and column already occupy it.
            for (int i = 0; i <= 8; i++) { if (i != 6) { fun[8, i] = true; fun[i, 8] = true; } }
            fun[8, 8] = true; // shared corner
            for (int i = 0; i < 8; i++) { fun[8, size - 1 - i] = true; fun[size - 1 - i, 8] = true; }
        }

        private static List<int[]> ZigzagPath(int size, bool[,] fun)
        {
            var path = new List<int[]>();
            bool upward = true;
            // The path walks two-column strips from the right edge leftward, alternating upward
            // and downward. Within each row it visits the right column before the left.
            for (int right = size - 1; right > 0; right -= 2)
            {
                // After the jump to 5, the remaining strips are columns 5/4, 3/2 and 1/0.
                if (right == 6) right = 5; // vertical timing column is skipped, never encoded
                for (int v = 0; v < size; v++)
                {
                    int row = upward ? size - 1 - v : v;
                    for (int j = 0; j < 2; j++)
                    {
                        int col = right - j;
                        // Flagged function cells are left out, so the path's order is exactly the
                        // data-bit order.
                        if (!fun[row, col]) path.Add(new[] { row, col });
                    }
                }
                upward = !upward;
            }
            return path;
        }

        private static bool MaskAt(int mask, int r, int c)
        {
            switch (mask)
            {
                // These are the eight QR mask conditions. A true result flips the data bit at (r,
                // c).
                case 0: return (r + c) % 2 == 0;
                case 1: return r % 2 == 0;
                case 2: return c % 3 == 0;
                case 3: return (r + c) % 3 == 0;
                case 4: return (r / 2 + c / 3) % 2 == 0;
                case 5: return (r * c % 2) + (r * c % 3) == 0;
                case 6: return ((r * c % 2) + (r * c % 3)) % 2 == 0;
                default: return ((r + c) % 2 + r * c % 3) % 2 == 0;
            }
        }

        private static void WriteData(bool[,] m, List<int[]> path, List<byte> stream, int mask)
        {
            for (int i = 0; i < path.Count; i++)
            {
                bool bit = false;
                int byteIdx = i / 8;
                // Path cells beyond the last codeword get a zero bit, and the mask is still
                // applied to it.
                if (byteIdx < stream.Count)
                    bit = ((stream[byteIdx] >> (7 - (i % 8))) & 1) != 0;
                int r = path[i][0], c = path[i][1];
                m[r, c] = bit ^ MaskAt(mask, r, c);
            }
        }

        public static int FormatBits(int mask)
        {
            // The 5 data bits are the EC level (01 for L) followed by the 3 mask bits; for
            // example, mask 3 gives 01011 = 11.
            int data = (1 << 3) | mask; // EC level L is 01
            int rem = data << 10;
            // Polynomial division by the 11-bit format generator leaves a 10-bit BCH remainder,
            // which is appended to the 5 data bits. The final XOR applies the fixed format mask,
            // so the returned value is 15 bits.
            for (int i = 14; i >= 10; i--) if (((rem >> i) & 1) != 0) rem ^= 0x537 << (i - 10);
            return ((data << 10) | (rem & 0x3FF)) ^ 0x5412;
        }

        private static void WriteFormat(bool[,] m, int size, int mask)
        {
            int fb = FormatBits(mask);
            for (int i = 0; i < 15; i++)
            {
                // Bits are taken most significant first, and each is written twice. The first copy
                // goes around the top-left finder, stepping over index 6. The second is split
                // between column 8 at the bottom-left (i < 7) and row 8 at the top-right.
                bool bit = ((fb >> (14 - i)) & 1) != 0;
                if (i < 6) m[8, i] = bit;
                else if (i == 6) m[8, i + 1] = bit;
                else if (i == 7) m[8, 8] = bit;
                else if (i == 8) m[7, 8] = bit;
                else m[14 - i, 8] = bit;
                if (i < 7) m[size - 1 - i, 8] = bit;
                else m[8, size - 15 + i] = bit;
            }
        }

        private static long Penalty(bool[,] m, int size)
        {
            // Only two rules are scored. A run of five or more equal modules in a row or column
            // scores 3 plus 1 per module past five, so a run of 7 scores 5. Each 2x2 single-colour
            // block scores 3, with overlapping blocks counted separately. Lower totals are better.
            long s = 0;
            // Runs of 5+ same-color modules, rows and columns.
            for (int r = 0; r < size; r++)
            {
                int run = 1;
                // Letting c reach size sends the row's final run through the else branch, so a run
                // touching the edge is still scored.
                for (int c = 1; c <= size; c++)
                {
                    if (c < size && m[r, c] == m[r, c - 1]) run++;
                    else { if (run >= 5) s += 3 + (run - 5); run = 1; }
                }
            }
            for (int c = 0; c < size; c++)
            {
                int run = 1;
                for (int r = 1; r <= size; r++)
                {
                    if (r < size && m[r, c] == m[r - 1, c]) run++;
                    else { if (run >= 5) s += 3 + (run - 5); run = 1; }
                }
            }
            // 2x2 same-color blocks.
            for (int r = 0; r + 1 < size; r++)
                for (int c = 0; c + 1 < size; c++)
                    if (m[r, c] == m[r, c + 1] && m[r, c] == m[r + 1, c] && m[r, c] == m[r + 1, c + 1]) s += 3;
            return s;
        }

        // ===================================================================
        //  GF(256) REED-SOLOMON (polynomial 0x11D)
        // ===================================================================

        static QrCode()
        {
            int x = 1;
            // Generates successive powers of α = 2, reducing by the field polynomial whenever the
            // value leaves 8 bits.
            for (int i = 0; i < 255; i++) { Exp[i] = (byte)x; Log[x] = (byte)i; x <<= 1; if (x >= 256) x ^= 0x11D; }
            for (int i = 255; i < 512; i++) Exp[i] = Exp[i - 255];
        }

        private static byte GfMul(byte a, byte b)
        {
            // Zero has no logarithm, so it must be handled before the table lookup.
            if (a == 0 || b == 0) return 0;
            return Exp[Log[a] + Log[b]];
        }

        /// <summary>Reed-Solomon check bytes over <paramref name="data"/>, generator roots α^0..α^(ecLen-1).</summary>
        public static byte[] RsEncode(byte[] data, int ecLen)
        {
            // Builds the generator as the product of (x + α^i) for i below ecLen. gen[j] is the
            // coefficient of x^j, so the leading 1 sits at the end.
            byte[] gen = { 1 };
            for (int i = 0; i < ecLen; i++)
            {
                var next = new byte[gen.Length + 1];
                for (int j = 0; j < gen.Length; j++)
                {
                    next[j] ^= GfMul(gen[j], Exp[i]);
                    next[j + 1] ^= gen[j];
                }
                gen = next;
            }
            var r = new byte[ecLen];
            // Shift-register division. For each data byte, the byte XOR the top remainder byte
            // gives the feedback f; the remainder shifts one place, then f times the generator's
            // lower coefficients is folded in. r ends as the remainder, highest power first.
            foreach (byte b in data)
            {
                byte f = (byte)(b ^ r[0]);
                Array.Copy(r, 1, r, 0, ecLen - 1);
                r[ecLen - 1] = 0;
                if (f != 0)
                    for (int i = 0; i < ecLen; i++) r[i] ^= GfMul(gen[gen.Length - 2 - i], f);
            }
            return r;
        }

        /// <summary>
        /// data(x) evaluated at α^power over data||ec. A valid full codeword has every syndrome
        /// zero.
        /// </summary>
        public static byte Syndrome(byte[] full, int power)
        {
            byte s = 0;
            // Horner evaluation treats the first byte as the highest power, matching the order
            // RsEncode produces. Data followed by its check bytes therefore gives zero for every
            // power from 0 to ecLen - 1.
            foreach (byte b in full) s = (byte)(GfMul(s, Exp[power]) ^ b);
            return s;
        }
    }
}
