using System.Numerics;

namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>
/// A WebP lossless writer: a RIFF/WEBP file wrapping a VP8L bitstream. It uses the
/// subtract-green and predictor transforms, prefix codes and runs copied from the
/// pixel to the left or the pixel above.
/// </summary>
public static partial class WebPLossless
{
    /// <summary>The largest picture WebP can describe — 2^14 a side.</summary>
    public const int MaxSide = 16384;

    /// <summary>
    /// Blocks are 2^4 = 16 pixels a side. The predictor transform sends this as BlockBits − 2, so
    /// the value written for it has to change with this constant.
    /// </summary>
    private const int BlockBits = 4;
    private const int NumLiteral = 256;
    /// <summary>
    /// VP8L's green code holds the 256 green values and then 24 length prefixes. The distance code
    /// has 40 prefixes.
    /// </summary>
    private const int NumLength = 24;
    private const int NumDistance = 40;
    /// <summary>
    /// This is the longest copy VP8L can express: Prefix(4096) gives symbol 23 with 10 extra bits,
    /// the last of the 24 length symbols.
    /// </summary>
    private const int MaxLength = 4096;
    /// <summary>
    /// A run shorter than this is sent as literals.
    /// </summary>
    private const int MinRun = 4;

    // The code length codes are sent in this order.
    private static readonly int[] CodeLengthOrder =
        [17, 18, 0, 1, 2, 3, 4, 5, 16, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15];

    // The predictors tried on each block: left, top, average, select, clamp full and
    // clamp half.
    private static readonly int[] Tried = [1, 2, 7, 11, 12, 13];

    /// <summary>
    /// Encode a raster as a still WebP. A picture larger than <see cref="MaxSide"/> a
    /// side cannot be described and is refused.
    /// </summary>
    public static byte[] Encode(Raster picture)
    {
        if (picture.Width > MaxSide || picture.Height > MaxSide)
            throw new InvalidOperationException(
                $"WebP holds at most {MaxSide} pixels a side; this face is {picture.Width} × {picture.Height}.");
        int width = picture.Width, height = picture.Height;

        // Everything past this point is in 0xAARRGGBB.
        var argb = new uint[width * height];
        if (picture.IsGray)
            for (int i = 0; i < argb.Length; i++)
            {
                var v = (uint)picture.Pixels[i];
                argb[i] = 0xFF00_0000u | (v << 16) | (v << 8) | v;
            }
        else
            for (int i = 0, p = 0; i < argb.Length; i++, p += 3)
            {
                // Colour samples come three bytes a pixel, in blue, green, red order.
                byte r = picture.Pixels[p + 2], g = picture.Pixels[p + 1], b = picture.Pixels[p];
                argb[i] = 0xFF00_0000u | ((uint)r << 16) | ((uint)g << 8) | b;
            }

        var bits = new BitWriter();
        // This is the VP8L signature byte. Width and height then go less one, in 14 bits each, so
        // a side of 16384 is written as 16383, the largest value 14 bits hold.
        bits.Write(0x2F, 8);
        bits.Write((uint)(width - 1), 14);
        bits.Write((uint)(height - 1), 14);
        bits.Write(0, 1);   // alpha is opaque everywhere here
        bits.Write(0, 3);   // version

        // The subtract-green transform: green is taken out of red and blue.
        bits.Write(1, 1);
        // Transform type 2 is subtract green. It carries no data, so the pixels are changed right
        // here, before the predictor sees them; the decoder undoes the transforms in reverse
        // order.
        bits.Write(2, 2);
        for (int i = 0; i < argb.Length; i++)
        {
            uint pixel = argb[i], green = pixel >> 8 & 0xFF;
            // Differences are kept modulo 256: red 10 with green 20 gives 246.
            uint red = (pixel >> 16 & 0xFF) - green & 0xFF, blue = (pixel & 0xFF) - green & 0xFF;
            argb[i] = pixel & 0xFF00_FF00u | red << 16 | blue;
        }

        // The predictor transform, with blocks of 2^BlockBits a side.
        bits.Write(1, 1);
        // Transform type 0 is the predictor; the 2 in three bits is BlockBits − 2.
        bits.Write(0, 2);
        bits.Write(2, 3);

        // The best predictor of the several that are tried, for each block.
        var (modes, wide, _) = ChooseModes(argb, width, height);

        // The prediction image is 0xFF00MM00 — the predictor's index in green — and is
        // written into the stream, entropy-coded, as a picture of its own.
        var predictions = new uint[modes.Length];
        // The mode sits in bits 8–15 with alpha 255; red and blue stay zero.
        for (int i = 0; i < modes.Length; i++)
            predictions[i] = (uint)(unchecked((int)0xFF000000) | (modes[i] << 8));
        // A sub-image carries no meta-prefix bit, hence isMain: false.
        WriteImage(bits, predictions, wide, isMain: false);

        // The data: every pixel is its difference from its block's prediction.
        var residual = Residuals(argb, width, height, modes, wide);
        // No further transform follows.
        bits.Write(0, 1);
        WriteImage(bits, residual, width, isMain: true);
        var image = bits.ToArray();

        // RIFF pads an odd chunk with a byte that is not part of it.
        int padded = image.Length + (image.Length & 1);
        // The RIFF size counts "WEBP" and the 8-byte chunk header besides the padded data. A
        // 101-byte bitstream pads to 102, the RIFF size is 114 and the file is 122 bytes.
        var file = new byte[20 + padded];
        WriteAscii(file, 0, "RIFF");
        WriteInt(file, 4, 12 + padded);
        WriteAscii(file, 8, "WEBP");
        WriteAscii(file, 12, "VP8L");
        // The chunk size is the length before padding.
        WriteInt(file, 16, image.Length);
        Buffer.BlockCopy(image, 0, file, 20, image.Length);
        return file;
    }

