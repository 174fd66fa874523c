namespace ArchiveTools.Shared.Processing.Imaging.Codecs;

/// <summary>
/// One page of a stored TIFF or PNG, decoded beneath the codec layer:
/// the page's pixels, its resolution, how they were packed, and the
/// parts that still know what the file was.
/// </summary>
public sealed class StoredPage
{
    /// <summary>
    /// Defaults to 1, top-left, which is also what a TIFF without an orientation tag means.
    /// </summary>
    public int Orientation { get; internal init; } = 1;
    public int ColourSamples { get; internal init; } = 1;
    internal int Predictor { get; init; } = 1;

    internal StoredPage(StoredPixels pixels) => Pixels = pixels;

    public StoredPixels Pixels { get; private set; }
    public double DpiX { get; internal set; }
    public double DpiY { get; internal set; }

    public int Compression { get; internal init; }
    public bool Interlaced => Chunks?.Interlace == 1;
    public bool WhiteIsZero { get; internal init; }
    public bool Cmyk { get; internal init; }
    public IReadOnlyList<StoredColour> Palette { get; internal init; }
    internal StoredPicture.TiffDirectory Directory { get; init; }
    internal StoredPicture.PngChunks Chunks { get; init; }
    internal long T4Options { get; init; }
    internal bool Moved { get; private set; }

    /// <summary>
    /// The page's background, for a caller asking for more pixels than
    /// it has: white where white is background, black where black is.
    /// </summary>
    public int[] White()
    {
        // The largest sample value: 255 at 8 bits, 1 at 1 bit. Samples past ColourSamples, such as
        // alpha, always take it, so an 8-bit RGBA page gives 255, 255, 255, 255.
        int most = (1 << Pixels.BitsPerSample) - 1;
        return Enumerable.Range(0, Pixels.Samples)
            .Select(i => i < ColourSamples && (Cmyk || WhiteIsZero) ? 0 : most)
            .ToArray();
    }

    /// <summary>
    /// Stand a new picture on the page and say whether it was turned:
    /// when it was, the resolution turns with it, both on the page and
    /// in the stored TIFF resolution tags or PNG pHYs chunk.
    /// </summary>
    public void Replace(StoredPixels pixels, bool transposed)
    {
        // Only the size may change. The stored compression, predictor and carried-over tags all
        // assume the same bit depth, samples and plane count.
        if (pixels.BitsPerSample != Pixels.BitsPerSample
            || pixels.Samples != Pixels.Samples || pixels.Planes.Count != Pixels.Planes.Count)
        {
            throw new ArgumentException("The pixels are of another kind.", nameof(pixels));
        }

        Pixels = pixels;
        // Once the page is moved, WritePng drops unknown chunks that are not safe to copy.
        Moved = true;
        if (!transposed)
        {
            return;
        }

        (DpiX, DpiY) = (DpiY, DpiX);
        // The TIFF resolution values are swapped whole, with their type and count.
        var directory = Directory;
        if (directory != null
            && directory.Tags.TryGetValue(TiffTag.XResolution, out var x) && directory.Tags.TryGetValue(TiffTag.YResolution, out var y))
        {
            (directory.Tags[282], directory.Tags[283]) = (y, x);
        }

        var chunks = Chunks;
        if (chunks == null)
        {
            return;
        }

        // A pHYs body is four bytes of X pixels per unit, four of Y, then the unit byte. The two
        // fields trade places and the unit stays.
        int kept = chunks.Kept.FindIndex(k => k.Name == "pHYs" && k.Bytes.Length >= 9);
        if (kept >= 0)
        {
            // The swap is made on a copy, so the array Kept held before is left as it was.
            var bytes = (byte[])chunks.Kept[kept].Bytes.Clone();
            (bytes[0], bytes[1], bytes[2], bytes[3], bytes[4], bytes[5], bytes[6], bytes[7])
                = (bytes[4], bytes[5], bytes[6], bytes[7], bytes[0], bytes[1], bytes[2], bytes[3]);
            chunks.Kept[kept] = new("pHYs", bytes);
        }
    }

