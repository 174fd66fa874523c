/*
 * Reads and writes PNG images. Reading walks the chunk stream once to collect the header, palette,
 * transparency, resolution and joined image data. It then inflates that data, undoes each row's
 * filter and any Adam7 interlacing, and expands the samples into blue-green-red(-alpha) or single
 * gray byte pixels, plus a sixteen-bit buffer for deep images. Writing runs the other way: it
 * turns each source row into PNG's wire order, picks a filter per row, deflates all rows as one
 * zlib stream and emits the chunks through Chunk, whose checksums come from Crc32. Header reads
 * only the chunks that come before the image data.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Threading.Tasks;

namespace ArchiveTools.Shared.Processing.Imaging.Codecs;

public static class Png
{
    /// <summary>
    /// Compared against the first eight bytes by Is and written first by Write.
    /// </summary>
    internal static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// Returns false for inputs shorter than eight bytes rather than throwing, so a short prefix
    /// can be probed.
    /// </summary>
    public static bool Is(ReadOnlySpan<byte> start) =>
        start.Length >= 8 && start[..8].SequenceEqual(Signature);

    /// <summary>
    /// Accumulates what Walk finds. Data holds the bodies of every IDAT chunk back to back, since
    /// they form one zlib stream only when joined.
    /// </summary>
    private sealed class Chunks
    {
        /// <summary>
        /// Copied straight from IHDR. Interlace is kept raw, and Read treats any nonzero value as
        /// Adam7.
        /// </summary>
        public int Width, Height, BitDepth, ColourType, Interlace;
        public byte[]? Palette;
        public byte[]? Transparency;
        /// <summary>
        /// Left at zero unless a pHYs chunk in metres is seen.
        /// </summary>
        public double DpiX, DpiY;
        public readonly MemoryStream Data = new();
    }

    /// <summary>
    /// Adam7 pass origins (X0, Y0) and steps (Dx, Dy), indexed by pass. Pass 0, for example, takes
    /// every eighth pixel of every eighth row, starting at the corner.
    /// </summary>
    private static readonly int[] X0 = [0, 4, 0, 2, 0, 1, 0];
    private static readonly int[] Y0 = [0, 0, 4, 0, 2, 0, 1];
    private static readonly int[] Dx = [8, 8, 4, 4, 2, 2, 1];
    private static readonly int[] Dy = [8, 8, 8, 4, 4, 2, 2];

    /// <summary>
    /// Walks the chunks, gathering the header, the palette, the transparency
    /// and the image data. With <paramref name="headerOnly"/> it stops at the
    /// first IDAT, which is all a header needs.
    /// </summary>
    private static Chunks Walk(Stream stream, bool headerOnly)
    {
        // The same eight bytes serve first for the signature, then for each chunk's length and
        // type.
        Span<byte> head = stackalloc byte[8];
        // The stream must be positioned at the signature. Fewer than eight bytes counts as not a
        // PNG.
        if (stream.ReadAtLeast(head, 8, false) < 8 || !Is(head))
            throw new PictureRefusedException("it is not a PNG");

        var chunks = new Chunks();
        bool haveHeader = false;

        // Reaching the end of the stream without IEND is accepted, and a partial chunk header also
        // ends the loop.
        while (stream.ReadAtLeast(head, 8, false) == 8)
        {
            // Lengths are big-endian. One above int.MaxValue reads as negative and is refused just
            // below.
            int length = BinaryPrimitives.ReadInt32BigEndian(head);
            string type = System.Text.Encoding.ASCII.GetString(head[4..]);
            if (length < 0) throw new InvalidDataException("The PNG is broken.");
            if (type == "IEND") break;
            if (type == "IDAT")
            {
                // Image data before IHDR has no geometry to decode against.
                if (!haveHeader) throw new InvalidDataException("The PNG is broken.");
                if (headerOnly) break;
                // Each IDAT body is appended to Data and the four-byte CRC after it is skipped, so
                // the stream must support Seek.
                CopyExactly(stream, chunks.Data, length);
                stream.Seek(4, SeekOrigin.Current);
                continue;
            }

            // A chunk whose content can be loaded whole
            var body = new byte[length];
            // Unknown chunks are read in full and then dropped by the switch, which keeps the
            // stream aligned on the next chunk header.
            stream.ReadExactly(body);
            stream.Seek(4, SeekOrigin.Current);

            switch (type)
            {
                // An IHDR shorter than thirteen bytes matches no case. haveHeader then stays false
                // and the file is refused later.
                case "IHDR" when length >= 13:
                    chunks.Width = BinaryPrimitives.ReadInt32BigEndian(body);
                    chunks.Height = BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(4));
                    chunks.BitDepth = body[8];
                    chunks.ColourType = body[9];
                    chunks.Interlace = body[12];
                    haveHeader = true;
                    if (chunks.Width <= 0 || chunks.Height <= 0)
                        throw new InvalidDataException("The PNG is broken.");
                    // Bytes 10 and 11 are the compression and filter methods, and zero is the only
                    // value accepted for either.
                    if (body[10] != 0 || body[11] != 0)
                        throw new PictureRefusedException("it is compressed in a way PNG does not define");
                    break;
                case "PLTE":
                    // A later PLTE or tRNS replaces an earlier one.
                    chunks.Palette = body;
                    break;
                case "tRNS":
                    chunks.Transparency = body;
                    break;
                // Only unit 1, pixels per metre, is used. Multiplying by 0.0254 metres per inch
                // gives dots per inch, so 2835 becomes about 72.
                case "pHYs" when length >= 9 && body[8] == 1:
                    chunks.DpiX = (float)(BinaryPrimitives.ReadUInt32BigEndian(body) * 0.0254);
                    chunks.DpiY = (float)(BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(4)) * 0.0254);
                    break;
            }
        }

        // Checked again here because the stream may end, or reach IEND, before any IHDR.
        if (!haveHeader) throw new InvalidDataException("The PNG is broken.");
        // Lists the bit depths allowed for each colour type. Colour types 1, 5 and above are
        // refused.
        bool valid = chunks.ColourType switch
        {
            0 => chunks.BitDepth is 1 or 2 or 4 or 8 or 16,
            2 or 4 or 6 => chunks.BitDepth is 8 or 16,
            3 => chunks.BitDepth is 1 or 2 or 4 or 8,
            _ => false,
        };
        if (!valid) throw new InvalidDataException("The PNG is broken.");
        // An indexed image cannot be expanded without a palette.
        if (chunks.ColourType == 3 && chunks.Palette is null)
            throw new InvalidDataException("The PNG has no palette.");

        return chunks;
    }

    private static void CopyExactly(Stream from, Stream to, int count)
    {
        // The buffer is capped at 64 KiB. A zero count allocates an empty buffer and copies
        // nothing.
        var buffer = new byte[Math.Min(count, 1 << 16)];
        while (count > 0)
        {
            int read = from.Read(buffer, 0, Math.Min(count, buffer.Length));
            // A read returning zero means the stream ended inside the chunk.
            if (read <= 0) throw new EndOfStreamException("The PNG ends early.");
            to.Write(buffer, 0, read);
            count -= read;
        }
    }

    private static Bgr[] PaletteOf(byte[] plte)
    {
        // Integer division drops a trailing partial triple. Each file triple is passed to Bgr last
        // byte first.
        var colours = new Bgr[plte.Length / 3];
        for (int i = 0; i < colours.Length; i++)
            colours[i] = new Bgr(plte[i * 3 + 2], plte[i * 3 + 1], plte[i * 3]);
        return colours;
    }

    private static PictureHeader HeaderOf(Chunks c)
    {
        // Any tRNS chunk counts as alpha, even for gray and RGB images, where it names a single
        // transparent key colour.
        bool alpha = c.ColourType is 4 or 6 || c.Transparency is not null;
        // Gray with alpha is reported as Rgb because Expand turns it into four channels. Only
        // one-bit gray without alpha is Bilevel.
        StoredKind kind = c.ColourType switch
        {
            0 when c.BitDepth == 1 && !alpha => StoredKind.Bilevel,
            0 when !alpha => StoredKind.Gray,
            3 => StoredKind.Palette,
            _ => StoredKind.Rgb,
        };
        return new PictureHeader
        {
            Width = c.Width,
            Height = c.Height,
            DpiX = c.DpiX,
            DpiY = c.DpiY,
            Kind = kind,
            BitsPerSample = c.BitDepth,
            HasAlpha = alpha,
            Palette = c.ColourType == 3 ? PaletteOf(c.Palette!) : null,
        };
    }

    /// <summary>
    /// Reads only up to the first IDAT, so Data stays empty and nothing is inflated.
    /// </summary>
    public static PictureHeader Header(Stream stream) => HeaderOf(Walk(stream, true));

    public static DecodedPicture Read(Stream stream)
    {
        var c = Walk(stream, false);
        var header = HeaderOf(c);

        // Rewound because Walk leaves the position at the end of what it wrote.
        c.Data.Position = 0;
        byte[] raw;
        using (var inflate = new ZLibStream(c.Data, CompressionMode.Decompress))
        using (var inflated = new MemoryStream())
        {
            inflate.CopyTo(inflated);
            raw = inflated.ToArray();
        }

        // Gives the samples per pixel for colour types 0, 2, 3, 4 and 6. Walk has already refused
        // any other type.
        int samples = c.ColourType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 };
        int bitsPerPixel = samples * c.BitDepth;
        // Rounded up to whole bytes. A ten-pixel one-bit gray row needs (10 + 7) / 8 = 2 bytes.
        int rowBytes = (c.Width * bitsPerPixel + 7) / 8;
        byte[] image = Unfiltered(raw, c.Width, c.Height, bitsPerPixel, c.Interlace != 0);

        return Expand(c, header, image, rowBytes);
    }

    /// <summary>
    /// Reverses the reductions: inflate output still carries a filter byte for
    /// every row and, for Adam7, pieces the rows out in a seven-pass order.
    /// </summary>
    internal static byte[] Unfiltered(byte[] raw, int w, int h, int bitsPerPixel, bool interlaced)
    {
        // The distance back to the byte a filter predicts from. It is the bytes per whole pixel,
        // but at least 1 for depths below eight bits, so a one-bit row compares with the previous
        // byte.
        int bpp = Math.Max(1, bitsPerPixel / 8);
        // Computed in long, so a huge width or height is refused below rather than wrapping.
        long rowBytes = ((long)w * bitsPerPixel + 7) / 8;
        long size = rowBytes * h;
        if (size > int.MaxValue) throw new PictureRefusedException("it is too large");

        var image = new byte[size];

        if (!interlaced)
        {
            // Without interlacing, the rows follow one another from the start of raw.
            Unfilter(raw, 0, image, (int)rowBytes, h, bpp);
            return image;
        }

        // Each pass's filtered rows begin where the previous pass's ended, and Unfilter returns
        // that position.
        int offset = 0;
        for (int pass = 0; pass < 7; pass++)
        {
            var (pw, ph) = PassSize(pass, w, h);
            // Small images leave some passes empty, and those contribute no bytes at all, not even
            // filter bytes. A 1x1 image uses only pass 0.
            if (pw <= 0 || ph <= 0) continue;

            // Pass rows have their own byte width and filter independently. The first row of each
            // pass sees a zeroed row above.
            int passRow = (pw * bitsPerPixel + 7) / 8;
            var passImage = new byte[passRow * ph];
            offset = Unfilter(raw, offset, passImage, passRow, ph, bpp);

            for (int py = 0; py < ph; py++)
            {
                // Places pass pixel (px, py) at image column X0 + px*Dx and row Y0 + py*Dy.
                int y = Y0[pass] + py * Dy[pass];
                for (int px = 0; px < pw; px++)
                    CopyPixel(passImage, py * passRow, px, image, (int)(y * rowBytes), X0[pass] + px * Dx[pass], bitsPerPixel);
            }
        }
        return image;
    }

    private static (int Width, int Height) PassSize(int pass, int w, int h)
    {
        // Rounds up the count of columns and rows the pass touches. With w = 10, pass 0 gives (10
        // + 7) / 8 = 2 columns (0 and 8), and pass 1 gives (10 - 4 + 7) / 8 = 1 (column 4). X0 is
        // below Dx in every pass, so for w of at least 1 the numerator never goes negative.
        return ((w - X0[pass] + Dx[pass] - 1) / Dx[pass], (h - Y0[pass] + Dy[pass] - 1) / Dy[pass]);
    }

    /// <summary>
    /// The inverse of Unfiltered. When interlaced, it splits the image into Adam7 passes, filters
    /// every row and returns one zlib stream of all rows in pass order. With none set, every row
    /// gets filter 0.
    /// </summary>
    internal static byte[] Filtered(byte[] image, int w, int h, int bitsPerPixel, bool interlaced, bool none)
    {
        int bpp = Math.Max(1, bitsPerPixel / 8);
        int rowBytes = (w * bitsPerPixel + 7) / 8;

        var rowsSource = new List<(byte[] Rows, int Stride, int Height)>();
        if (!interlaced)
        {
            // Non-interlaced input is filtered as a single pass.
            rowsSource.Add((image, rowBytes, h));
        }
        else
        {
            for (int pass = 0; pass < 7; pass++)
            {
                var (pw, ph) = PassSize(pass, w, h);
                if (pw <= 0 || ph <= 0) continue;
                int passRow = (pw * bitsPerPixel + 7) / 8;
                var passImage = new byte[passRow * ph];
                for (int py = 0; py < ph; py++)
                {
                    // Gathers the pass's pixels by running Unfiltered's placement in reverse.
                    int y = Y0[pass] + py * Dy[pass];
                    for (int px = 0; px < pw; px++)
                        CopyPixel(image, y * rowBytes, X0[pass] + px * Dx[pass], passImage, py * passRow, px, bitsPerPixel);
                }
                rowsSource.Add((passImage, passRow, ph));
            }
        }

        using var deflated = new MemoryStream();
        // leaveOpen keeps deflated usable after the zlib stream is disposed. Disposal flushes the
        // final block and checksum before ToArray reads them.
        using (var deflate = new ZLibStream(deflated, CompressionLevel.Optimal, leaveOpen: true))
        {
            foreach (var (rows, stride, height) in rowsSource)
            {
                // Each row's own filter decision is independent of every
                // other row's, so all of a pass's rows filter at the same
                // time while the result is still written out one row after
                // another—the way the format keeps them.
                var filtered = new byte[height][];
                // The row above is taken from the unfiltered pass, because filters predict from
                // the original bytes. The first row of a pass has no row above.
                Parallel.For(0, height, y =>
                    filtered[y] = Filter(
                        rows.AsSpan(y * stride, stride).ToArray(),
                        y > 0 ? rows.AsSpan((y - 1) * stride, stride).ToArray() : null,
                        bpp,
                        none));
                foreach (var row in filtered)
                    deflate.Write(row);
            }
        }
        return deflated.ToArray();
    }

    private static void CopyPixel(byte[] from, int fromRow, int fromX, byte[] to, int toRow, int toX, int bits)
    {
        // Pixels of a byte or more are copied as whole bytes; 48-bit RGB, for example, copies six.
        if (bits >= 8)
        {
            int n = bits / 8;
            Buffer.BlockCopy(from, fromRow + fromX * n, to, toRow + toX * n, n);
            return;
        }
        // Sub-byte pixels are packed high bits first. With bits = 2 and x = 5, the pixel lies in
        // byte 1, slot 1, at shift 8 - 2*2 = 4 under mask 3.
        int perByte = 8 / bits, mask = (1 << bits) - 1;
        int value = (from[fromRow + fromX / perByte] >> (8 - bits * (fromX % perByte + 1))) & mask;
        int shift = 8 - bits * (toX % perByte + 1);
        // Clears only the target slot before OR-ing, so neighbours already placed in the same byte
        // survive.
        to[toRow + toX / perByte] = (byte)((to[toRow + toX / perByte] & ~(mask << shift)) | (value << shift));
    }

    /// <summary>
    /// Undoes the row filters in place. For each row it reads one filter byte and then rowBytes
    /// bytes from raw, starting at at, and it returns the position just after the last row.
    /// </summary>
    private static int Unfilter(byte[] raw, int at, byte[] image, int rowBytes, int rows, int bpp)
    {
        // Starts zeroed, so the first row's Up, Average and Paeth filters predict from zeros.
        var above = new byte[rowBytes];
        for (int y = 0; y < rows; y++)
        {
            // Checks that the filter byte and the whole row are present before reading.
            if (at + 1 + rowBytes > raw.Length) throw new InvalidDataException("The PNG ends early.");
            byte kind = raw[at++];
            var row = image.AsSpan(y * rowBytes, rowBytes);
            raw.AsSpan(at, rowBytes).CopyTo(row);
            at += rowBytes;
            switch (kind)
            {
                case 0: break;
                case 1:
                    // Sub filter: the first bpp bytes have no left neighbour and stay as stored.
                    // Byte arithmetic wraps modulo 256, which the filters rely on.
                    for (int i = bpp; i < rowBytes; i++) row[i] += row[i - bpp];
                    break;
                case 2:
                    for (int i = 0; i < rowBytes; i++) row[i] += above[i];
                    break;
                case 3:
                    for (int i = 0; i < rowBytes; i++)
                        row[i] += (byte)(((i >= bpp ? row[i - bpp] : 0) + above[i]) >> 1);
                    break;
                case 4:
                    for (int i = 0; i < rowBytes; i++)
                        row[i] += Paeth(i >= bpp ? row[i - bpp] : (byte)0, above[i], i >= bpp ? above[i - bpp] : (byte)0);
                    break;
                default:
                    throw new InvalidDataException("The PNG is broken.");
            }
            // The reconstructed row, not the stored one, becomes the prediction source for the
            // next row.
            row.CopyTo(above);
        }
        return at;
    }

    /// <summary>
    /// Predicts from left (a), above (b) and upper-left (c) by choosing whichever is nearest to a +
    /// b - c, preferring a and then b on ties. With a = 10, b = 20 and c = 15, p is 15, and c wins
    /// with distance 0.
    /// </summary>
    private static byte Paeth(byte a, byte b, byte c)
    {
        int p = a + b - c;
        int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    private static DecodedPicture Expand(Chunks c, PictureHeader header, byte[] image, int rowBytes)
    {
        int w = c.Width, h = c.Height, depth = c.BitDepth;
        // In the local functions below, SourceAt returns the index-th sample of row y: one byte at
        // depth 8, a big-endian pair at 16, otherwise a packed field. Byte scales a sample to
        // 0-255, through Deep.To8 at depth 16 (32768 becomes 128) and by v * 255 / max below eight
        // bits, so a two-bit 2 becomes 510 / 3 = 170.
        bool alpha = header.HasAlpha;

        // Every source sample reads only its own bytes of the image, so
        // rows expand independently into their own region of the output;
        // large pictures make this matter.
        int SourceAt(int y, int index) =>
            depth == 8 ? image[y * rowBytes + index]
            : depth == 16 ? (image[y * rowBytes + index * 2] << 8) | image[y * rowBytes + index * 2 + 1]
            : (image[y * rowBytes + index * depth / 8] >> (8 - depth * (index % (8 / depth) + 1))) & ((1 << depth) - 1);

        // A depth below 8 is scaled up to a whole byte.
        byte Byte(int v) => depth == 8 ? (byte)v : depth == 16 ? Deep.To8((ushort)v) : (byte)(v * 255 / ((1 << depth) - 1));

        // Indexed images look each index up in the palette. Byte is not used because palette
        // entries are already eight-bit.
        if (c.ColourType == 3)
        {
            var palette = PaletteOf(c.Palette!);
            byte[]? trns = c.Transparency;
            // Uses one channel when the header reports the palette as gray and nothing is
            // transparent. The red component then stands for the gray level.
            bool gray = !alpha && header.IsGray;
            int channels = gray ? 1 : alpha ? 4 : 3;
            var pixels = new byte[w * h * channels];
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    int index = SourceAt(y, x);
                    // An index past the end of the palette becomes black instead of throwing.
                    var colour = index < palette.Length ? palette[index] : Bgr.Black;
                    int at = (y * w + x) * channels;
                    if (gray) pixels[at] = colour.R;
                    else
                    {
                        pixels[at] = colour.B;
                        pixels[at + 1] = colour.G;
                        pixels[at + 2] = colour.R;
                        // tRNS gives alpha per palette index, and indices past its end are opaque.
                        if (alpha) pixels[at + 3] = trns is not null && index < trns.Length ? trns[index] : (byte)255;
                    }
                }
            });
            return new() { Header = header, Channels = channels, Pixels = pixels };
        }

        // Gives the samples per pixel for the remaining colour types 0, 2, 4 and 6.
        int samples = c.ColourType switch { 0 => 1, 2 => 3, 4 => 2, _ => 4 };
        // Gray stays one channel only without transparency. Any alpha, including a gray key
        // colour, yields four channels.
        int outChannels = c.ColourType == 0 && !alpha ? 1 : alpha ? 4 : 3;
        var outPixels = new byte[w * h * outChannels];
        // Sixteen-bit images also keep the raw sample values, in the same channel order, since
        // Byte rounds them away.
        var deep = depth == 16 ? new ushort[w * h * outChannels] : null;

        int[]? key = null;
        byte[]? t = c.Transparency;
        // For gray and RGB, tRNS holds one big-endian sixteen-bit key value per sample. A chunk
        // that is too short leaves key null, so every pixel is opaque. Keys are compared with raw
        // samples before scaling.
        if (t is not null && c.ColourType is 0 or 2)
        {
            key = c.ColourType == 0 && t.Length >= 2 ? [(t[0] << 8) | t[1]]
                : c.ColourType == 2 && t.Length >= 6 ? [(t[0] << 8) | t[1], (t[2] << 8) | t[3], (t[4] << 8) | t[5]]
                : null;
        }
        Parallel.For(0, h, y =>
        {
            // Allocates one span per row, sized for the four samples of colour type 6.
            Span<int> sample = stackalloc int[4];
            for (int x = 0; x < w; x++)
            {
                for (int s = 0; s < samples; s++) sample[s] = SourceAt(y, x * samples + s);

                int red, green, blue, opacity;
                switch (c.ColourType)
                {
                    case 0:
                        red = green = blue = sample[0];
                        // -1 marks a pixel as opaque until the sample maximum is applied below.
                        opacity = key is not null && sample[0] == key[0] ? 0 : -1;
                        break;
                    case 4:
                        red = green = blue = sample[0];
                        opacity = sample[1];
                        break;
                    case 2:
                    {
                        red = sample[0]; green = sample[1]; blue = sample[2];
                        bool clear = key is not null && red == key[0] && green == key[1] && blue == key[2];
                        opacity = clear ? 0 : -1;
                        break;
                    }
                    default:
                        red = sample[0]; green = sample[1]; blue = sample[2]; opacity = sample[3];
                        break;
                }

                int at = (y * w + x) * outChannels;
                // Full opacity for the depth: 65535 at 16 bits, 255 at 8 and 3 at 2. Byte(max)
                // comes out as 255 for each allowed depth.
                int max = depth == 16 ? 65535 : (1 << depth) - 1;
                if (outChannels == 1)
                {
                    outPixels[at] = Byte(red);
                    if (deep is not null) deep[at] = (ushort)red;
                }
                else
                {
                    outPixels[at] = Byte(blue);
                    outPixels[at + 1] = Byte(green);
                    outPixels[at + 2] = Byte(red);
                    if (deep is not null)
                    {
                        deep[at] = (ushort)blue;
                        deep[at + 1] = (ushort)green;
                        deep[at + 2] = (ushort)red;
                    }
                    if (outChannels == 4)
                    {
                        int a = opacity < 0 ? max : opacity;
                        outPixels[at + 3] = Byte(a);
                        if (deep is not null) deep[at + 3] = (ushort)a;
                    }
                }
            }
        });
        return new() { Header = header, Channels = outChannels, Pixels = outPixels, Deep = deep };
    }

    public static void Write(Stream output, int width, int height, PixelLayout layout, byte[] pixels, ushort[]? deep = null,
        IReadOnlyList<Bgr>? palette = null, int bits = 8, double dpiX = 0, double dpiY = 0)
    {
        // Maps the caller's layout to PNG colour type, bit depth and samples per pixel. Any layout
        // not listed is written as 48-bit RGB from deep, and Indexed takes bits as its depth.
        var (colourType, depth, samples) = layout switch
        {
            PixelLayout.Bilevel => (0, 1, 1),
            PixelLayout.Gray8 => (0, 8, 1),
            PixelLayout.Bgr24 => (2, 8, 3),
            PixelLayout.Bgra32 => (6, 8, 4),
            PixelLayout.Indexed => (3, bits, 1),
            PixelLayout.Gray16 => (0, 16, 1),
            _ => (2, 16, 3),
        };

        // Wire bytes per row. At width 10, Bilevel needs 2 and Bgr24 needs 30.
        int rowBytes = (width * samples * depth + 7) / 8;
        int bpp = Math.Max(1, (samples * depth) / 8);

        // The image is one run of rows, so the pixels split only at the
        // rows—never within one. Every row builds independently: first the
        // wire bytes for a row, then the filter each of them is written
        // with. Both are per row, so all of either phase can run at once;
        // only the deflate below is inherently one sequential stream. The
        // output file itself does not change, whatever the workers finish
        // in first.
        var filtered = new byte[height][];
        var rows = new byte[height][];
        // Every wire row is built before any filtering starts, because filtering row y reads row y
        // - 1.
        Parallel.For(0, height, y => rows[y] = WireRow(y));
        // Depths below eight bits and all palette images are written with filter 0 only.
        Parallel.For(0, height, y =>
            filtered[y] = Filter(rows[y], y > 0 ? rows[y - 1] : null, bpp, depth < 8 || colourType == 3));

        byte[] data;
        using (var deflated = new MemoryStream())
        {
            // Disposing the zlib stream before ToArray flushes its final block and checksum, and
            // leaveOpen keeps the memory stream readable.
            using (var deflate = new ZLibStream(deflated, CompressionLevel.Optimal, leaveOpen: true))
            {
                foreach (var row in filtered) deflate.Write(row);
            }
            data = deflated.ToArray();
        }

        output.Write(Signature);

        // Image data is split into IDAT chunks of at most 1 MiB each.
        const int dataSplit = 1 << 20;

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = (byte)depth;
        // Bytes 10 to 12 stay zero, meaning standard compression and filtering and no interlacing.
        header[9] = (byte)colourType;
        Chunk(output, "IHDR", header);

        if (dpiX > 0 || dpiY > 0)
        {
            var phys = new byte[9];
            // A resolution given on only one axis is used for both. 300 dpi becomes Math.Round(300
            // / 0.0254) = 11811 pixels per metre.
            double horizontal = dpiX > 0 ? dpiX : dpiY, vertical = dpiY > 0 ? dpiY : dpiX;
            BinaryPrimitives.WriteUInt32BigEndian(phys, (uint)Math.Round(horizontal / 0.0254));
            BinaryPrimitives.WriteUInt32BigEndian(phys.AsSpan(4), (uint)Math.Round(vertical / 0.0254));
            phys[8] = 1;
            Chunk(output, "pHYs", phys);
        }

        if (layout == PixelLayout.Indexed)
        {
            // Indexed output requires a palette, and each entry is written as R, G, B.
            var plte = new byte[palette!.Count * 3];
            for (int i = 0; i < palette.Count; i++)
            {
                plte[i * 3] = palette[i].R;
                plte[i * 3 + 1] = palette[i].G;
                plte[i * 3 + 2] = palette[i].B;
            }
            Chunk(output, "PLTE", plte);
        }

        // The position == 0 clause writes one IDAT even when data is empty, and the break then
        // ends the loop. For example, 2.5 MiB of data becomes chunks of 1, 1 and 0.5 MiB.
        for (int position = 0; position < data.Length || position == 0; position += dataSplit)
        {
            Chunk(output, "IDAT", data.AsSpan(position, Math.Min(dataSplit, data.Length - position)));
            if (data.Length == 0) break;
        }
        Chunk(output, "IEND", ReadOnlySpan<byte>.Empty);
        return;

        // Builds the one row of output Write needs from any source layout.
        byte[] WireRow(int y)
        {
            var row = new byte[rowBytes];
            switch (layout)
            {
                case PixelLayout.Bilevel:
                case PixelLayout.Indexed:
                    // Bilevel and Indexed pixels must already be packed at the PNG row stride.
                    Buffer.BlockCopy(pixels, y * rowBytes, row, 0, rowBytes);
                    break;
                case PixelLayout.Gray8:
                    // Gray8 source rows are width bytes long, which equals rowBytes at depth 8.
                    Buffer.BlockCopy(pixels, y * width, row, 0, width);
                    break;
                case PixelLayout.Bgr24:
                case PixelLayout.Bgra32:
                    for (int x = 0; x < width; x++)
                    {
                        int from = (y * width + x) * samples, to = x * samples;
                        // Swaps blue and red into PNG's red-green-blue order, and alpha stays
                        // last.
                        row[to] = pixels[from + 2];
                        row[to + 1] = pixels[from + 1];
                        row[to + 2] = pixels[from];
                        if (samples == 4) row[to + 3] = pixels[from + 3];
                    }
                    break;
                case PixelLayout.Gray16:
                    // Gray16 reads one deep value per pixel and writes it big-endian.
                    for (int x = 0; x < width; x++)
                        BinaryPrimitives.WriteUInt16BigEndian(row.AsSpan(x * 2), deep![y * width + x]);
                    break;
                default:
                    for (int x = 0; x < width; x++)
                    {
                        // Sixteen-bit RGB reads deep as blue, green, red triples and writes red
                        // first.
                        int from = (y * width + x) * 3;
                        BinaryPrimitives.WriteUInt16BigEndian(row.AsSpan(x * 6), deep![from + 2]);
                        BinaryPrimitives.WriteUInt16BigEndian(row.AsSpan(x * 6 + 2), deep![from + 1]);
                        BinaryPrimitives.WriteUInt16BigEndian(row.AsSpan(x * 6 + 4), deep![from]);
                    }
                    break;
            }
            return row;
        }
    }

    /// <summary>
    /// Picks the filter that leaves the row most compressible. Chosen by
    /// absolute value, as is usual: a filter that zeroes most of a row is worth
    /// more than one that spreads out evenly.
    /// </summary>
    private static byte[] Filter(byte[] row, byte[]? above, int bpp, bool none)
    {
        int rowBytes = row.Length;
        if (none)
        {
            // Filter 0 is a zero type byte in front of a copy of the row.
            var same = new byte[rowBytes + 1];
            row.CopyTo(same, 1);
            return same;
        }

        // A missing row above is treated as zeros, matching Unfilter.
        var prior = above ?? new byte[rowBytes];
        byte[]? best = null;
        long least = long.MaxValue;

        // Tries all five filter types on the whole row.
        for (byte kind = 0; kind < 5; kind++)
        {
            var candidate = new byte[rowBytes + 1];
            long score = 0;
            candidate[0] = kind;
            for (int i = 0; i < rowBytes; i++)
            {
                byte left = i >= bpp ? row[i - bpp] : (byte)0;
                byte up = prior[i];
                byte upLeft = i >= bpp ? prior[i - bpp] : (byte)0;
                byte value = kind switch
                {
                    1 => (byte)(row[i] - left),
                    2 => (byte)(row[i] - up),
                    3 => (byte)(row[i] - ((left + up) >> 1)),
                    4 => (byte)(row[i] - Paeth(left, up, upLeft)),
                    _ => row[i],
                };
                candidate[i + 1] = value;
                // Scores each byte by its signed distance from zero, so 255 counts as 1 and 128
                // counts as 128.
                score += value < 128 ? value : 256 - value;
            }
            // The strict comparison keeps the lowest filter number on ties.
            if (score < least)
            {
                least = score;
                best = candidate;
            }
        }
        return best!;
    }

    /// <summary>
    /// Writes the length, type, body and CRC. The CRC covers the type and body but not the length,
    /// and the type must be exactly four ASCII characters.
    /// </summary>
    internal static void Chunk(Stream output, string type, ReadOnlySpan<byte> body)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, body.Length);
        output.Write(number);

        Span<byte> name = stackalloc byte[4];
        System.Text.Encoding.ASCII.GetBytes(type.AsSpan(), name);
        output.Write(name);
        output.Write(body);

        // Starts from all ones and inverts the result, the usual CRC-32 framing.
        uint crc = Crc32.Update(Crc32.Update(0xFFFFFFFFu, name), body) ^ 0xFFFFFFFFu;
        BinaryPrimitives.WriteUInt32BigEndian(number, crc);
        output.Write(number);
    }
}

/// <summary>The checksum PNG keeps with every chunk.</summary>
internal static class Crc32
{
    /// <summary>
    /// Holds the CRC of every byte value, built once when the type initialises.
    /// </summary>
    private static readonly uint[] Table = Make();

    private static uint[] Make()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int j = 0; j < 8; j++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }

    /// <summary>
    /// Processes one byte per table lookup, lowest bits first. The caller supplies the starting
    /// value and the final inversion, as Chunk does.
    /// </summary>
    public static uint Update(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (byte b in bytes)
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
