namespace ArchiveTools.Shared.Processing.Imaging.Codecs
{

// The fax codes of ITU-T T.4 (Group 3, one- and two-dimensional) and T.6 (Group 4), over one
// byte a pixel, 1 = black.
internal static class CcittCodes
{
    // The terminating codes (runs 0 to 63), then the make-up codes (64 to 1728), as text.
    private static readonly string[] WhiteTerminating =
    [
        "00110101", "000111", "0111", "1000", "1011", "1100", "1110", "1111", "10011", "10100", "00111", "01000",
        "001000", "000011", "110100", "110101", "101010", "101011", "0100111", "0001100", "0001000", "0010111",
        "0000011", "0000100", "0101000", "0101011", "0010011", "0100100", "0011000", "00000010", "00000011",
        "00011010", "00011011", "00010010", "00010011", "00010100", "00010101", "00010110", "00010111", "00101000",
        "00101001", "00101010", "00101011", "00101100", "00101101", "00000100", "00000101", "00001010", "00001011",
        "01010010", "01010011", "01010100", "01010101", "00100100", "00100101", "01011000", "01011001", "01011010",
        "01011011", "01001010", "01001011", "00110010", "00110011", "00110100",
    ];

    /// <summary>
    /// Entry i names a run of (i + 1) × 64, from 64 to 1728.
    /// </summary>
    private static readonly string[] WhiteMakeUp =
    [
        "11011", "10010", "010111", "0110111", "00110110", "00110111", "01100100", "01100101", "01101000", "01100111",
        "011001100", "011001101", "011010010", "011010011", "011010100", "011010101", "011010110", "011010111",
        "011011000", "011011001", "011011010", "011011011", "010011000", "010011001", "010011010", "011000", "010011011",
    ];

    private static readonly string[] BlackTerminating =
    [
        "0000110111", "010", "11", "10", "011", "0011", "0010", "00011", "000101", "000100", "0000100", "0000101",
        "0000111", "00000100", "00000111", "000011000", "0000010111", "0000011000", "0000001000", "00001100111",
        "00001101000", "00001101100", "00000110111", "00000101000", "00000010111", "00000011000", "000011001010",
        "000011001011", "000011001100", "000011001101", "000001101000", "000001101001", "000001101010",
        "000001101011", "000011010010", "000011010011", "000011010100", "000011010101", "000011010110",
        "000011010111", "000001101100", "000001101101", "000011011010", "000011011011", "000001010100",
        "000001010101", "000001010110", "000001010111", "000001100100", "000001100101", "000001010010",
        "000001010011", "000000100100", "000000110111", "000000111000", "000000100111", "000000101000",
        "000001011000", "000001011001", "000000101011", "000000101100", "000001011010", "000001100110",
        "000001100111",
    ];

    private static readonly string[] BlackMakeUp =
    [
        "0000001111", "000011001000", "000011001001", "000001011011", "000000110011", "000000110100",
        "000000110101", "0000001101100", "0000001101101", "0000001001010", "0000001001011", "0000001001100",
        "0000001001101", "0000001110010", "0000001110011", "0000001110100", "0000001110101", "0000001110110",
        "0000001110111", "0000001010010", "0000001010011", "0000001010100", "0000001010101", "0000001011010",
        "0000001011011", "0000001100100", "0000001100101",
    ];

    // Runs of 1792 to 2560, the same for both colours.
    private static readonly string[] ExtendedMakeUp =
    [
        "00000001000", "00000001100", "00000001101", "000000010010", "000000010011", "000000010100",
        "000000010101", "000000010110", "000000010111", "000000011100", "000000011101", "000000011110",
        "000000011111",
    ];

    /// <summary>
    /// Eleven zeros and a one.
    /// </summary>
    public const string Eol = "000000000001";
    public const string Pass = "0001";
    public const string Horizontal = "001";

    // The vertical modes, for a1 - b1 from -3 to 3.
    public static readonly string[] Vertical = ["0000010", "000010", "010", "1", "011", "000011", "0000011"];

    // Each colour's codes: the run each names, keyed by its bits.
    public static readonly Dictionary<string, int>[] Runs = [Table(WhiteTerminating, WhiteMakeUp), Table(BlackTerminating, BlackMakeUp)];