    private static void WriteAscii(byte[] to, int at, string text)
    {
        for (int i = 0; i < text.Length; i++) to[at + i] = (byte)text[i];
    }

    private static void WriteInt(byte[] to, int at, int value)
    {
        to[at] = (byte)value;
        to[at + 1] = (byte)(value >> 8);
        to[at + 2] = (byte)(value >> 16);
        to[at + 3] = (byte)(value >> 24);
    }

    /// <summary>Each block gets the mode that leaves the least of it.</summary>
    private static (int[] modes, int wide, int high) ChooseModes(uint[] argb, int width, int height)
    {
        int size = 1 << BlockBits;
        // Blocks round up: a width of 100 gives 7 blocks across, the last one 4 pixels wide.
        int wide = (width + size - 1) / size, high = (height + size - 1) / size;
        var modes = new int[wide * high];
        // Each row of blocks writes only its own entries of modes and only reads argb, so the rows
        // can run in parallel.
        Parallel.For(0, high, by =>
        {
            for (int bx = 0; bx < wide; bx++)
            {
                int best = Tried[0];
                long bestScore = long.MaxValue;
                foreach (int mode in Tried)
                {
                    long score = 0;
                    for (int y = by * size; y < Math.Min(height, (by + 1) * size); y++)
                        for (int x = bx * size; x < Math.Min(width, (bx + 1) * size); x++)
                        {
                            uint residual = Subtract(argb[y * width + x], Predict(argb, width, x, y, mode));
                            score += Small(residual >> 24) + Small(residual >> 16 & 0xFF)
                                   + Small(residual >> 8 & 0xFF) + Small(residual & 0xFF);
                        }
                    // The strict comparison keeps the earliest of equal scores. On the top row and
                    // left column Predict ignores the mode, so those pixels score alike for every
                    // mode.
                    if (score < bestScore) { bestScore = score; best = mode; }
                }
                modes[by * wide + bx] = best;
            }
        });
        return (modes, wide, high);
    }

