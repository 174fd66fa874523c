/*
 * Reads TIFF or PNG bytes into pages of decoded pixels plus the metadata needed to rebuild the
 * file, and writes them back in the same format. For a TIFF, each directory in the chain becomes a
 * StoredPage whose raw tag bytes are copied into a TiffDirectory, with directories below pointer
 * tags nested inside it. Writing lays out each page's strips, then its directories below, then its
 * table, and patches the previous next-directory link to point at that table. For a PNG, the
 * chunks are kept in order with one placeholder where the image data went. The joined IDAT data is
 * inflated and unfiltered on read, then refiltered on write. A BigTIFF, a compression that cannot
 * be written again or a nonstandard PNG method raises PictureRefusedException, while malformed
 * input raises InvalidDataException.
 */
using System.Buffers.Binary;
using System.Text;

namespace ArchiveTools.Shared.Processing.Imaging.Codecs;

/// <summary>
/// A TIFF or PNG picture read into its pixels and its metadata, so that it can be written again in
/// the format it came in. A format, a compression or a layout that cannot be written again is refused.
/// </summary>
public sealed class StoredPicture
{
    /// <summary>
    /// True when the TIFF is big-endian ("MM"). It is set only by ReadTiff, from the first
    /// directory, and WriteTiff reuses it because copied tag bytes are still in the input's byte
    /// order.
    /// </summary>
    private bool _motorola;

    /// <summary>
    /// Serves both as the IDAT chunk name and as the marker of the placeholder entry in
    /// PngChunks.Kept.
    /// </summary>
    private const string PixelsHere = "IDAT";

    /// <summary> Whether the picture came from a PNG rather than a TIFF. </summary>
    public bool IsPng { get; }

    /// <summary> The pages, in the order of the document - a single one for PNG. </summary>
    public IReadOnlyList<StoredPage> Pages => _pages;
    /// <summary>
    /// Filled only while reading. ReadPng adds exactly one page, and WritePng writes only the
    /// first.
    /// </summary>
    private readonly List<StoredPage> _pages = [];

    /// <summary>
    /// Whether a TIFF compression is one whose pages can be read and written again.
    /// </summary>
    public static bool Writable(int compression)
    {
        // TiffPage checks this last, after its own refusals for compressions 2, 6 and 7, so a
        // value added here must also be decodable on read and producible by page.Strip on write.
        return compression is 1 or 3 or 4 or 5 or 8 or 32773 or 32946;
    }
    
    private StoredPicture(bool png)
    {
        IsPng = png;
    }

    /// <summary> Opens a TIFF or a PNG, or refuses it. </summary>
    public static StoredPicture Read(byte[] data)
    {
        // The PNG signature is tried first, and anything matching neither format is refused.
        if (Png.Is(data))
        {
            return ReadPng(data);
        }

        if (Tiff.Is(data))
        {
            return ReadTiff(data);
        }

        throw new PictureRefusedException("it is not a TIFF or a PNG");
    }

    /// <summary> Writes the picture as it was opened, in the format it came in. </summary>
    public byte[] Write()
    {
        return IsPng ? WritePng() : WriteTiff();
    }

    /// <summary>
    /// Reads the compression of each page of a TIFF. A BigTIFF is not read; it is reported with
    /// MustMove set and no pages.
    /// </summary>
    public static (bool MustMove, IReadOnlyList<int> Kinds) TiffPages(Stream stream)
    {
        var kinds = new List<int>();

        // TiffPages only collects the compression tag, defaulting to 1 when absent, and decodes no
        // pixels.
        var ifd = TiffIfd.First(stream);
        var seen = new HashSet<long>();

        if (ifd.Big)
        {
            return (true, kinds);
        }

        while (true)
        {
            kinds.Add((int)ifd.Number(259, 1));

            // The walk stops at a zero link, at an offset already followed, or once more than
            // 100000 pages have been listed, so a cyclic or very long chain still ends.
            if (ifd.NextAt == 0 || !seen.Add(ifd.NextAt) || kinds.Count > 100000)
            {
                break;
            }

            ifd = TiffIfd.At(stream, ifd.Motorola, false, ifd.NextAt);
        }

        return (false, kinds);
    }