    /// <summary>
    /// The decoder grows a code bit by bit and takes the first match, so it relies on no code in
    /// one colour's table being the start of another.
    /// </summary>
    private static Dictionary<string, int> Table(string[] terminating, string[] makeUp)
    {
        var table = new Dictionary<string, int>();
        for (int i = 0; i < terminating.Length; i++) table[terminating[i]] = i;
        for (int i = 0; i < makeUp.Length; i++) table[makeUp[i]] = (i + 1) * 64;
        // The extended make-up codes go into both colours' tables.
        for (int i = 0; i < ExtendedMakeUp.Length; i++) table[ExtendedMakeUp[i]] = 1792 + i * 64;
        return table;
    }

    /// <summary>The codes of one run in a colour (0 white, 1 black): make-up codes, then a terminating one.</summary>
    public static void PutRun(Bits bits, int colour, int run)
    {
        // Runs longer than this take 2560 at a time. E.g. 3000: 2560, then 440 = make-up 384 +
        // terminating 56.
        while (run >= 2560 + 64)
        {
            bits.Put(ExtendedMakeUp[^1]);
            run -= 2560;
        }
        // The make-up values are multiples of 64, so run % 64 is what the terminating code
        // carries.
        if (run >= 1792) { bits.Put(ExtendedMakeUp[(run - 1792) / 64]); run %= 64; }
        else if (run >= 64) { bits.Put((colour == 0 ? WhiteMakeUp : BlackMakeUp)[run / 64 - 1]); run %= 64; }
        bits.Put((colour == 0 ? WhiteTerminating : BlackTerminating)[run]);
    }

    /// <summary>The first place after <paramref name="from"/> where a line changes colour (the place before the line is white), or the width.</summary>
    public static int NextChange(byte[] line, int from, int width)
    {
        // Position 0 is compared with an imaginary white pixel, so from = −1 finds a line that
        // starts black.
        for (int i = from + 1; i < width; i++)
            if (line[i] != (i == 0 ? 0 : line[i - 1])) return i;
        return width;
    }

    /// <summary>b1 and b2: the reference line's first change after a0 to the colour other than a0's, and the change after it.</summary>
    public static (int B1, int B2) Below(byte[] reference, int a0, int colour, int width)
    {
        int b1 = NextChange(reference, a0, width);
        // b1 must change to the colour opposite a0's. A change to a0's own colour is passed over.
        if (b1 < width && reference[b1] == colour) b1 = NextChange(reference, b1, width);
        return (b1, b1 < width ? NextChange(reference, b1, width) : width);
    }

    /// <summary>Bits written high bit first.</summary>
    public sealed class Bits
    {
        private readonly List<byte> _bytes = [];
        private int _current, _used;

        public void Put(string code)
        {
            foreach (char c in code) Put(c == '1' ? 1 : 0);
        }

        public void Put(int bit)
        {
            _current = _current << 1 | bit;
            // Bits fill from the high end, and a byte is stored once 8 are in.
            if (++_used == 8) Flush();
        }

        /// <summary>Zeros up to the next byte.</summary>
        public void Align()
        {
            while (_used != 0) Put(0);
        }

        /// <summary>Zeros so that what is written next, of the given length, ends on a byte.</summary>
        public void AlignEnd(int length)
        {
            while ((_used + length) % 8 != 0) Put(0);
        }

        private void Flush()
        {
            _bytes.Add((byte)_current);
            _current = _used = 0;
        }

        public byte[] ToArray()
        {
            // The last byte is padded with zeros.
            Align();
            return [.. _bytes];
        }
    }
}

/// <summary>Decodes fax-coded black and white: Modified Huffman, Group 3 and Group 4, to one byte a pixel, 1 = black.</summary>
public static class CcittDecoder
{
    public enum Mode
    {
        ModifiedHuffman,
        Group3,
        Group4,
    }