    /// <summary>How far a residual byte is from zero, either way round.</summary>
    private static int Small(uint v) => v < 128 ? (int)v : 256 - (int)v;

    /// <summary>
    /// Predictions come from argb, the pixels before prediction, which are what the decoder has
    /// rebuilt by the time it reaches each pixel.
    /// </summary>
    private static uint[] Residuals(uint[] argb, int width, int height, int[] modes, int wide)
    {
        var residual = new uint[argb.Length];
        Parallel.For(0, height, y =>
        {
            for (int x = 0; x < width; x++)
            {
                int mode = modes[(y >> BlockBits) * wide + (x >> BlockBits)];
                int i = y * width + x;
                residual[i] = Subtract(argb[i], Predict(argb, width, x, y, mode));
            }
        });
        return residual;
    }

    private static uint Predict(uint[] p, int width, int x, int y, int mode)
    {
        int i = y * width + x;
        // On the top row and the left column VP8L fixes the predictor whatever the mode: left,
        // top, or opaque black for the very first pixel.
        if (y == 0) return x == 0 ? 0xFF000000u : p[i - 1];   // the first pixel is predicted as opaque black
        if (x == 0) return p[i - width];
        // On the last column tr lands on the first pixel of the current row, as VP8L defines it
        // there.
        uint l = p[i - 1], t = p[i - width], tl = p[i - width - 1], tr = p[i - width + 1];
        return mode switch
        {
            1 => l,
            2 => t,
            7 => Average(l, t),
            11 => Select(l, t, tl),
            12 => ClampFull(l, t, tl),
            13 => ClampHalf(Average(l, t), tl),
            3 => tr,
            4 => tl,
            _ => 0xFF000000u
        };
    }

    private static uint Average(uint a, uint b)
    {
        // An average of the two without the carries.
        uint same = (a ^ b) & 0xFEFE_FEFEu, high = a & b;
        // Per byte this is floor((a + b) / 2); the mask stops a low bit from shifting into the
        // byte below. For 3 and 6: 3 & 6 = 2, (3 ^ 6) & 0xFE = 4, and 2 + 4 / 2 = 4.
        return (same >> 1) + high;
    }

    private static uint Select(uint l, uint t, uint tl)
    {
        int keepLeft = 0, keepTop = 0;
        for (int s = 0; s < 32; s += 8)
        {
            int a = (int)(l >> s & 0xFF), b = (int)(t >> s & 0xFF), c = (int)(tl >> s & 0xFF);
            // Per channel, predict − a equals b − c, so keepLeft is how far top is from top-left.
            int predict = a + b - c;
            keepLeft += Math.Abs(predict - a);
            keepTop += Math.Abs(predict - b);
        }
        // Whichever is nearer the estimate wins; a tie goes to top.
        return keepLeft >= keepTop ? t : l;
    }

    private static uint ClampFull(uint a, uint b, uint c)
    {
        uint v = 0;
        for (int s = 0; s < 32; s += 8)
        {
            int got = (int)(a >> s & 0xFF) + (int)(b >> s & 0xFF) - (int)(c >> s & 0xFF);
            v |= (uint)Math.Clamp(got, 0, 255) << s;
        }
        return v;
    }

    private static uint ClampHalf(uint a, uint b)
    {
        uint v = 0;
        for (int s = 0; s < 32; s += 8)
        {
            int x = (int)(a >> s & 0xFF), y = (int)(b >> s & 0xFF);
            // Integer division truncates toward zero: 10 and 13 give 10 + (−3) / 2 = 9.
            v |= (uint)Math.Clamp(x + (x - y) / 2, 0, 255) << s;
        }
        return v;
    }

    private static uint Subtract(uint a, uint b)
    {
        uint v = 0;
        for (int s = 0; s < 32; s += 8)
            v |= ((a >> s & 0xFF) - (b >> s & 0xFF) & 0xFF) << s;
        return v;
    }

    // ----- the whole-image coder -----