    /// <summary>
    /// Copies every tag's stored bytes as they are, except pointer tags, whose directories are read
    /// recursively and kept in Below. A pointer is followed only from depth 0, 1 or 2, so
    /// directories at depth 3 keep no pointers. A pointer whose directory fails to read disappears
    /// entirely, because the loop continues without keeping its tag.
    /// </summary>
    private static TiffDirectory DirectoryOf(TiffIfd ifd, Stream stream, int depth)
    {
        var directory = new TiffDirectory();

        foreach (int tag in ifd.Tags)
        {
            if (Pointers.Contains(tag))
            {
                if (depth <= 2)
                {
                    var at = ifd.Number(tag, 0);

                    if (at > 0)
                    {
                        try
                        {
                            directory.Below[tag] = DirectoryOf(TiffIfd.At(stream, ifd.Motorola, false, at), stream, depth + 1);
                        }
                        catch (Exception e) when (e is InvalidDataException or EndOfStreamException)
                        {
                            // A directory below that cannot be read is left out.
                        }
                    }
                }

                continue;
            }

            var (type, count) = ifd.Entry(tag);
            var bytes = ifd.Bytes(tag);

            // A tag for which ifd.Bytes gives null is not kept.
            if (bytes != null)
            {
                directory.Tags[tag] = new TiffValue(type, count, bytes);
            }
        }

        return directory;
    }

    private static StoredPicture ReadTiff(byte[] data)
    {
        // The stream is read-only; it is used only to follow directory offsets.
        Stream stream = new MemoryStream(data, false);

        TiffIfd ifd;
        try
        {
            ifd = TiffIfd.First(stream);
        }
        catch (EndOfStreamException)
        {
            throw new InvalidDataException("The TIFF is broken.");
        }

        if (ifd.Big)
        {
            throw new PictureRefusedException("it is a BigTIFF, which is not written again");
        }

        // The byte order of the first directory is taken for the whole picture and for writing.
        var picture = new StoredPicture(false) { _motorola = ifd.Motorola };
        var seen = new HashSet<long>();

        try
        {
            while (true)
            {
                // The page is decoded before the next link is checked, and seen stops a chain that
                // points back to an offset it has already followed.
                picture._pages.Add(TiffPage(data, stream, ifd));

                if (ifd.NextAt == 0 || !seen.Add(ifd.NextAt))
                {
                    break;
                }

                ifd = TiffIfd.At(stream, ifd.Motorola, false, ifd.NextAt);
            }
        }
        catch (EndOfStreamException)
        {
            throw new InvalidDataException("The TIFF is broken.");
        }

        return picture;
    }

    /// <summary>
    /// Builds one StoredPage from a directory. Unsupported compressions are refused before any
    /// pixels are decoded.
    /// </summary>
    private static StoredPage TiffPage(byte[] data, Stream stream, TiffIfd ifd)
    {
        var p = Tiff.PageOf(ifd);

        switch (p.Compression)
        {
            case 6:
                throw new PictureRefusedException("it holds a JPG in the old way of TIFF 6.0, which cannot be written again");

            case 2:
                throw new PictureRefusedException("its compression, CCITT 1D, cannot be written again");

            case 7:
                throw new PictureRefusedException("it holds a JPG");
        }

        if (!Writable(p.Compression))
        {
            throw new PictureRefusedException($"its compression ({p.Compression}) cannot be written again");
        }

        // Planar configuration 2 stores each sample in its own plane. For example, RGB with Planar
        // 2 gives 3 planes of 1 sample each, while chunky RGB gives 1 plane of 3 samples.
        int planeCount = p.Planar == 2 ? p.Samples : 1;
        int planeSamples = p.Planar == 2 ? 1 : p.Samples;

        var planes = Tiff.Planes(data, ifd, p, planeCount, planeSamples, p.Bits,
            (raw, width, height, rowBytes) => Tiff.Decompress(p, raw, width, height, rowBytes));

        stream.Position = 0;

        // Photometric 0 is WhiteIsZero and 5 is separated (CMYK). Palette entries carry no alpha
        // in TIFF, so every entry is made opaque with 255.
        var page = new StoredPage(new StoredPixels(p.Width, p.Height, p.Bits, planeSamples, planes, ifd.Motorola))
        {
            Directory = DirectoryOf(ifd, stream, 0),
            
            Compression = p.Compression,
            Predictor = p.Predictor,
            T4Options = p.T4Options,
            DpiX = p.DpiX,
            DpiY = p.DpiY,
            Orientation = p.Orientation,
            
            WhiteIsZero = p.Photometric == 0,
            Cmyk = p.Photometric == 5,
            ColourSamples = p.ColourSamples,
            Palette = p.Palette?.Select(c => new StoredColour(c.R, c.G, c.B, 255)).ToArray()
        };

        return page;
    }

