namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>
/// The blocks of a JPG decoded to their numbers, and the numbers laid back into a file - which is what turning a JPG
/// without loss works on. The application segments and comments around the blocks are taken through as they are.
/// </summary>
/// <remarks>
/// What this file cannot work out is refused rather than guessed, before anything is written.
/// </remarks>
public sealed class JpegBlocks
{
    /// <summary>The zigzag order the 64 numbers of a block are spelled out in.</summary>
    public static readonly int[] ZigZag =
    [
        0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5,
        12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
        35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51,
        58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63,
    ];

    /// <summary>A component, with its blocks held grid to grid as the file spells them out.</summary>
    public sealed class Component
    {
        /// <summary>The number the scan header names the component by.</summary>
        public int Id { get; init; }

        /// <summary>How many blocks wide and tall the component's samples are in an interleaved block.</summary>
        public int H { get; init; }

        /// <summary>
        /// V is the vertical counterpart of H.
        /// </summary>
        public int V { get; init; }

        /// <summary>The slot of the component's quantisation table in <see cref="Quant"/>.</summary>
        public int Table { get; init; }

        /// <summary>How many blocks the component has per row and per column, which is what padding to whole
        /// interleaved blocks takes it up to.</summary>
        public int BlocksWide { get; init; }
        /// <summary>
        /// BlocksHigh is the count per column, padded in the same way as BlocksWide.
        /// </summary>
        public int BlocksHigh { get; init; }

        /// <summary>The blocks <c>BlocksWide x BlocksHigh</c>, each of 64 in natural order.</summary>
        public short[] Blocks { get; init; } = [];
    }

    public int Width { get; private init; }
    public int Height { get; private init; }

    /// <summary>Baseline and progressive are read alike - a progressive scan is a scan too - so what came out of the
    /// file is not written again as it went in but laid out again as a baseline one will take back, which is what
    /// <see cref="Write"/> does.</summary>
    public bool Progressive { get; private init; }
    public IReadOnlyList<Component> Components { get; private init; } = [];
    public ushort[][] Quant { get; private init; } = new ushort[4][];

    /// <summary>The segments kept as they are - the application segments and comments, in the order they came in
    /// and each with its marker.</summary>
    public List<(byte Signature, byte[] Body)> Kept { get; private init; } = [];

    /// <summary>
    /// Both maxima throw on an empty component list.
    /// </summary>
    public int MaxH => Components.Max(c => c.H);
    public int MaxV => Components.Max(c => c.V);

    /// <summary>A picture built in place of a read file, from its size, its components, its quantisation tables and
    /// the segments to be kept with it.</summary>
    public static JpegBlocks Make(int width, int height, IReadOnlyList<Component> components,
        ushort[][] quant, List<(byte Signature, byte[] Body)> kept) =>
        new() { Width = width, Height = height, Components = components, Quant = quant, Kept = kept };

    /// <summary>
    /// How many blocks wide and tall a component gets out of a picture, padded to whole interleaved blocks.
    /// </summary>
    public static (int Width, int Height) GridFor(int width, int height, int h, int v, int maxH, int maxV)
    {
        // The width is rounded up to whole interleaved blocks across, and each gives the component
        // h blocks. With width 100 and maxH 2 there are 7 interleaved blocks, so an h of 1 gets 7
        // blocks and an h of 2 gets 14.
        var mcusHigh = (width + 8 * maxH - 1) / (8 * maxH);
        var mcusWide = (height + 8 * maxV - 1) / (8 * maxV);
        return (mcusHigh * h, mcusWide * v);
    }

    /// <summary>How many blocks a component has of its own in the whole picture, which is what counting against rounding
    /// to whole interleaved blocks takes it back to.</summary>
    public (int Width, int Height) OwnBlocks(Component c)
    {
        // With width 100, maxH 2 and H 2 this gives 100 samples and 13 blocks, against 14 from
        // GridFor. A single-component scan codes only these 13.
        var cWidth = (Width * c.H + MaxH - 1) / MaxH;
        var cHeight = (Height * c.V + MaxV - 1) / MaxV;
        return ((cWidth + 7) / 8, (cHeight + 7) / 8);
    }