    private static void WriteImage(BitWriter bits, uint[] pixels, int width, bool isMain)
    {
        var tokens = Tokens(pixels, width);

        // Five codes: the four channels of a literal, and then the lengths and
        // distances of everything else.
        var counts = new long[5][];
        counts[0] = new long[NumLiteral + NumLength];   // green, and lengths after it
        counts[1] = new long[NumLiteral];               // red
        counts[2] = new long[NumLiteral];               // blue
        counts[3] = new long[NumLiteral];               // alpha
        counts[4] = new long[NumDistance];              // distances
        foreach (var t in tokens)
            if (t.Length == 0)
            {
                counts[0][(int)(t.Pixel >> 8 & 0xFF)]++;
                counts[1][(int)(t.Pixel >> 16 & 0xFF)]++;
                counts[2][(int)(t.Pixel & 0xFF)]++;
                counts[3][(int)(t.Pixel >> 24)]++;
            }
            else
            {
                counts[0][NumLiteral + Prefix(t.Length).Symbol]++;
                counts[4][Prefix(t.DistanceCode).Symbol]++;
            }

        bits.Write(0, 1);   // no colour cache…
        if (isMain) bits.Write(0, 1);   // …and a single prefix-code group for the whole picture

        // The five codes go into the stream in this order, green first. The Select runs once, in
        // order, when ToArray forces it.
        var codes = counts.Select(h => WriteCode(bits, h)).ToArray();
        foreach (var t in tokens)
            if (t.Length == 0)
            {
                // A literal's channels go green, red, blue, alpha.
                codes[0].Put(bits, (int)(t.Pixel >> 8 & 0xFF));
                codes[1].Put(bits, (int)(t.Pixel >> 16 & 0xFF));
                codes[2].Put(bits, (int)(t.Pixel & 0xFF));
                codes[3].Put(bits, (int)(t.Pixel >> 24));
            }
            else
            {
                var (symbol, extraBits, extra) = Prefix(t.Length);
                var (distanceSymbol, distanceBits, distanceExtra) = Prefix(t.DistanceCode);
                // The length symbol shares the green code, after the 256 literals.
                codes[0].Put(bits, NumLiteral + symbol);
                bits.Write(extra, extraBits);
                codes[4].Put(bits, distanceSymbol);
                bits.Write(distanceExtra, distanceBits);
            }
    }

    private static List<Token> Tokens(uint[] p, int width)
    {
        var tokens = new List<Token>(p.Length / 2);
        for (int i = 0; i < p.Length;)
        {
            int run = 0, runAbove = 0;
            // The comparison may overlap the pixels being copied, so one colour repeated copies
            // from its own start.
            if (i >= 1) while (run < MaxLength && i + run < p.Length && p[i + run] == p[i - 1 + run]) run++;
            if (i >= width) while (runAbove < MaxLength && i + runAbove < p.Length && p[i + runAbove] == p[i - width + runAbove]) runAbove++;
            int best = Math.Max(run, runAbove);
            // On equal runs the copy from above is taken.
            if (best >= MinRun)
            {
                // Distance code 1 is the pixel above, 2 the pixel to the left.
                if (runAbove >= run)
                    tokens.Add(new Token(0, runAbove, 1));
                else
                    tokens.Add(new Token(0, run, 2));
                i += best;
            }
            else
            {
                tokens.Add(new Token(p[i], 0, 0));
                i++;
            }
        }
        return tokens;
    }

    /// <summary>The length and distance codes are buckets with some extra bits in.</summary>
    private static (int Symbol, int Bits, uint Extra) Prefix(int value)
    {
        // Lengths and distances count from 1. Values 1–4 are symbols 0–3 with no extra bits. For
        // 7: n = 6, bits = 2, second = 1, so the symbol is 5 with one extra bit of 0, and the
        // decoder gets ((2 + 1) << 1) + 0 + 1 = 7.
        int n = value - 1;
        if (n < 4) return (n, 0, 0);
        int bits = 31 - BitOperations.LeadingZeroCount((uint)n);
        int second = n >> (bits - 1) & 1;
        int extraBits = bits - 1;
        return (2 * bits + second, extraBits, (uint)n & ((1u << extraBits) - 1));
    }