    /// <summary>
    /// Writes the header with a zero first-directory offset, then for each page its strips, its
    /// directories below and its table. Each table's address is written back into the slot left by
    /// the previous one.
    /// </summary>
    private byte[] WriteTiff()
    {
        var output = new MemoryStream();
        var motorola = _motorola;

        // Writes value in the file's byte order. For example, 42 in 2 bytes becomes 2A 00 for "II"
        // and 00 2A for "MM".
        void Integer(long value, int bytes)
        {
            var word = new byte[bytes];

            for (int b = 0; b < bytes; b++)
            {
                word[motorola ? bytes - 1 - b : b] = (byte)(value >> 8 * b);
            }

            output.Write(word);
        }

        // Like Integer, but returns the bytes so they can become a tag value instead of being
        // written.
        byte[] Word(long value, int bytes)
        {
            var word = new byte[bytes];

            for (int b = 0; b < bytes; b++)
            {
                word[motorola ? bytes - 1 - b : b] = (byte)(value >> 8 * b);
            }

            return word;
        }

        // Pads the output to an even length so that the following value or table starts on a word
        // boundary, as TIFF expects for offsets.
        void Word16()
        {
            if (output.Length % 2 != 0)
            {
                output.WriteByte(0);
            }
        }

        (long TableAfter, long Next) WriteTable(SortedDictionary<int, TiffValue> tags)
        {
            // A value of more than four bytes is written ahead of the table and takes an address.

            var elsewhere = new Dictionary<int, long>();

            // The first pass writes every value longer than 4 bytes, each word-aligned, and
            // records its offset so the entry can point at it.
            foreach (var (tag, value) in tags)
            {
                if (value.Bytes.Length > 4)
                {
                    Word16();
                    elsewhere[tag] = output.Length;
                    output.Write(value.Bytes);
                }
            }

            Word16();
            var table = output.Length;

            // The table starts with a 2-byte entry count. SortedDictionary yields the entries in
            // ascending tag order, which TIFF requires.
            Integer(tags.Count, 2);

            foreach (var (tag, value) in tags)
            {
                Integer(tag, 2);
                Integer(value.Type, 2);
                Integer(value.Count, 4);

                if (elsewhere.TryGetValue(tag, out var at))
                {
                    Integer(at, 4);
                }
                else
                {
                    // A value of up to 4 bytes sits left-justified in the 4-byte field, padded
                    // with zeros.
                    var bytes = new byte[4];
                    value.Bytes.CopyTo(bytes, 0);
                    output.Write(bytes);
                }
            }

            // The offset of the next-directory slot is returned so the caller can patch it. Zero
            // marks the end of the chain.
            var next = output.Length;
            Integer(0, 4);

            return (table, next);
        }

        // Writes the nested directories depth-first, before their parent, so each child's offset
        // is known when the parent's pointer tag is filled in as a single LONG. These tables keep
        // a zero next link.
        long WriteEndIfd(TiffDirectory directory)
        {
            var all = new SortedDictionary<int, TiffValue>(directory.Tags);

            // The address of a directory below is a single LONG.

            foreach (var (tag, below) in directory.Below)
            {
                all[tag] = new TiffValue(4, 1, Word(WriteEndIfd(below), 4));
            }

            return WriteTable(all).TableAfter;
        }

        // Wraps values as a LONG (type 4) array of 4-byte words in file order.
        TiffValue Numbers(IEnumerable<long> values)
        {
            var v = values.ToArray();
            return new TiffValue(4, v.Length, v.SelectMany(x => Word(x, 4)).ToArray());
        }

        // The header is the byte-order mark and 42, followed by a 4-byte slot at offset 4 for the
        // first table's address, which previous tracks.
        output.Write(motorola ? "MM"u8 : "II"u8);
        Integer(42, 2);

        long previous = output.Length;
        Integer(0, 4);

        foreach (var page in _pages)
        {
            var pixels = page.Pixels;
            // Each plane becomes one strip, so a page has as many strips as planes.
            var planes = pixels.Planes.Select(page.Strip).ToArray();
            var offsets = new long[planes.Length];

            for (int i = 0; i < planes.Length; i++)
            {
                Word16();
                offsets[i] = output.Length;
                output.Write(planes[i]);
            }

            // Every value is carried over except those that describe the layout, which are made anew.

            var tags = new SortedDictionary<int, TiffValue>();

            // Only the stored bytes of the remaining tags are carried over, in the input byte
            // order.
            foreach (var (tag, value) in page.Directory.Tags)
            {
                if (!MadeAnew.Contains(tag))
                {
                    tags[tag] = value;
                }
            }

            // Directories below are written after this page's strips but before its table, and
            // their new offsets replace the old pointer values.
            foreach (var (tag, below) in page.Directory.Below)
            {
                tags[tag] = new TiffValue(4, 1, Word(WriteEndIfd(below), 4));
            }

            // RowsPerStrip is set to the full height to match one strip per plane. For example,
            // planar RGB gets 3 offsets and 3 byte counts.
            tags[256] = Numbers([pixels.Width]);
            tags[257] = Numbers([pixels.Height]);
            tags[273] = Numbers(offsets);
            tags[278] = Numbers([pixels.Height]);
            tags[279] = Numbers(planes.Select(s => (long)s.Length));

            var (table, at) = WriteTable(tags);

            // The previous link of the chain is pointed at this page's table.

            var end = output.Length;
            // The writer jumps back to the previous slot to write this table's address, then
            // returns to the end. The slot starts at offset 4 and later becomes the prior table's
            // next link.
            output.Position = previous;
            Integer(table, 4);
            output.Position = end;
            previous = at;
        }

        // Offsets are 4-byte words, so a file past uint.MaxValue could not be addressed. This is
        // checked only after everything has been written.
        if (output.Length > uint.MaxValue)
        {
            throw new PictureRefusedException("it would be larger than a TIFF can be");
        }

        return output.ToArray();
    }