    /// <summary>
    /// The rows of a fax-coded picture. <paramref name="twoD"/>: Group 3 lines carry a tag bit and may be coded against the
    /// line above; <paramref name="byteAligned"/>: each Group 3 EOL, or each Modified Huffman row, starts on a byte;
    /// <paramref name="blackIsOne"/>: the code's colours are the other way round, so its white runs come out as 1.
    /// </summary>
    public static byte[] Decode(byte[] data, int width, int rows, Mode mode, bool twoD, bool byteAligned, bool blackIsOne)
    {
        // Rows the data does not reach stay 0, i.e. white.
        var output = new byte[width * rows];
        var reader = new Reader(data);
        // The first line is coded against an all-white line.
        var reference = new byte[width];
        for (int y = 0; y < rows; y++)
        {
            var line = new byte[width];
            bool oneD = mode != Mode.Group4;
            if (mode == Mode.ModifiedHuffman && byteAligned) reader.Align();
            if (mode == Mode.Group3)
            {
                reader.SkipEol();
                // A tag bit of 1 means the line is run-length coded.
                if (twoD) oneD = reader.Bit() == 1;
            }
            if (reader.Done) break;
            if (oneD) OneDimensional(reader, line, width);
            else TwoDimensional(reader, line, reference, width);
            line.CopyTo(output, y * width);
            reference = line;
        }
        // Flipped after decoding, so the runs are still read as white first.
        if (blackIsOne)
            for (int i = 0; i < output.Length; i++) output[i] ^= 1;
        return output;
    }

    private static void OneDimensional(Reader reader, byte[] line, int width)
    {
        // Runs alternate starting with white, so a line that starts black begins with a white run
        // of 0.
        int at = 0, colour = 0;
        while (at < width)
        {
            int run = reader.Run(colour);
            // Fill cuts at the width, so a run past the end is trimmed.
            Fill(line, at, at + run, colour, width);
            at += run;
            colour ^= 1;
        }
    }

    private static void TwoDimensional(Reader reader, byte[] line, byte[] reference, int width)
    {
        // a0 starts before the first pixel, and start clamps it to 0.
        int a0 = -1, colour = 0;
        while (a0 < width)
        {
            var (b1, b2) = CcittCodes.Below(reference, a0, colour, width);
            int start = Math.Max(a0, 0);
            switch (reader.Mode())
            {
                // Pass: a0 jumps to b2 and the colour stays.
                case -4:
                    Fill(line, start, b2, colour, width);
                    a0 = b2;
                    break;
                case 4:
                {
                    // Horizontal: two runs of opposite colours, so the colour at a0 is the same
                    // afterwards.
                    int first = reader.Run(colour), second = reader.Run(colour ^ 1);
                    Fill(line, start, start + first, colour, width);
                    Fill(line, start + first, start + first + second, colour ^ 1, width);
                    a0 = start + first + second;
                    break;
                }
                case var d:
                    // Vertical: a1 lies d places from b1, with d from −3 to 3.
                    int a1 = b1 + d;
                    if (a1 < start || a1 > width) throw new InvalidDataException("The fax code is broken.");
                    Fill(line, start, a1, colour, width);
                    a0 = a1;
                    colour ^= 1;
                    break;
            }
        }
    }

    private static void Fill(byte[] line, int from, int to, int colour, int width)
    {
        // Only black is written, because a new line is all zeros.
        if (colour == 1) Array.Fill(line, (byte)1, from, Math.Min(to, width) - from);
    }

    private sealed class Reader(byte[] data)
    {
        private long _at;

        public bool Done => _at >= data.Length * 8L;

        public int Bit()
        {
            if (Done) throw new InvalidDataException("The fax code ends early.");
            // High bit first within each byte.
            int bit = data[_at >> 3] >> (7 - (int)(_at & 7)) & 1;
            _at++;
            return bit;
        }

        /// <summary>
        /// Rounds up to the next multiple of 8.
        /// </summary>
        public void Align() => _at = (_at + 7) & ~7L;

        // An EOL, after any fill: eleven or more zeros and a one. Where there is none, nothing is read.
        public void SkipEol()
        {
            long start = _at;
            int zeros = 0;
            while (!Done && Bit() == 0) zeros++;
            // Fewer than 11 zeros is not an EOL, and reading goes back to where it was.
            if (zeros < 11) _at = start;
        }

        // A mode of a two-dimensional line: -4 pass, 4 horizontal, else the vertical offset.
        public int Mode()
        {
            var code = "";
            // Mode codes are at most 7 bits, so 8 without a match is an error.
            while (code.Length < 8)
            {
                code += Bit() == 1 ? '1' : '0';
                if (code == CcittCodes.Pass) return -4;
                if (code == CcittCodes.Horizontal) return 4;
                int vertical = Array.IndexOf(CcittCodes.Vertical, code);
                if (vertical >= 0) return vertical - 3;
            }
            throw new InvalidDataException("The fax code is broken.");
        }

