namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>
/// A 16-bit-per-channel picture buffer. Corrections can run on it before the
/// image is reduced to eight bits.
/// </summary>
/// <remarks>
/// Channels are 1, gray, or 3, color. Rows are tight: <see cref="Stride"/> is
/// Width times Channels exactly, and <see cref="Pixels"/> is the buffer itself.
/// DpiX/DpiY carry the resolution in dots per inch, per axis.
/// </remarks>
public sealed class DeepRaster
{
    /// <summary>
    /// Builds a buffer. Without pixels, one is made of zeros of the right size.
    /// </summary>
    /// <param name="channels">1 or 3.</param>
    public DeepRaster(int width, int height, int channels, ushort[]? pixels = null,
        double dpiX = 0, double dpiY = 0)
    {
        // Checked first, so a bad channel count is reported ahead of a bad size.
        if (channels is not (1 or 3))
            throw new ArgumentOutOfRangeException(nameof(channels));
        if (width < 1 || height < 1)
            throw new ArgumentOutOfRangeException(nameof(width));
        Width = width;
        Height = height;
        Channels = channels;
        Pixels = pixels ?? new ushort[width * height * channels];
        DpiX = dpiX;
        DpiY = dpiY;
        // Checked after Pixels is assigned. A buffer made here always fits, so only a supplied
        // buffer of the wrong length can throw.
        if (Pixels.Length != width * height * channels)
            throw new ArgumentException("Pixel count does not match the size");
    }

    /// <summary>
    /// The horizontal resolution in dots per inch, 0 when it is not known.
    /// </summary>
    public double DpiX { get; set; }

    /// <summary>The vertical resolution in dots per inch - see DpiX.</summary>
    public double DpiY { get; set; }

    /// <summary>
    /// The resolution in dots per inch, or 600 where DpiX does not state one.
    /// </summary>
    public double Dpi => DpiX > 1 ? DpiX : 600;

    public int Width { get; }

    public int Height { get; }

    /// <summary>1 for gray, 3 for color.</summary>
    public int Channels { get; }

    public bool IsGray => Channels == 1;

    /// <summary>Values per row: Width times Channels exactly.</summary>
    public int Stride => Width * Channels;

    /// <summary>The image itself, rows from the top.</summary>
    public ushort[] Pixels { get; }

    /// <summary>A copy of the whole picture. Does not share the buffer.</summary>
    public DeepRaster Clone() =>
        new(Width, Height, Channels, (ushort[])Pixels.Clone(), DpiX, DpiY);

    /// <summary>
    /// A rectangle of the picture. The result does not share pixels with the
    /// source, and takes the resolution with it.
    /// </summary>
    public DeepRaster Cut(int x, int y, int width, int height)
    {
        if (x < 0 || y < 0 || width < 1 || height < 1 ||
            x + width > Width || y + height > Height)
            throw new ArgumentOutOfRangeException(nameof(width),
                "The rectangle is not inside the picture.");
        var channels = Channels;
        var pixels = new ushort[width * height * channels];
        for (var row = 0; row < height; row++)
            Array.Copy(Pixels, ((y + row) * Width + x) * channels,
                pixels, row * width * channels, width * channels);
        return new DeepRaster(width, height, channels, pixels, DpiX, DpiY);
    }

    /// <summary>
    /// The picture shrunk so that nothing of it is longer than
    /// <paramref name="longest"/>: each output pixel is the plain average of
    /// the block of the picture it stands for, as an eight-bit
    /// <see cref="Raster"/> with the channel order of <see cref="ToEightBit"/>.
    /// </summary>
    public Raster Small(int longest)
    {
        // The block side is the smallest whole factor that brings the longer side within the
        // limit. At a limit of 1000, 4000 by 3000 gives 4 and a 1000 by 750 result, and 4100 gives
        // 5. A picture already short enough keeps scale 1.
        var scale = Math.Max(1, (int)Math.Ceiling(
            (double)Math.Max(Width, Height) / longest));
        // Division floors, so columns and rows past the last whole block are left out.
        var right = Math.Max(1, Width / scale);
        var bottom = Math.Max(1, Height / scale);
        var small = new Raster(right, bottom, Channels, null,
            DpiX / scale, DpiY / scale);
        var target = small.Pixels;
        var channels = Channels;
        Parallel.For(0, bottom, y =>
        {
            // Each row gets its own sum array, so parallel rows never share it.
            var sums = new long[channels];
            for (var x = 0; x < right; x++)
            {
                Array.Clear(sums);
                for (var dy = 0; dy < scale; dy++)
                {
                    var row = (y * scale + dy) * Width;
                    for (var dx = 0; dx < scale; dx++)
                        for (var k = 0; k < channels; k++)
                            sums[k] += Pixels[(row + x * scale + dx) * channels + k];
                }
                // Adding half the area rounds to nearest: at scale 2, a sum of 10 over an area of
                // 4 gives 3.
                var area = (long)scale * scale;
                var to = (y * right + x) * channels;
                // For color, channel k goes to 2 - k, the same swap as ToEightBit.
                for (var k = 0; k < channels; k++)
                    target[to + (channels == 1 ? 0 : 2 - k)] =
                        Eight((ushort)((sums[k] + area / 2) / area));
            }
        });
        return small;
    }

    /// <summary>Sixteen bits down to eight, rounded to nearest.</summary>
    public static byte Eight(ushort value) => (byte)((value * 255 + 32767) / 65535);

    /// <summary>
    /// The picture as an eight-bit <see cref="Raster"/>, with the first and
    /// third channel of each color pixel swapped.
    /// </summary>
    public Raster ToEightBit()
    {
        var to = new Raster(Width, Height, Channels, null, DpiX, DpiY);
        var target = to.Pixels;
        var from = Pixels;
        Parallel.For(0, Height, y =>
        {
            // Each row writes only its own Stride values, so the parallel rows never overlap.
            var row = y * Stride;
            if (IsGray)
            {
                for (var i = row; i < row + Stride; i++)
                    target[i] = Eight(from[i]);
                return;
            }
            for (var i = row; i < row + Stride; i += 3)
            {
                // Channel order is reversed: input 0, 1, 2 land at 2, 1, 0.
                target[i] = Eight(from[i + 2]);
                target[i + 1] = Eight(from[i + 1]);
                target[i + 2] = Eight(from[i]);
            }
        });
        return to;
    }
}