    /// <summary>
    /// The Exif, GPS and Interoperability directory pointer tags, whose targets DirectoryOf reads
    /// into Below.
    /// </summary>
    private static readonly int[] Pointers = [0x8769, 0x8825, 0xA005];

    // What is taken off the page, because it describes the layout.

    private static readonly HashSet<int> MadeAnew = [256, 257, 266, 273, 278, 279, 288, 289, 322, 323, 324, 325, 330, 513, 514];

    // The chunks whose meaning is known, which are kept even when the pixels have been moved.

    private static readonly HashSet<string> KnownChunks =
    [
        "PLTE", "tRNS", "cHRM", "gAMA", "iCCP", "sBIT", "sRGB", "cICP", "mDCv", "cLLi", "bKGD", "hIST", "pHYs", "sPLT", "tEXt", "zTXt", "iTXt", "tIME", "eXIf"
    ];

    /// <summary> One value of a TIFF directory: its type, its count and its bytes as they are stored. </summary>
    internal sealed record TiffValue(int Type, long Count, byte[] Bytes);

    internal sealed class TiffDirectory
    {
        /// <summary> The values of the directory, in the words they are stored with. </summary>
        public readonly SortedDictionary<int, TiffValue> Tags = new();

        /// <summary> The directories that are kept aside under the tags that point at them. </summary>
        public readonly SortedDictionary<int, TiffDirectory> Below = new();
    }

    /// <summary>
    /// Keeps the IHDR fields that WritePng needs. The compression and filter method bytes are not
    /// kept, because ReadPng accepts only 0 for both.
    /// </summary>
    internal sealed class PngChunks
    {
        public int BitDepth, ColourType, Interlace;

        /// <summary> The chunks in their order, type and body, with an empty one where the image data went. </summary>
        public readonly List<(string Name, byte[] Bytes)> Kept = [];
    }

