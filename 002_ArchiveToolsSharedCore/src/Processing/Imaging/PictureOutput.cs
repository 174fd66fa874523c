using System.Collections.Concurrent;

namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>
/// The small amount of arithmetic the picture encoders share – deciding the pixel kind to write,
/// the resolution to write it at and how its pixels are packed.
/// </summary>
public static class PictureOutput
{
    /// <summary>
    /// The pixel kind the page should be written as. A plain colour page whose pixels carry no
    /// colour at all is written as gray; if every gray pixel is <c>0</c> or <c>255</c>, that gray
    /// page is written as 1-bit.
    /// </summary>
    public static PixelKind KindToWrite(Raster image, bool keepsColour)
    {
        var kind = image.Kind;
        // Only a colour page not already flagged gray, and not asked to keep its colour, is
        // tested. The full pixel scan comes last, so it runs only when every cheaper check has
        // passed.
        if (kind == PixelKind.Colour && !image.IsGray && !keepsColour && NoColour(image))
        {
            kind = PixelKind.Gray;
        }
        // A palette page never becomes bilevel here. A page turned gray just above is scanned over
        // all three channels, which all hold the same value once NoColour has passed.
        if (kind != PixelKind.Palette && (image.IsGray || kind == PixelKind.Gray)
            && image.Pixels.All(p => p == 0 || p == 255))
        {
            kind = PixelKind.Bilevel;
        }
        return kind;
    }

    private static bool NoColour(Raster image)
    {
        var pixels = image.Pixels;
        // Reads three bytes per pixel; this is reached only from the colour branch above.
        for (var i = 0; i < pixels.Length; i += 3)
        {
            // One pixel with unequal channels is enough to keep the page in colour, so the scan
            // stops there.
            if (pixels[i] != pixels[i + 1] || pixels[i + 1] != pixels[i + 2])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The resolution to write at; 600 where the page carries no horizontal one, and the
    /// horizontal one where it carries no vertical one.
    /// </summary>
    public static (double X, double Y) Resolution(Raster image)
    {
        // A value of 1 or less counts as absent. For example, DpiX 0 with DpiY 300 gives (600,
        // 300), and DpiX 200 with DpiY 0 gives (200, 200).
        var x = image.DpiX > 1 ? image.DpiX : 600.0;
        var y = image.DpiY > 1 ? image.DpiY : x;
        return (x, y);
    }

    /// <summary>
    /// A one-bit page's pixels as the encoder's bytes: each row packed most-significant bit first,
    /// a set bit for every light pixel (gray value 128 or above).
    /// </summary>
    public static byte[] BilevelBits(Raster image)
    {
        var w = image.Width;
        var h = image.Height;
        var gray = image.GrayPixels();
        // Rows are padded to whole bytes. A width of 10 takes 2 bytes per row, and its last 6 bits
        // stay clear, so they read as dark.
        var stride = (w + 7) / 8;
        var bits = new byte[stride * h];
        for (var r = 0; r < h; r++)
        {
            for (var c = 0; c < w; c++)
            {
                if (gray[r * w + c] >= 128)
                {
                    // Column c lands in byte c / 8 at bit 7 - c % 8. Column 10, for example, sets
                    // 0x20 in the row's second byte.
                    bits[r * stride + (c >> 3)] |= (byte)(0x80 >> (c & 7));
                }
            }
        }
        return bits;
    }

    /// <summary>
    /// A page's pixels as the encoders' paletted bytes. Each distinct colour takes an entry in the
    /// order the page first meets it; the index width is 1, 2, 4 or 8 bits, the fewest that hold
    /// the palette, and each row is packed most-significant bits first.
    /// </summary>
    public static (byte[] Bits, int BitsPerPixel, IReadOnlyList<Bgr> Palette) Indexed(Raster image)
    {
        var w = image.Width;
        var h = image.Height;
        var ch = image.Channels;
        var index = new Dictionary<int, int>();
        var palette = new List<Bgr>();
        var pixels = new byte[w * h];
        for (var i = 0; i < pixels.Length; i++)
        {
            var o = i * ch;
            // A one-channel value v becomes v in all three bytes, so gray and colour pages share
            // one key form and one palette layout.
            var rgb = ch == 1
                ? image.Pixels[o] * 0x010101
                : image.Pixels[o] | (image.Pixels[o + 1] << 8) | (image.Pixels[o + 2] << 16);
            if (!index.TryGetValue(rgb, out var at))
            {
                // A 257th distinct colour throws before anything is packed, since an 8-bit index
                // cannot hold it.
                if (palette.Count == 256)
                {
                    throw new InvalidOperationException(
                        "More than 256 colours on a palette page");
                }
                at = palette.Count;
                index[rgb] = at;
                // The key holds blue in its low byte, because the pixels are read in B, G, R
                // order.
                palette.Add(new Bgr((byte)rgb, (byte)(rgb >> 8), (byte)(rgb >> 16)));
            }
            pixels[i] = (byte)at;
        }
        // For example, 3 colours take 2 bits, 16 take 4, and 17 take 8.
        var bpp = palette.Count <= 2 ? 1
            : palette.Count <= 4 ? 2
            : palette.Count <= 16 ? 4
            : 8;
        var stride = (w * bpp + 7) / 8;
        var bits = new byte[stride * h];
        var perByte = 8 / bpp;
        for (var r = 0; r < h; r++)
        {
            for (var c = 0; c < w; c++)
            {
                // At 2 bits per pixel, four pixels share a byte: column 0 shifts by 6, column 3 by
                // 0, and column 4 starts the next byte at 6 again.
                var shift = 8 - bpp * (c % perByte + 1);
                bits[r * stride + c / perByte] |= (byte)(pixels[r * w + c] << shift);
            }
        }
        return (bits, bpp, palette);
    }

    private static readonly ConcurrentDictionary<string, object> Finishing = new();

    /// <summary>
    /// Brings <paramref name="path"/> into being through a file of its own: the encoder writes
    /// into that file, which is then moved over <paramref name="path"/> in one step. A failure
    /// part-way through leaves no picture at all. A call racing another on the same path takes
    /// its turn.
    /// </summary>
    public static void Finish(string path, Action<string> writeTo)
    {
        // Each call gets its own partial name, so concurrent writers to one path never share a
        // half-written file.
        var partial = $"{path}.{Guid.NewGuid():N}.writing";
        try
        {
            writeTo(partial);
            // The key is the full path in upper case, so differently spelled forms of one path
            // share a lock. Only the move is serialised; the writing runs in parallel. Entries are
            // added here and never removed.
            lock (Finishing.GetOrAdd(Path.GetFullPath(path).ToUpperInvariant(), static _ => new object()))
            {
                File.Move(partial, path, overwrite: true);
            }
        }
        finally
        {
            // After a successful move the partial name no longer exists, so this deletes only what
            // a failed or interrupted write left behind.
            if (File.Exists(partial))
            {
                File.Delete(partial);
            }
        }
    }
}