        // A run in a colour: make-up codes until a terminating one.
        public int Run(int colour)
        {
            int total = 0;
            while (true)
            {
                var code = "";
                int run;
                while (!CcittCodes.Runs[colour].TryGetValue(code, out run))
                {
                    // 13 bits is the longest run code.
                    if (code.Length == 13) throw new InvalidDataException("The fax code is broken.");
                    code += Bit() == 1 ? '1' : '0';
                }
                total += run;
                // A terminating code (under 64) ends the run. Make-up codes before it add up.
                if (run < 64) return total;
            }
        }
    }
}
}

namespace ArchiveTools.Shared.Processing.Imaging
{
using ArchiveTools.Shared.Processing.Imaging.Codecs;

/// <summary>Codes black-and-white pictures as fax: one byte a pixel in, 1 = black.</summary>
public static class CcittG4
{
    /// <summary>Group 4 (T.6): every line coded against the one above it, the first against a white line; ends with EOFB.</summary>
    public static byte[] Encode(byte[] ink, int width, int height)
    {
        var bits = new CcittCodes.Bits();
        var reference = new byte[width];
        for (int y = 0; y < height; y++)
        {
            var line = ink.AsSpan(y * width, width).ToArray();
            TwoDimensional(bits, line, reference, width);
            reference = line;
        }
        // Two EOLs end a Group 4 picture (EOFB).
        bits.Put(CcittCodes.Eol);
        bits.Put(CcittCodes.Eol);
        return bits.ToArray();
    }

    /// <summary>Group 3 (T.4): each line after an EOL, run-length coded, or with <paramref name="twoD"/> a tag bit and every
    /// fourth line run-length coded, the rest against the line above; with <paramref name="fillBits"/> each EOL ends on a byte.</summary>
    public static byte[] EncodeGroup3(byte[] ink, int width, int height, bool twoD, bool fillBits)
    {
        var bits = new CcittCodes.Bits();
        var reference = new byte[width];
        for (int y = 0; y < height; y++)
        {
            var line = ink.AsSpan(y * width, width).ToArray();
            // Pads so the EOL ends on a byte. E.g. 3 bits used and a 12-bit EOL: one zero, 16
            // bits.
            if (fillBits) bits.AlignEnd(CcittCodes.Eol.Length);
            bits.Put(CcittCodes.Eol);
            bool oneD = !twoD || y % 4 == 0;
            // The tag bit matches the decoder: 1 means run-length coded.
            if (twoD) bits.Put(oneD ? 1 : 0);
            if (oneD) OneDimensional(bits, line, width);
            else TwoDimensional(bits, line, reference, width);
            reference = line;
        }
        return bits.ToArray();
    }

    private static void OneDimensional(CcittCodes.Bits bits, byte[] line, int width)
    {
        int at = 0, colour = 0;
        while (at < width)
        {
            int next = at;
            while (next < width && line[next] == colour) next++;
            // Counts the current colour's run, so a line starting black first gives a white run of
            // 0.
            CcittCodes.PutRun(bits, colour, next - at);
            at = next;
            colour ^= 1;
        }
    }

    private static void TwoDimensional(CcittCodes.Bits bits, byte[] line, byte[] reference, int width)
    {
        int a0 = -1, colour = 0;
        while (a0 < width)
        {
            int a1 = CcittCodes.NextChange(line, a0, width);
            var (b1, b2) = CcittCodes.Below(reference, a0, colour, width);
            // Pass when b2 lies left of a1.
            if (b2 < a1)
            {
                bits.Put(CcittCodes.Pass);
                a0 = b2;
            }
            else if (Math.Abs(a1 - b1) <= 3)
            {
                // The index is a1 − b1 + 3, so 0 is the middle code.
                bits.Put(CcittCodes.Vertical[a1 - b1 + 3]);
                a0 = a1;
                colour ^= 1;
            }
            else
            {
                int a2 = a1 < width ? CcittCodes.NextChange(line, a1, width) : width;
                bits.Put(CcittCodes.Horizontal);
                // The first run counts from max(a0, 0), so at a line's start it counts from pixel
                // 0.
                CcittCodes.PutRun(bits, colour, a1 - Math.Max(a0, 0));
                CcittCodes.PutRun(bits, colour ^ 1, a2 - a1);
                a0 = a2;
            }
        }
    }
}
}