    /// <summary>
    /// Writes the prefix code of a histogram — a simple code for one or two symbols under 256,
    /// else the code lengths, themselves coded — and gives the code its symbols are put with.
    /// </summary>
    private static Code WriteCode(BitWriter bits, long[] counts)
    {
        var used = Enumerable.Range(0, counts.Length).Where(s => counts[s] > 0).ToArray();
        // A simple code holds only 8-bit symbols, so a length symbol at 256 or above needs the
        // full form.
        if (used.Length <= 2 && used.All(s => s < 256))
        {
            // An empty histogram still sends one symbol, 0, which then takes no bits.
            int[] symbols = used.Length == 0 ? [0] : used;
            bits.Write(1, 1);
            bits.Write((uint)symbols.Length - 1, 1);
            // is_first_8bits is set; a second symbol is always 8 bits.
            bits.Write(1, 1);   // the first symbol in eight bits
            foreach (int symbol in symbols) bits.Write((uint)symbol, 8);
            var simple = new int[counts.Length];
            // used is ascending, so the smaller symbol gets code 0.
            if (symbols.Length == 2) simple[symbols[0]] = simple[symbols[1]] = 1;
            return new Code(simple, Canonical(simple));
        }

        // 15 is the longest a code length symbol can state. The code length code's own lengths are
        // sent in 3 bits, hence 7.
        var lengths = Lengths(counts, 15);
        var lengthCounts = new long[CodeLengthOrder.Length];
        foreach (int length in lengths) lengthCounts[length]++;
        var lengthLengths = Lengths(lengthCounts, 7);
        // Trailing zeros in the sending order are dropped, but at least 4 are sent, since the
        // 4-bit count holds the number less 4.
        int written = CodeLengthOrder.Length;
        while (written > 4 && lengthLengths[CodeLengthOrder[written - 1]] == 0) written--;
        bits.Write(0, 1);
        bits.Write((uint)written - 4, 4);
        for (int i = 0; i < written; i++) bits.Write((uint)lengthLengths[CodeLengthOrder[i]], 3);
        // Only literal lengths 0–15 are sent, so the repeat symbols 16–18 never occur.
        bits.Write(0, 1);   // a length for every symbol follows
        var lengthCode = Alone(lengthLengths);
        foreach (int length in lengths) lengthCode.Put(bits, length);
        // A histogram whose one used symbol is 256 or above lands here and takes no bits a symbol.
        return Alone(lengths);

        // A code of one symbol reads it in no bits.
        static Code Alone(int[] lengths) => lengths.Count(l => l > 0) == 1
            ? new Code(new int[lengths.Length], new uint[lengths.Length])
            : new Code(lengths, Canonical(lengths));
    }

    /// <summary>
    /// The lengths Huffman assigns — but never more than the limit, by halving the
    /// frequencies until they fit.
    /// </summary>
    private static int[] Lengths(long[] histogram, int limit)
    {
        var counts = (long[])histogram.Clone();
        while (true)
        {
            var lengths = HuffmanLengths(counts);
            if (lengths.Max() <= limit) return lengths;
            // The | 1 keeps every used symbol's count above zero, so none loses its code. The
            // counts shrink toward 1 until the tree is shallow enough.
            for (int i = 0; i < counts.Length; i++)
                if (counts[i] > 0) counts[i] = counts[i] >> 1 | 1;
        }
    }