    /// <summary>
    /// Walks the chunks from offset 8, just past the signature, skipping each 4-byte CRC. All IDAT
    /// bodies are joined into one stream before any pixels are decoded.
    /// </summary>
    private static StoredPicture ReadPng(byte[] data)
    {
        var chunks = new PngChunks();
        var idat = new MemoryStream();

        int at = 8, width = 0, height = 0;
        byte[] palette = null, transparency = null;
        double dpiX = 0, dpiY = 0;
        bool seen = false;

        while (at + 8 <= data.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(at));
            var type = Encoding.ASCII.GetString(data, at + 4, 4);

            // The check is done in long, so a length near int.MaxValue cannot overflow the end
            // position.
            if (length < 0 || at + 12L + length > data.Length)
            {
                throw new InvalidDataException("The PNG is broken.");
            }

            var body = data.AsSpan(at + 8, length);
            var copy = body.ToArray();
            at += 12 + length;

            // IEND ends the walk and is not kept, and any bytes after it are ignored. WritePng
            // writes its own IEND.
            if (type == "IEND")
            {
                break;
            }

            switch (type)
            {
                case "IHDR":

                    if (length >= 13)
                    {
                        width = BinaryPrimitives.ReadInt32BigEndian(copy);
                        height = BinaryPrimitives.ReadInt32BigEndian(copy.AsSpan(4));
                        chunks.BitDepth = copy[8];
                        chunks.ColourType = copy[9];
                        chunks.Interlace = copy[12];
                        seen = true;

                        if (width <= 0 || height <= 0)
                        {
                            throw new InvalidDataException("The PNG is broken.");
                        }

                        // The compression and filter method bytes must be 0, and interlace must be
                        // 0 or 1 (Adam7).
                        if (copy[10] != 0 || copy[11] != 0 || copy[12] > 1)
                        {
                            throw new PictureRefusedException("it is compressed in a way PNG does not define");
                        }

                        // A full IHDR is not kept, because WritePng builds a new one from the
                        // pixels.
                        continue;
                    }

                    break;

                case PixelsHere:

                    if (!seen)
                    {
                        throw new InvalidDataException("The PNG is broken.");
                    }

                    // Only the first IDAT leaves a placeholder, so on writing all image data goes
                    // back at the position of the first IDAT.
                    if (idat.Length == 0)
                    {
                        chunks.Kept.Add((PixelsHere, []));
                    }

                    idat.Write(copy);
                    continue;

                case "PLTE":
                    palette = copy;
                    break;

                case "tRNS":
                    transparency = copy;
                    break;

                // Unit 1 means pixels per metre, converted to DPI by multiplying by 0.0254. For
                // example, 11811 becomes about 300. The chunk is still kept.
                case "pHYs":

                    // Metres, if they are metres.

                    if (length >= 9 && copy[8] == 1)
                    {
                        dpiX = (float)(BinaryPrimitives.ReadUInt32BigEndian(copy) * 0.0254);
                        dpiY = (float)(BinaryPrimitives.ReadUInt32BigEndian(copy.AsSpan(4)) * 0.0254);
                    }

                    break;
            }

            chunks.Kept.Add((type, copy));
        }

        if (!seen || idat.Length == 0)
        {
            throw new InvalidDataException("The PNG is broken.");
        }

        int colourType = chunks.ColourType, bitDepth = chunks.BitDepth;

        // Samples per pixel for greyscale or palette, RGB, grey with alpha, and RGBA. Any other
        // colour type falls to 4 and is rejected just below.
        var planes = colourType switch
        {
            0 or 3 => 1,
            2 => 3,
            4 => 2,
            _ => 4
        };

        // These are the bit depths PNG allows for each colour type.
        bool valid = colourType switch
        {
            0 => bitDepth is 1 or 2 or 4 or 8 or 16,
            3 => bitDepth is 1 or 2 or 4 or 8,
            2 or 4 or 6 => bitDepth is 8 or 16,
            _ => false
        };

        if (!valid)
        {
            throw new InvalidDataException("The PNG is broken.");
        }

        if (colourType == 3 && palette == null)
        {
            throw new InvalidDataException("The PNG has no palette.");
        }

        // The image data is read only as far as the header says the rows reach.

        var expected = PngImageBytes(width, height, planes * bitDepth, chunks.Interlace == 1);

        if (expected > Array.MaxLength)
        {
            throw new PictureRefusedException("it is larger than a picture can be held");
        }

        idat.Position = 0;
        byte[] image;