    /// <summary>
    /// Why a JPG is one that could not be turned without loss - <see langword="null"/> where the file is one that can be -
    /// asked of the file before it is decoded at all.
    /// </summary>
    public static string? Refusal(Stream stream)
    {
        try
        {
            // The stream is read from where it stands, and the two opening bytes must come first.
            if (stream.ReadByte() != 0xFF || stream.ReadByte() != 0xD8) return "it is not a JPG";
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0) return "it cannot be read";
                // Bytes outside a marker are passed over until the next 0xFF.
                if (b != 0xFF) continue;
                int marker = stream.ReadByte();
                while (marker == 0xFF) marker = stream.ReadByte();
                if (marker < 0) return "it cannot be read";
                // Restart markers stand alone with no length, so there is nothing to skip.
                if (marker is 0xD0 or 0xD1 or 0xD2 or 0xD3 or 0xD4 or 0xD5 or 0xD6 or 0xD7) continue;
                if (marker is 0x00 or 0x01) continue;
                if (marker == 0xD9) return "it holds no picture";
                // A -1 from the end of the stream makes the length negative, which the next check
                // catches.
                int length = (stream.ReadByte() << 8) | stream.ReadByte();
                if (length < 2) return "it cannot be read";
                // A refused frame marker stops the search before its body is read.
                var why = FrameRefusal((byte)marker);
                if (why is not null) return why;
                if (marker is 0xC0 or 0xC1 or 0xC2)
                {
                    // Only the first frame header is looked at, since the method returns from it
                    // either way.
                    int precision = stream.ReadByte();
                    int height = (stream.ReadByte() << 8) | stream.ReadByte();
                    int width = (stream.ReadByte() << 8) | stream.ReadByte();
                    int components = stream.ReadByte();
                    if (precision != 8) return $"it is a {precision}-bit JPG";
                    if (height == 0) return "its height is given at its end";
                    if (width == 0 || components < 1 || components > 4) return "it cannot be read";
                    // only the sampling of each component is wanted here
                    int maxH = 1, maxV = 1;
                    for (int i = 0; i < components; i++)
                    {
                        // The three bytes per component are the id, the sampling and the table;
                        // only the middle one is used.
                        stream.ReadByte();
                        int sampling = stream.ReadByte();
                        stream.ReadByte();
                        maxH = Math.Max(maxH, sampling >> 4);
                        maxV = Math.Max(maxV, sampling & 15);
                    }
                    // a picture smaller than one interleaved block is refused
                    if (width < 8 * maxH || height < 8 * maxV) return "it is too small to be turned without loss";
                    return null;
                }

                // Seek needs a stream that can seek. Only IOException is turned into a refusal.
                stream.Seek(length - 2, SeekOrigin.Current);
            }
        }
        // a file shorter than what it said is one that cannot be read
        catch (IOException) { return "it cannot be read"; }
    }

    /// <summary>Why a frame's marker is one there is no road through - a lossless, hierarchical or arithmetically coded
    /// picture, or a height given at its end - and <see langword="null"/> where it is not.</summary>
    private static string? FrameRefusal(byte marker) => marker switch
    {
        0xC3 => "it is a lossless JPG",
        0xC5 or 0xC6 or 0xC7 => "it is a hierarchical JPG",
        0xC9 or 0xCA or 0xCB or 0xCC or 0xCD or 0xCE or 0xCF => "it is coded arithmetically",
        0xDC => "its height is given at its end",
        _ => null,
    };

    public static JpegBlocks Read(byte[] data)
    {
        // Four bytes are the least that can hold the start marker and one more marker.
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
            throw new JpegRefusedException("it is not a JPG");
        var reading = new Reading(data);
        reading.Run();
        // Components is set only by a frame header, so a file without one ends here.
        if (reading.Components is null) throw new JpegRefusedException("it holds no picture");
        return new JpegBlocks
        {
            Width = reading.Width,
            Height = reading.Height,
            Progressive = reading.Progressive,
            Components = reading.Components,
            Quant = reading.Quant,
            Kept = reading.Kept,
        };
    }

    public byte[] Write()
    {
        using var output = new MemoryStream();
        // The start marker is written first, whatever kept segments follow.
        output.WriteByte(0xFF); output.WriteByte(0xD8);
        // the kept segments first, as they came in
        foreach (var (marker, data) in Kept)
        {
            Segment(output, marker, data);
        }
        // the quantisation tables the components name, each in zigzag, with two bytes a number only where a table needs it
        var tables = Components.Select(c => c.Table).Distinct().Order().ToList();
        // Baseline allows only 8-bit quantisation tables. One number over 255 makes the frame an
        // extended one (0xC1) below. A table slot the components name but that was never filled
        // throws here.
        var wide = tables.Any(t => (Quant[t] ?? throw new InvalidDataException("The JPG names a quantisation table it does not have.")).Any(q => q > 255));
        using (var defines = new MemoryStream())
        {
            foreach (var t in tables)
            {
                var q = Quant[t];
                var w = q.Any(v => v > 255);
                // The high nibble is the precision, where 1 means two bytes per number, and the
                // low nibble is the slot.
                defines.WriteByte((byte)((w ? 16 : 0) | t));
                for (int i = 0; i < 64; i++)
                {
                    // Tables are held in natural order, and the file wants them in zigzag.
                    var v = q[ZigZag[i]];
                    if (w) defines.WriteByte((byte)(v >> 8));
                    defines.WriteByte((byte)v);
                }
            }
            Segment(output, 219, defines.ToArray());
        }
        // Precision 8, then height and width high byte first, then the component count.
        var frame = new List<byte> { 8, (byte)(Height >> 8), (byte)Height, (byte)(Width >> 8), (byte)Width, (byte)Components.Count };
        foreach (var c in Components)
        {
            frame.Add((byte)c.Id);
            frame.Add((byte)((c.H << 4) | c.V));
            frame.Add((byte)c.Table);
        }
        Segment(output, wide ? (byte)0xC1 : (byte)0xC0, frame.ToArray());
        // a single interleaved scan where an interleaved block holds few enough blocks for one, else a scan per component;
        // the symbols are counted first, so the Huffman tables can be fitted to them
        var scans = Components.Count > 1 && Components.Sum(c => c.H * c.V) <= 10
            ? [Enumerable.Range(0, Components.Count).ToArray()]
            : Enumerable.Range(0, Components.Count).Select(i => new[] { i }).ToList();
        // Index 256 is the extra symbol that Coder.Build reserves; real symbols fit in 0..255.
        var dcCounts = new long[2][]; var acCounts = new long[2][];
        for (int t = 0; t < 2; t++) { dcCounts[t] = new long[257]; acCounts[t] = new long[257]; }
        // This pass only counts. The writing pass below must visit the same blocks in the same
        // order, or a symbol could be met that was never given a code.
        foreach (var scan in scans) Encode(scan, TableOf, new Counter(dcCounts, acCounts));
        // a pair of Huffman tables for the first component and one for the others
        var coders = Enumerable.Range(0, Components.Count > 1 ? 2 : 1)
            .Select(t => (Dc: Coder.Build(dcCounts[t]), Ac: Coder.Build(acCounts[t]))).ToArray();
        using (var huffman = new MemoryStream())
        {
            for (int t = 0; t < coders.Length; t++)
            {
                // Each class-and-slot byte is class in the high nibble (0 for DC, 1 for AC) and
                // slot in the low nibble.
                coders[t].Dc.WriteTo(huffman, (0 << 4) | t);
                coders[t].Ac.WriteTo(huffman, (1 << 4) | t);
            }
            Segment(output, 196, huffman.ToArray());
        }
        // each scan's header, then its blocks coded with those tables
        foreach (var scan in scans)
        {
            var body = new List<byte> { (byte)scan.Length };
            foreach (var i in scan)
            {
                body.Add((byte)Components[i].Id);
                // The DC and AC tables of a component share one slot number.
                body.Add((byte)((TableOf(i) << 4) | TableOf(i)));
            }
            // Ss 0, Se 63 and Ah/Al 0 make a full sequential scan.
            body.AddRange([0, 63, 0]);
            Segment(output, 218, body.ToArray());
            // A fresh writer per scan, flushed at its end, leaves each scan on a byte boundary
            // before the next marker.
            var writer = new BitWriter(output);
            Encode(scan, TableOf, new Emitter(writer, coders.Select(c => c.Dc).ToArray(), coders.Select(c => c.Ac).ToArray()));
            writer.Flush();
        }
        output.WriteByte(0xFF); output.WriteByte(0xD9);
        return output.ToArray();

        // Component 0 uses slot 0 and every other component slot 1, so at most two table pairs are
        // written, as baseline allows.
        static int TableOf(int index) => index == 0 ? 0 : 1;
    }

    private static void Segment(Stream output, byte marker, byte[] body)
    {
        // A segment's length counts its own two bytes and must fit in 16 bits.
        if (body.Length + 2 > 65535) throw new InvalidDataException("A JPG segment is too long.");
        output.WriteByte(0xFF); output.WriteByte(marker);
        output.WriteByte((byte)((body.Length + 2) >> 8));
        output.WriteByte((byte)(body.Length + 2));
        output.Write(body);
    }

    /// <summary>
    /// What a block's symbols are handed to - counted by one, written out by the other.
    /// </summary>
    private interface ISymbols { void Dc(int table, int size, int bits); void Ac(int table, int symbol, int size, int bits); }

    /// <summary>Hands every block a scan holds to the symbols, in the order the scan lays them out - one component's own
    /// blocks row by row, or interleaved block by interleaved block.</summary>
    private void Encode(int[] scan, Func<int, int> tableOf, ISymbols symbols)
    {
        // Each component in the scan keeps its own DC prediction, starting at 0 for every scan.
        var prediction = new int[scan.Length];
        // A single-component scan covers only the component's own blocks, not the padded grid.
        // BlocksWide is still the row stride into Blocks.
        if (scan.Length == 1)
        {
            var i = scan[0]; var c = Components[i];
            var (across, down) = OwnBlocks(c);
            for (int mcuV = 0; mcuV < down; mcuV++)
                for (int mcuH = 0; mcuH < across; mcuH++)
                    Block(c.Blocks, (mcuV * c.BlocksWide + mcuH) * 64, tableOf(i), ref prediction[0], symbols);
            return;
        }
        // An interleaved scan walks every interleaved block and gives each component its H x V
        // blocks in turn.
        var mcusWide = (Width + 8 * MaxH - 1) / (8 * MaxH);
        var mcusHigh = (Height + 8 * MaxV - 1) / (8 * MaxV);
        for (int mcu = 0; mcu < mcusHigh; mcu++)
            for (int col = 0; col < mcusWide; col++)
                for (int s = 0; s < scan.Length; s++)
                {
                    var c = Components[scan[s]];
                    for (int v = 0; v < c.V; v++)
                        for (int h = 0; h < c.H; h++)
                            Block(c.Blocks, (((mcu * c.V + v) * c.BlocksWide + col * c.H + h) * 64), tableOf(scan[s]), ref prediction[s], symbols);
                }
    }

    /// <summary>One block's symbols: the difference of its DC number from the one before it, then the AC numbers as
    /// runs of zeros and sizes, each with its extra bits.</summary>
    private static void Block(short[] blocks, int at, int table, ref int prediction, ISymbols symbols)
    {
        var dc = blocks[at];
        var difference = dc - prediction;
        prediction = dc;
        var size = Size(difference);
        // A negative difference is sent as difference - 1 in size bits. For -3, size is 2 and the
        // bits are 00; for -2 they are 01.
        symbols.Dc(table, size, difference < 0 ? difference - 1 : difference);
        int zeros = 0;
        for (int k = 1; k < 64; k++)
        {
            var value = blocks[at + ZigZag[k]];
            if (value == 0) { zeros++; continue; }
            // Each 16 zeros before a nonzero number need a run-of-16 symbol. Trailing zeros never
            // reach here and are covered by the end-of-block symbol below.
            while (zeros > 15) { symbols.Ac(table, 0xF0, 0, 0); zeros -= 16; }
            size = Size(value);
            // The size has to fit the symbol's low nibble.
            if (size > 15) throw new InvalidDataException("A JPG coefficient is out of range.");
            symbols.Ac(table, (zeros << 4) | size, size, value < 0 ? value - 1 : value);
            zeros = 0;
        }
        // A block whose last number is nonzero ends without an end-of-block symbol.
        if (zeros > 0) symbols.Ac(table, 0x00, 0, 0);
    }

    /// <summary>
    /// The number of bits in the magnitude: 0 gives 0, 1 gives 1, 5 gives 3.
    /// </summary>
    private static int Size(int value)
    {
        value = Math.Abs(value);
        int bits = 0;
        while (value > 0) { bits++; value >>= 1; }
        return bits;
    }

    /// <summary>A Huffman table as a decoder reads it - a fast table for the short codes, and for each length the
    /// first code, the last code and where its symbols start.</summary>
    private sealed class Huffman
    {
        public readonly byte[] Symbols;
        /// <summary>
        /// There is one entry per 9-bit prefix, holding length &lt;&lt; 8 | symbol. Every code
        /// length is at least 1, so an entry of 0 means the code is longer than 9 bits.
        /// </summary>
        public readonly ushort[] Fast = new ushort[1 << 9];
        public readonly int[] MaxCode = new int[16 + 2];
        public readonly int[] MinCode = new int[16 + 1];
        public readonly int[] Offset = new int[16 + 1];

        public Huffman(byte[] counts, byte[] symbols)
        {
            Symbols = symbols;
            int code = 0, k = 0;
            for (int length = 1; length <= 16; length++)
            {
                int count = counts[length - 1];
                // the codes of a length have to fit in that many bits
                if (code + count > 1 << length) throw new InvalidDataException("The JPG is broken.");
                // Codes are canonical: consecutive within a length, and doubled on moving to the
                // next length.
                Offset[length] = k;
                MinCode[length] = code;
                for (int i = 0; i < count; i++)
                {
                    // A code of length L fills every 9-bit prefix it begins; with L = 7 that is 4
                    // entries.
                    if (length <= 9)
                        for (int rem = 9 - length, b = 0; b < (1 << rem); b++)
                            Fast[(code << rem) | b] = (ushort)((length << 8) | symbols[k]);
                    k++;
                    code++;
                }
                // -1 means no code of this length can match, since codes are never negative.
                MaxCode[length] = count > 0 ? code - 1 : -1;
                code <<= 1;
            }
            MaxCode[17] = int.MaxValue;
        }
    }

    private sealed class Reading
    {
        public int Width, Height;
        public bool Progressive;
        public Component[]? Components;
        public readonly ushort[][] Quant = new ushort[4][];
        public readonly List<(byte Signature, byte[] Body)> Kept = [];
        private readonly Huffman?[] _dc = new Huffman?[4], _ac = new Huffman?[4];
        private int _restart;
        private bool _sequential;
        private readonly byte[] _data;

        public Reading(byte[] data) => _data = data;

        private int MaxH => Components!.Max(c => c.H);
        private int MaxV => Components!.Max(c => c.V);

        public void Run()
        {
            // Reading starts after the two-byte start marker that Read checked.
            int position = 2;
            while (position < _data.Length)
            {
                if (_data[position] != 0xFF) { position++; continue; }
                // At the last byte the 0xFF is read again as its own marker, which counts as fill
                // and steps on to the end.
                var marker = _data[position + 1 < _data.Length ? position + 1 : position];
                if (marker == 0xFF) { position++; continue; }
                position += 2;
                if (marker == 0xD9) return;
                // Standalone markers carry no length.
                if (marker is 0xD0 or 0xD1 or 0xD2 or 0xD3 or 0xD4 or 0xD5 or 0xD6 or 0xD7 or 0x00 or 0x01) continue;
                if (position + 2 > _data.Length) throw Broken();
                int length = (_data[position] << 8) | _data[position + 1];
                if (length < 2 || position + length > _data.Length) throw Broken();
                var body = _data.AsSpan(position + 2, length - 2);
                // The position moves past the segment before it is handled. A scan then moves it
                // on past its coded bytes.
                position += length;
                // a marker there is no road through is refused as soon as it is met
                var why = FrameRefusal(marker);
                if (why is not null) throw new JpegRefusedException(why);
                switch (marker)
                {
                    case 0xC0 or 0xC1 or 0xC2: Frame(body, marker == 0xC2); break;
                    case 0xC4: Tables(body); break;
                    case 0xDB: Quantisation(body); break;
                    // This is the restart interval in interleaved blocks, or in blocks for a
                    // single-component scan; 0 means no restarts.
                    case 0xDD: _restart = body.Length >= 2 ? (body[0] << 8) | body[1] : 0; break;
                    case 0xDA: position = Scan(body, position); break;
                    // Only application segments (0xE0 to 0xEF) and comments (0xFE) are kept. Other
                    // markers not matched here are passed over.
                    case >= 0xE0 and (< 0xF0 or 0xFE): Kept.Add((marker, body.ToArray())); break;
                }
            }
        }

        private static InvalidDataException Broken() => new("The JPG is broken.");

        private void Frame(ReadOnlySpan<byte> body, bool progressive)
        {
            // A second frame header counts as broken.
            if (Components is not null) throw Broken();
            if (body.Length < 6) throw Broken();
            var precision = body[0];
            if (precision != 8) throw new JpegRefusedException($"it is a {precision}-bit JPG");
            Height = (body[1] << 8) | body[2];
            Width = (body[3] << 8) | body[4];
            var count = body[5];
            if (Height == 0) throw new JpegRefusedException("its height is given at its end");
            if (Width == 0 || count < 1 || count > 4 || body.Length < 6 + 3 * count) throw Broken();
            var frame = new (int Id, int H, int V, int Table)[count];
            for (int i = 0; i < count; i++)
            {
                // Per component: id, then sampling (H high nibble, V low), then table slot.
                var h = body[7 + 3 * i] >> 4; var v = body[7 + 3 * i] & 15;
                if (h < 1 || h > 4 || v < 1 || v > 4) throw Broken();
                // The table slot is masked to the four slots Quant has.
                frame[i] = (body[6 + 3 * i], h, v, body[8 + 3 * i] & 3);
            }
            var maxH = frame.Max(p => p.H);
            var maxV = frame.Max(p => p.V);
            Components = frame.Select(p =>
            {
                var (width, height) = GridFor(Width, Height, p.H, p.V, maxH, maxV);
                // The block count is multiplied in long so that an oversized picture is refused
                // rather than overflowing the array size.
                return new Component
                {
                    Id = p.Id, H = p.H, V = p.V, Table = p.Table, BlocksWide = width, BlocksHigh = height,
                    Blocks = (long)width * height * 64 <= int.MaxValue
                        ? new short[width * height * 64]
                        : throw new JpegRefusedException("it is too large"),
                };
            }).ToArray();
            Progressive = progressive;
            // In a sequential frame every scan is read as a full band, whatever its header says.
            _sequential = !progressive;
        }

        private void Tables(ReadOnlySpan<byte> body)
        {
            int p = 0;
            // A segment can hold several tables, each one byte of class and slot, 16 counts, then
            // the symbols. Fewer than 17 trailing bytes are ignored.
            while (p + 17 <= body.Length)
            {
                int cls = body[p] >> 4, slot = body[p] & 3;
                var counts = body.Slice(p + 1, 16).ToArray();
                int total = counts.Sum(c => c);
                if (p + 17 + total > body.Length) throw Broken();
                var symbols = body.Slice(p + 17, total).ToArray();
                var huffman = new Huffman(counts, symbols);
                if (cls == 0) _dc[slot] = huffman; else _ac[slot] = huffman;
                p += 17 + total;
            }
        }

        private void Quantisation(ReadOnlySpan<byte> body)
        {
            int p = 0;
            while (p < body.Length)
            {
                // A precision of 0 means one byte per number; any other value means two.
                var precision = body[p] >> 4; var slot = body[p] & 3;
                var table = new ushort[64];
                p++;
                for (int i = 0; i < 64; i++)
                {
                    if (p + (precision == 0 ? 1 : 2) > body.Length) throw Broken();
                    // the file carries the table in zigzag; it is held in natural order
                    table[ZigZag[i]] = precision == 0 ? body[p] : (ushort)((body[p] << 8) | body[p + 1]);
                    p += precision == 0 ? 1 : 2;
                }
                Quant[slot] = table;
            }
        }

        /// <summary>Decodes a scan's bits into the blocks it carries, and gives back where the scan's bytes end.</summary>
        private int Scan(ReadOnlySpan<byte> body, int start)
        {
            if (Components is null || body.Length < 1) throw Broken();
            int count = body[0];
            if (count < 1 || count > 4 || body.Length < 1 + 2 * count + 3) throw Broken();
            var scan = new (Component C, int Dc, int Ac)[count];
            for (int i = 0; i < count; i++)
            {
                var id = body[1 + 2 * i];
                var c = Components.FirstOrDefault(c => c.Id == id) ?? throw Broken();
                scan[i] = (c, body[2 + 2 * i] >> 4 & 3, body[2 + 2 * i] & 3);
            }
            int ss = body[1 + 2 * count], se = body[2 + 2 * count];
            int ah = body[3 + 2 * count] >> 4, al = body[3 + 2 * count] & 15;
            // a sequential scan covers the whole block whatever it says; a progressive one's band has to be one the
            // standard allows
            if (_sequential) { ss = 0; se = 63; ah = 0; al = 0; }
            else if (se > 63 || ss > se || (ss > 0 && count != 1) || (ss == 0 && se != 0)) throw Broken();
            // start is the first byte after the scan header, where the coded bits begin.
            var bits = new BitReader(_data, start);
            var numbers = new BlockDecoder(this, bits, ss, se, ah, al);
            int maxH = MaxH, maxV = MaxV;
            int across, down;
            // A single-component scan is walked over the component's own blocks, as in OwnBlocks;
            // an interleaved one over whole interleaved blocks.
            if (count == 1)
            {
                var (c, _, _) = scan[0];
                var cWidth = (Width * c.H + maxH - 1) / maxH;
                var cHeight = (Height * c.V + maxV - 1) / maxV;
                across = (cWidth + 7) / 8; down = (cHeight + 7) / 8;
            }
            else
            {
                across = (Width + 8 * maxH - 1) / (8 * maxH);
                down = (Height + 8 * maxV - 1) / (8 * maxV);
            }
            var prediction = new int[count];
            for (int block = 0; block < across * down; block++)
            {
                // At each restart, leftover bits are dropped, the DC predictions go back to 0, and
                // an open end-of-band run is cleared.
                if (_restart > 0 && block > 0 && block % _restart == 0)
                {
                    bits.Restart();
                    Array.Clear(prediction);
                    numbers.EobRun = 0;
                }
                if (count == 1)
                {
                    var (c, td, ta) = scan[0];
                    // A slot no table was read into arrives as null, and BlockDecoder throws on
                    // it.
                    numbers.Block(c.Blocks, (block / across * c.BlocksWide + block % across) * 64, _dc[td]!, _ac[ta]!, ref prediction[0]);
                    continue;
                }
                var mcuH = block % across;
                var mcuV = block / across;
                for (int s = 0; s < count; s++)
                {
                    var (c, td, ta) = scan[s];
                    for (int v = 0; v < c.V; v++)
                        for (int h = 0; h < c.H; h++)
                        {
                            var at = ((mcuV * c.V + v) * c.BlocksWide + mcuH * c.H + h) * 64;
                            numbers.Block(c.Blocks, at, _dc[td]!, _ac[ta]!, ref prediction[s]);
                        }
                }
            }
            // the scan's bytes run on to the next marker that is neither a stuffed byte nor a restart
            var bit = bits.Position;
            while (bit + 1 < _data.Length && (_data[bit] != 0xFF || _data[bit + 1] is 0x00 or (>= 0xD0 and <= 0xD7))) bit++;
            // The position returned is the 0xFF of the next real marker, which Run reads next.
            return bit;
        }
    }

    /// <summary>A Huffman table built from the counted symbols, its codes no longer than 16 bits, and the code it gives
    /// each symbol.</summary>
    private sealed class Coder
    {
        private readonly byte[] _counts = new byte[16];
        private readonly List<byte> _symbols = [];
        private readonly int[] _code = new int[256];
        private readonly int[] _length = new int[256];

        /// <summary>
        /// This fits code lengths to the counts by merging the two lightest entries until one is
        /// left. Lengths over 16 are then folded back.
        /// </summary>
        public static Coder Build(long[] frequencies)
        {
            var coder = new Coder();
            var weight = (long[])frequencies.Clone();
            // how deep each symbol ends up in the tree, and the symbol each one was merged with, chained
            var others = new int[257];
            // others counts each symbol's depth; replaced chains together the symbols merged into
            // one entry.
            var replaced = Enumerable.Repeat(-1, 257).ToArray();
            // a symbol no scan uses, so that no code is all ones
            weight[256] = 1;
            while (true)
            {
                // Ties go to the highest index; the second pick skips the first.
                int least1 = -1, least2 = -1;
                long w = long.MaxValue;
                for (int i = 0; i <= 256; i++)
                    if (weight[i] > 0 && weight[i] <= w) { w = weight[i]; least1 = i; }
                w = long.MaxValue;
                for (int i = 0; i <= 256; i++)
                    if (weight[i] > 0 && weight[i] <= w && i != least1) { w = weight[i]; least2 = i; }
                if (least2 < 0) break;
                // Every symbol on either merged chain moves one level deeper. The two chains are
                // then joined end to end.
                weight[least1] += weight[least2];
                weight[least2] = 0;
                others[least1]++;
                while (replaced[least1] >= 0) { least1 = replaced[least1]; others[least1]++; }
                replaced[least1] = least2;
                others[least2]++;
                while (replaced[least2] >= 0) { least2 = replaced[least2]; others[least2]++; }
            }
            // how many symbols there are of each length, the codes longer than 16 bits folded back under it while keeping
            // the tree whole
            var lengths = new int[33];
            // Depths over 32 are counted as 32.
            for (int i = 0; i <= 256; i++)
                if (others[i] > 0) lengths[Math.Min(others[i], 32)]++;
            for (int i = 32; i > 16; i--)
                while (lengths[i] > 0)
                {
                    // Two codes at length i become one at i - 1. A code at a shorter length j is
                    // split into two at j + 1. This keeps the set of codes prefix-free and
                    // complete.
                    int j = i - 2;
                    for (; lengths[j] == 0; j--) ;
                    lengths[i] -= 2;
                    lengths[i - 1]++;
                    lengths[j + 1] += 2;
                    lengths[j]--;
                }
            // the unused symbol's code taken back out of the longest length
            int last = 16;
            // The reserved symbol was among the longest. Taking one code off the longest length
            // leaves the all-ones code unused.
            for (; lengths[last] == 0; last--) ;
            lengths[last]--;
            // The per-length counts are what the Huffman segment carries.
            for (int i = 1; i <= 16; i++) coder._counts[i - 1] = (byte)lengths[i];
            // the symbols laid out shortest code first
            for (int length = 1; length <= 32; length++)
                for (int symbol = 0; symbol < 256; symbol++)
                    if (others[symbol] == length) coder._symbols.Add((byte)symbol);
            int code = 0, position = 0;
            // Codes are given in the same canonical order the reader's Huffman class rebuilds them
            // in.
            for (int length = 1; length <= 16; length++)
            {
                for (int i = 0; i < coder._counts[length - 1]; i++)
                {
                    coder._code[coder._symbols[position]] = code;
                    coder._length[coder._symbols[position]] = length;
                    position++;
                    code++;
                }
                code <<= 1;
            }
            return coder;
        }

        /// <summary>Writes a symbol's code.</summary>
        public void Put(BitWriter writer, int symbol)
        {
            int length = _length[symbol];
            // A symbol counted zero times has no code, so the two passes must agree.
            if (length == 0) throw new InvalidDataException("A JPG symbol has no code.");
            writer.Put(_code[symbol], length);
        }

        public void WriteTo(Stream output, int classAndId)
        {
            output.WriteByte((byte)classAndId);
            output.Write(_counts);
            foreach (var s in _symbols) output.WriteByte(s);
        }
    }

    /// <summary>Writes the bits of a scan, a zero stuffed after every 0xFF byte.</summary>
    private sealed class BitWriter
    {
        private readonly Stream _output;
        private ulong _buffer;
        private int _count;

        public BitWriter(Stream output) => _output = output;

        public void Put(int value, int length)
        {
            if (length == 0) return;
            // Only the low length bits of value are kept. Bits above _count in the buffer are
            // never read.
            _buffer = (_buffer << length) | ((uint)value & ((1u << length) - 1));
            _count += length;
            while (_count >= 8)
            {
                var b = (byte)(_buffer >> (_count - 8));
                _output.WriteByte(b);
                // A 0xFF in the data is followed by 0x00, so a reader does not take it for a
                // marker.
                if (b == 0xFF) _output.WriteByte(0x00);
                _count -= 8;
            }
        }

        /// <summary>
        /// The last byte is filled with one bits; with 3 bits left, 5 ones follow.
        /// </summary>
        public void Flush()
        {
            // the last byte padded out with ones
            if (_count > 0) Put((1 << (8 - _count)) - 1, 8 - _count);
            _buffer = 0;
            _count = 0;
        }
    }

    /// <summary>Decodes a block of a scan - a sequential scan's whole block, or a progressive scan's band or refinement.</summary>
    private sealed class BlockDecoder(Reading reading, BitReader bits, int ss, int se, int ah, int al)
    {
        /// <summary>
        /// Only a non-progressive frame read over the full band takes the one-pass path.
        /// </summary>
        private readonly bool _sequential = ss == 0 && se == 63 && ah == 0 && al == 0 && !reading.Progressive;

        public int EobRun;

        /// <summary>Decodes one block's part of the scan into the blocks, the DC prediction carried from block to block.</summary>
        public void Block(short[] blocks, int at, Huffman dc, Huffman ac, ref int prediction)
        {
            if (_sequential)
            {
                Sequential(blocks, at, dc ?? throw Missing(), ac ?? throw Missing(), ref prediction);
                return;
            }
            if (ss == 0)
            {
                // DC scans carry the first value shifted up by al, or one refinement bit at al.
                if (ah == 0)
                {
                    var size = bits.Decode(dc ?? throw Missing());
                    var difference = size == 0 ? 0 : Extend(bits.Get(size), size);
                    prediction += difference;
                    blocks[at] = (short)(prediction << al);
                }
                else if (bits.Get(1) != 0) blocks[at] |= (short)(1 << al);
                return;
            }
            if (ah == 0) AcFirst(blocks, at, ac ?? throw Missing());
            else AcRefine(blocks, at, ac ?? throw Missing());
        }

        private static InvalidDataException Missing() => new("The JPG names a Huffman table it does not have.");

        /// <summary>A sequential scan's whole block.</summary>
        private void Sequential(short[] blocks, int at, Huffman dc, Huffman ac, ref int prediction)
        {
            var size = bits.Decode(dc);
            prediction += size == 0 ? 0 : Extend(bits.Get(size), size);
            blocks[at] = (short)prediction;
            for (int k = 1; k < 64; k++)
            {
                var symbol = bits.Decode(ac);
                var zeros = symbol >> 4;
                size = symbol & 15;
                // A size of 0 is either end of block or, with 15 zeros, a run of 16; k += 15 and
                // the loop's k++ make the 16.
                if (size == 0)
                {
                    if (zeros != 15) break;
                    k += 15;
                    continue;
                }
                // A run that would pass position 63 makes the file broken.
                k += zeros;
                if (k > 63) throw new InvalidDataException("The JPG is broken.");
                blocks[at + ZigZag[k]] = (short)Extend(bits.Get(size), size);
            }
        }

        /// <summary>A first visit to an AC band.</summary>
        private void AcFirst(short[] blocks, int at, Huffman ac)
        {
            // A block inside an end-of-band run has nothing in this band.
            if (EobRun > 0) { EobRun--; return; }
            for (int k = ss; k <= se; k++)
            {
                var symbol = bits.Decode(ac);
                var zeros = symbol >> 4;
                var size = symbol & 15;
                if (size != 0)
                {
                    k += zeros;
                    if (k > 63) throw new InvalidDataException("The JPG is broken.");
                    blocks[at + ZigZag[k]] = (short)(Extend(bits.Get(size), size) << al);
                }
                else if (zeros != 15)
                {
                    // The run counts 2^zeros plus the extra bits, this block included. With zeros
                    // 2 and bits 01 that is 5 blocks, with 4 still to skip.
                    EobRun = (1 << zeros) - 1;
                    if (zeros > 0) EobRun += bits.Get(zeros);
                    break;
                }
                else k += 15;
            }
        }

        /// <summary>A later visit to an AC band, refining the numbers already there by one more bit.</summary>
        private void AcRefine(short[] blocks, int at, Huffman ac)
        {
            // levels is +2^al and backwards is -2^al, the step one refinement bit adds to a
            // magnitude.
            int levels = 1 << al, backwards = -1 << al;
            int k = ss;
            if (EobRun == 0)
            {
                for (; k <= se; k++)
                {
                    var symbol = bits.Decode(ac);
                    var zeros = symbol >> 4;
                    var size = symbol & 15;
                    // A new number has size 1, so one bit gives its sign and its value is ±2^al.
                    if (size != 0) size = bits.Get(1) != 0 ? levels : backwards;
                    else if (zeros != 15)
                    {
                        // Not lowered by one here: the decrement below counts this block after its
                        // refinement bits are read.
                        EobRun = 1 << zeros;
                        if (zeros > 0) EobRun += bits.Get(zeros);
                        break;
                    }
                    // Nonzero numbers passed on the way each take a correction bit and do not
                    // count against the zero run. The new number lands on the zero after the run.
                    do
                    {
                        var blockAt = at + ZigZag[k];
                        var value = blocks[blockAt];
                        // A correction adds a step only when the bit at al is not already set,
                        // moving away from zero.
                        if (value != 0)
                        {
                            if (bits.Get(1) != 0 && (value & levels) == 0)
                                blocks[blockAt] = (short)(value >= 0 ? value + levels : value + backwards);
                        }
                        else if (--zeros < 0) break;
                        k++;
                    } while (k <= se);
                    // k <= 63 keeps the write inside the block when the run reaches the band's
                    // end.
                    if (size != 0 && k <= 63) blocks[at + ZigZag[k]] = (short)size;
                }
            }
            // Inside a run the band has no new numbers, only the correction bits of those already
            // nonzero.
            if (EobRun > 0)
            {
                for (; k <= se; k++)
                {
                    var blockAt = at + ZigZag[k];
                    var value = blocks[blockAt];
                    if (value != 0 && bits.Get(1) != 0 && (value & levels) == 0)
                        blocks[blockAt] = (short)(value >= 0 ? value + levels : value + backwards);
                }
                EobRun--;
            }
        }

        /// <summary>
        /// This undoes the coder's difference - 1. With size 2, 0 and 1 give -3 and -2; 2 and 3
        /// stay.
        /// </summary>
        private static int Extend(int value, int size) => value < (1 << (size - 1)) ? value - (1 << size) + 1 : value;
    }

    /// <summary>The bits of a scan as they arrive, the stuffed bytes taken out and a marker ending them.</summary>
    private sealed class BitReader
    {
        private readonly byte[] _data;
        private int _pos;
        private uint _buffer;
        private int _count;
        private bool _marker;

        public BitReader(byte[] data, int start) { _data = data; _pos = start; }

        /// <summary>The position just past what the reader has taken from the bytes.</summary>
        public int Position => _pos;

        private void Fill()
        {
            // The buffer is held top-aligned and filled to at least 25 bits, enough for a 16-bit
            // code or extra bits.
            while (_count <= 24)
            {
                int b = 0;
                if (!_marker && _pos < _data.Length)
                {
                    b = _data[_pos];
                    // 0xFF 0x00 is a data 0xFF. Any other 0xFF starts a marker: reading stops
                    // there, _pos is left on it, and zeros are fed from then on.
                    if (b == 0xFF)
                    {
                        // The end of the data is treated as if a marker followed.
                        var next = _pos + 1 < _data.Length ? _data[_pos + 1] : 0xD9;
                        if (next == 0x00) { _pos += 2; }
                        else { _marker = true; b = 0; }
                    }
                    else _pos++;
                }
                _buffer |= (uint)b << (24 - _count);
                _count += 8;
            }
        }

        public int Get(int n)
        {
            if (n == 0) return 0;
            Fill();
            var value = _buffer >> (32 - n);
            _buffer <<= n;
            _count -= n;
            return (int)value;
        }

        public int Decode(Huffman table)
        {
            Fill();
            // The top 9 bits index the fast table without using them up.
            var fast = table.Fast[_buffer >> 23];
            if (fast != 0)
            {
                var length = fast >> 8;
                _buffer <<= length;
                _count -= length;
                return fast & 0xFF;
            }
            // The slow path starts again from the first bit, since the fast lookup took nothing.
            int code = 0;
            for (int length = 1; length <= 16; length++)
            {
                code = (code << 1) | Get(1);
                if (code <= table.MaxCode[length])
                    return table.Symbols[table.Offset[length] + code - table.MinCode[length]];
            }
            throw new InvalidDataException("The JPG is broken: a code its tables do not have.");
        }

        /// <summary>A restart - the bits left over dropped and the reading taken on past the next restart marker.</summary>
        public void Restart()
        {
            // The bits left before a restart marker are padding and are dropped.
            _buffer = 0;
            _count = 0;
            _marker = false;
            // The search runs from where reading stopped, which may already be the marker, and
            // goes on just past it.
            while (_pos + 1 < _data.Length)
            {
                if (_data[_pos] == 0xFF && _data[_pos + 1] is >= 0xD0 and <= 0xD7) { _pos += 2; break; }
                _pos++;
            }
        }
    }

    /// <summary>Counts the symbols each table is to code.</summary>
    private sealed class Counter(long[][] dc, long[][] ac) : ISymbols
    {
        /// <summary>
        /// Counts are indexed by size for DC and by the run-and-size symbol for AC.
        /// </summary>
        public void Dc(int table, int size, int bits) => dc[table][size]++;
        public void Ac(int table, int symbol, int size, int bits) => ac[table][symbol]++;
    }

    /// <summary>Writes each symbol with its table's code, followed by its extra bits.</summary>
    private sealed class Emitter(BitWriter writer, Coder[] dc, Coder[] ac) : ISymbols
    {
        /// <summary>
        /// A size of 0 writes the code alone, since BitWriter.Put writes nothing for length 0.
        /// </summary>
        public void Dc(int table, int size, int bits) { dc[table].Put(writer, size); writer.Put(bits, size); }
        public void Ac(int table, int symbol, int size, int bits) { ac[table].Put(writer, symbol); writer.Put(bits, size); }
    }
}

/// <summary>What the JPG block code throws on a JPG it cannot take apart or put together again; Why says why.</summary>
public sealed class JpegRefusedException(string why) : Exception(why)
{
    /// <summary>
    /// Why holds the same text as Message.
    /// </summary>
    public string Why { get; } = why;
}