    /// <summary>A length for every symbol that is in the picture, and zero for the rest.</summary>
    private static int[] HuffmanLengths(long[] counts)
    {
        var lengths = new int[counts.Length];
        var nodes = new List<(long Count, int Left, int Right, int Symbol)>();
        // A node's identity is its place in this list; ties in the queue are broken by
        // the order a node was made.
        var queue = new PriorityQueue<int, (long Count, int Order)>();
        for (int s = 0; s < counts.Length; s++)
            if (counts[s] > 0)
            {
                nodes.Add((counts[s], -1, -1, s));
                // A leaf's tie order is its symbol. Merged nodes count up from counts.Length, so
                // they always follow the leaves and the lengths come out the same each run.
                queue.Enqueue(nodes.Count - 1, (counts[s], s));
            }
        // A single symbol still needs length 1 for its length to be sent.
        if (nodes.Count == 1)
        {
            lengths[nodes[0].Symbol] = 1;
            return lengths;
        }
        int order = counts.Length;
        while (queue.Count > 1)
        {
            int a = queue.Dequeue(), b = queue.Dequeue();
            nodes.Add((nodes[a].Count + nodes[b].Count, a, b, -1));
            queue.Enqueue(nodes.Count - 1, (nodes[^1].Count, order++));
        }
        var stack = new Stack<(int Node, int Depth)>();
        stack.Push((queue.Dequeue(), 0));
        while (stack.Count > 0)
        {
            var (node, depth) = stack.Pop();
            var leaf = nodes[node];
            if (leaf.Symbol >= 0) lengths[leaf.Symbol] = Math.Max(1, depth);
            else
            {
                stack.Push((leaf.Left, depth + 1));
                stack.Push((leaf.Right, depth + 1));
            }
        }
        return lengths;
    }

    /// <summary>Each symbol's canonical code, stored reversed, as the stream wants it.</summary>
    private static uint[] Canonical(int[] lengths)
    {
        var codes = new uint[lengths.Length];
        var count = new int[16];
        foreach (int length in lengths)
            if (length > 0) count[length]++;
        var next = new uint[16];
        uint first = 0;
        for (int bits = 1; bits < 16; bits++)
        {
            // These are the canonical start codes. Lengths {2, 1, 3, 3} give 0 for length 1, 10
            // for length 2, and 110 and 111 for the two of length 3.
            first = (first + (uint)count[bits - 1]) << 1;
            next[bits] = first;
        }
        for (int symbol = 0; symbol < lengths.Length; symbol++)
        {
            int length = lengths[symbol];
            if (length == 0) continue;
            // VP8L reads bits least significant first, so each code is stored reversed.
            codes[symbol] = Reverse(next[length]++, length);
        }
        return codes;
    }

    private static uint Reverse(uint value, int length)
    {
        uint r = 0;
        for (int i = 0; i < length; i++) { r = r << 1 | (value & 1); value >>= 1; }
        return r;
    }
    private readonly record struct Token(uint Pixel, int Length, int DistanceCode);

    private sealed class Code(int[] lengths, uint[] codes)
    {
        public void Put(BitWriter bits, int symbol)
        {
            // A symbol with no length is the only one its code has, and takes no bits.
            if (lengths[symbol] > 0) bits.Write(codes[symbol], lengths[symbol]);
        }
    }

    private sealed class BitWriter
    {
        private readonly List<byte> _bytes = new(1 << 20);
        private ulong _buffer;
        private int _used;

        public void Write(uint value, int count)
        {
            if (count == 0) return;
            // Bits go in least significant first. With count 32, 1u << 32 is 1u << 0 in C#, which
            // makes the mask 0, hence the extra term.
            _buffer |= ((ulong)(value & ((1u << count) - 1 | (count == 32 ? uint.MaxValue : 0u)))) << _used;
            _used += count;
            // Fewer than 8 bits are held between calls, so 32 more still fit in the 64-bit buffer.
            while (_used >= 8)
            {
                _bytes.Add((byte)_buffer);
                _buffer >>= 8;
                _used -= 8;
            }
        }

        public byte[] ToArray()
        {
            // The last partial byte is padded with zero bits.
            if (_used > 0) { _bytes.Add((byte)_buffer); _buffer = 0; _used = 0; }
            return _bytes.ToArray();
        }
    }
}