    /// <summary>
    /// Mark the page upright: where the stored TIFF has an orientation
    /// tag, it is set to 1 (top-left).
    /// </summary>
    public void Upright()
    {
        var directory = Directory;
        if (directory != null && directory.Tags.ContainsKey(274))
        {
            // A SHORT of count 1 holding the value 1, in the byte order of the file. WriteTable
            // pads it to four bytes.
            directory.Tags[274] = new(
                3, 1, Pixels.BigEndian ? new byte[] { 0, 1 } : new byte[] { 1, 0 });
        }
    }

    /// <summary>
    /// Encodes a whole plane as one strip in the page's compression. The predictor works on a copy,
    /// so Pixels is unchanged and the page can be written again.
    /// </summary>
    internal byte[] Strip(byte[] plane)
    {
        var pixels = Pixels;
        int stride = pixels.Stride;

        if (Predictor == 2)
        {
            plane = (byte[])plane.Clone();
            Difference(plane, stride, pixels.Height, pixels.Samples, pixels.BitsPerSample, pixels.BigEndian);
        }

        switch (Compression)
        {
            case 1: return plane;
            case 3:
            case 4:
                int width = pixels.Width;
                // The CCITT encoders take one byte per pixel. The 1-bit plane is unpacked most
                // significant bit first, so pixel 10 of a row is bit 5 of byte 1.
                var bits = new byte[width * pixels.Height];
                for (int y = 0; y < pixels.Height; y++)
                    for (int x = 0; x < width; x++)
                        bits[y * width + x] = (byte)(plane[y * stride + (x >> 3)] >> (7 - (x & 7)) & 1);
                return Compression == 4
                    ? CcittG4.Encode(bits, width, pixels.Height)
                    : CcittG4.EncodeGroup3(bits, width, pixels.Height,
                        (T4Options & 1) != 0, (T4Options & 4) != 0);
            case 5: return TiffLzw.Encode(plane);
            case 32773: return PackBits.Encode(plane, stride);
            // Compressions 8 and 32946 end up here, the only ones Writable admits that are not
            // handled above.
            default: return Tiff.Compress(plane, TiffCompression.Deflate);
        }
    }

    /// <summary>
    /// Apply the horizontal predictor a strip is written with: each
    /// sample becomes its difference from the one <paramref name="perPixel"/>
    /// before it. It is done right to left, so every difference is taken
    /// against the original value.
    /// </summary>
    private static void Difference(byte[] rows, int stride, int height, int perPixel, int bits, bool bigEndian)
    {
        for (int y = 0; y < height; y++)
        {
            int row = y * stride;
            // Reads 16-bit sample k of the current row in the file's byte order.
            int Get(int k) =>
                !bigEndian ? rows[row + 2 * k] | (rows[row + 2 * k + 1] << 8) :
                (rows[row + 2 * k] << 8) | rows[row + 2 * k + 1];

            if (bits == 8)
            {
                // Byte arithmetic wraps modulo 256, so 5 after 10 is stored as 251.
                for (int i = stride - 1; i >= perPixel; i--)
                    rows[row + i] -= rows[row + i - perPixel];
            }
            else
            {
                // Any depth other than 8 is handled as 16-bit samples, stride / 2 per row. The
                // ushort cast wraps, so 5 after 10 gives 65531.
                for (int i = stride / 2 - 1; i >= perPixel; i--)
                {
                    var d = (ushort)(Get(i) - Get(i - perPixel));
                    if (bigEndian)
                    {
                        (rows[row + 2 * i], rows[row + 2 * i + 1]) = ((byte)(d >> 8), (byte)d);
                    }
                    else
                    {
                        (rows[row + 2 * i], rows[row + 2 * i + 1]) = ((byte)d, (byte)(d >> 8));
                    }
                }
            }
        }
    }
}