        using (var zlib = new System.IO.Compression.ZLibStream(idat, System.IO.Compression.CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            var buffer = new byte[81920];
            long left = expected;
            int read;

            while (left > 0 && (read = zlib.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
            {
                output.Write(buffer, 0, read);
                left -= read;
            }

            image = output.ToArray();
        }

        // A PNG holds a single interleaved plane. The true flag marks its samples as big-endian,
        // as PNG stores them.
        var pixels = new StoredPixels(width, height, bitDepth, planes,
            [Png.Unfiltered(image, width, height, planes * bitDepth, chunks.Interlace == 1)], true);

        StoredColour[] colours = null;

        if (colourType == 3)
        {
            // Trailing palette bytes short of a full triple are ignored. With 4 entries and a
            // 2-byte tRNS, entries 2 and 3 get alpha 255.
            colours = new StoredColour[palette.Length / 3];

            for (int i = 0; i < colours.Length; i++)
            {
                // An entry that tRNS does not reach is opaque.

                colours[i] = new StoredColour(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2],
                    transparency != null && i < transparency.Length ? transparency[i] : (byte)255);
            }
        }

        var picture = new StoredPicture(true);

        picture._pages.Add(new StoredPage(pixels)
        {
            Chunks = chunks,
            DpiX = dpiX,
            DpiY = dpiY,
            ColourSamples = colourType is 2 or 6 ? 3 : 1,
            Palette = colours
        });

        return picture;
    }

    /// <summary>
    /// Sums, over the seven Adam7 passes or the single full image, rows times (1 filter byte +
    /// bytes per row rounded up). A 10×2 image at 24 bits gives 2 × (1 + 30) = 62. Int128 keeps the
    /// product from overflowing, and the result is clamped to long.MaxValue.
    /// </summary>
    private static long PngImageBytes(int width, int height, int bitsPerPixel, bool interlaced)
    {
        int[] x0 = interlaced ? [0, 4, 0, 2, 0, 1, 0] : [0];
        int[] y0 = interlaced ? [0, 0, 4, 0, 2, 0, 1] : [0];
        int[] dx = interlaced ? [8, 8, 4, 4, 2, 2, 1] : [1];
        int[] dy = interlaced ? [8, 8, 8, 4, 4, 2, 2] : [1];

        Int128 total = 0;

        for (int pass = 0; pass < x0.Length; pass++)
        {
            long w = (width - (long)x0[pass] + dx[pass] - 1) / dx[pass];
            long h = (height - (long)y0[pass] + dy[pass] - 1) / dy[pass];

            // A pass that covers no pixels, such as a 3-pixel-wide image in pass 1, adds no rows
            // and not even a filter byte.
            if (w > 0 && h > 0)
            {
                total += (Int128)h * (1 + (w * bitsPerPixel + 7) / 8);
            }
        }

        return (long)Int128.Min(total, long.MaxValue);
    }

    /// <summary>
    /// Rebuilds IHDR with the compression and filter bytes at 0, replays the kept chunks in order,
    /// and replaces the placeholder with the refiltered pixels.
    /// </summary>
    private byte[] WritePng()
    {
        var page = _pages[0];
        var chunks = page.Chunks;
        var pixels = page.Pixels;

        var output = new MemoryStream();
        output.Write(Png.Signature);

        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, pixels.Width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), pixels.Height);
        ihdr[8] = (byte)chunks.BitDepth;
        ihdr[9] = (byte)chunks.ColourType;
        ihdr[12] = (byte)chunks.Interlace;
        Png.Chunk(output, "IHDR", ihdr);

        foreach (var (type, body) in chunks.Kept)
        {
            if (type == PixelsHere)
            {
                var image = Png.Filtered(pixels.Planes[0], pixels.Width, pixels.Height, pixels.BitsPerPixel,
                    chunks.Interlace == 1, chunks.BitDepth < 8 || chunks.ColourType == 3);

                // The image is split into IDAT chunks of at most 1 MiB, so 2.5 MiB gives 1, 1 and
                // 0.5 MiB. The i == 0 test still writes one empty IDAT for an empty image.
                for (int i = 0; i < image.Length || i == 0; i += 1 << 20)
                {
                    Png.Chunk(output, PixelsHere, image.AsSpan(i, Math.Min(1 << 20, image.Length - i)));

                    if (image.Length == 0)
                    {
                        break;
                    }
                }
            }
            else if (!page.Moved || KnownChunks.Contains(type) || (type[3] & 0x20) != 0)
            {
                // An unknown chunk that is not safe to copy is dropped once the pixels have been moved.

                Png.Chunk(output, type, body);
            }
        }

        // IEND has an empty body.
        Png.Chunk(output, "IEND", default);

        return output.ToArray();
    }
}
