namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>
/// A moved or straightened picture rendered as its own pixels: either copied
/// pixel for pixel, or resampled bicubically.
/// </summary>
public static class EditedPixels
{
    /// <summary>
    /// Every output pixel copied from the stored pixel it maps to, for a
    /// picture that was moved but not straightened. <c>width</c> and
    /// <c>bitsPerPixel</c> are the stored picture's; rows are byte-aligned
    /// in and out, and <paramref name="newStride"/> is the output row length
    /// in bytes. Output pixels that map to nothing stay zero.
    /// <paramref name="toStored"/>, when given, carries a point of the edited
    /// picture on to its place in the stored picture. A whole pixel is copied,
    /// whatever size it is.
    /// </summary>
    public static byte[] Moved(byte[] source, int width, int height, int bitsPerPixel,
        PictureEdit edit, PlaneTransform? toStored,
        out int newWidth, out int newHeight, out int newStride)
    {
        // Straightened pictures go through Bicubic instead.
        if (edit.Straightened)
            throw new ArgumentException(
                "A straightened picture is not moved pixel for pixel.", nameof(edit));
        // Rows end on a byte boundary. 10 pixels take 2 bytes at 1 bit and 15 bytes at 12 bits.
        var stride = (width * bitsPerPixel + 7) / 8;
        var (movedWidth, movedHeight) = edit.Size;
        var outStride = (movedWidth * bitsPerPixel + 7) / 8;
        // Checked in long before allocating, since the int product could overflow.
        if ((long)outStride * movedHeight > int.MaxValue)
            throw new InvalidOperationException("The picture is too large.");
        var moved = new byte[outStride * movedHeight];
        var map = new EditMap(edit);
        // Used only when pixels are whole bytes.
        var bytes = bitsPerPixel / 8;
        // Min keeps the shift in range for deep pixels. The mask is read only below 8 bits.
        var mask = (1 << Math.Min(bitsPerPixel, 8)) - 1;
        Parallel.For(0, movedHeight, y =>
        {
            for (var x = 0; x < movedWidth; x++)
            {
                // Samples at the centre of the output pixel.
                if (!map.From(x + 0.5, y + 0.5, out var dx, out var dy))
                    continue;
                if (toStored is { } transform)
                    (dx, dy) = transform.Apply(dx, dy);
                // Floor rather than a cast, so small negative positions fall to -1. Those are then
                // clamped to the edge pixel, as is everything past the other side.
                var sx = Math.Clamp((int)Math.Floor(dx), 0, width - 1);
                var sy = Math.Clamp((int)Math.Floor(dy), 0, height - 1);
                if (bitsPerPixel % 8 == 0)
                    Buffer.BlockCopy(source, sy * stride + sx * bytes,
                        moved, y * outStride + x * bytes, bytes);
                else if (bitsPerPixel > 8)
                    LosslessTurn.Put(moved, y * outStride, x, bitsPerPixel,
                        LosslessTurn.Get(source, sy * stride, sx, bitsPerPixel));
                else
                {
                    // Several pixels per byte. Read and write only this
                    // pixel's own bits; the rest of each byte belongs to a
                    // neighbour of the same row.
                    var from = sx * bitsPerPixel;
                    // Pixels are packed from the high bit. At 2 bits, pixel 5 sits at bit offset
                    // 10, in byte 1, shifted right by 4.
                    var value = (source[sy * stride + from / 8] >>
                        (8 - bitsPerPixel - from % 8)) & mask;
                    var to = x * bitsPerPixel;
                    // The OR needs a zeroed output byte: the buffer starts at zero and each pixel
                    // is written once. A byte is shared only within a row, and each row runs on
                    // one thread.
                    moved[y * outStride + to / 8] |=
                        (byte)(value << (8 - bitsPerPixel - to % 8));
                }
            }
        });
        newWidth = movedWidth;
        newHeight = movedHeight;
        newStride = outStride;
        return moved;
    }

    /// <summary>
    /// Bicubic resampling of an eight-bit picture with tight rows: output
    /// pixels that map to nothing get <paramref name="fill"/>, and where the
    /// neighbourhood runs off the stored picture <paramref name="fill"/>
    /// stands in for the missing pixels. Each channel is rounded and clipped
    /// to 0..255.
    /// </summary>
    public static byte[] Bicubic(byte[] source, int width, int height, int channels,
        PictureEdit edit, PlaneTransform? toStored, byte[] fill,
        out int newWidth, out int newHeight)
    {
        var (movedWidth, movedHeight) = edit.Size;
        if ((long)movedWidth * movedHeight * channels > int.MaxValue)
            throw new InvalidOperationException("The picture is too large.");
        var moved = new byte[movedWidth * movedHeight * channels];
        var map = new EditMap(edit);
        Parallel.For(0, movedHeight, y =>
        {
            // Allocated once per row, outside the pixel loop.
            Span<double> components = stackalloc double[channels];
            for (var x = 0; x < movedWidth; x++)
            {
                var at = (y * movedWidth + x) * channels;
                // fill must hold at least channels values.
                if (!map.From(x + 0.5, y + 0.5, out var dx, out var dy))
                    fill.AsSpan(0, channels).CopyTo(moved.AsSpan(at));
                else
                {
                    if (toStored is { } transform)
                        (dx, dy) = transform.Apply(dx, dy);
                    // Subtracting 0.5 turns the centre-based position back into pixel indices,
                    // with pixel i at i.
                    Raster.Bicubic(source, width, height, channels,
                        dx - 0.5, dy - 0.5, fill, components);
                    for (var channel = 0; channel < channels; channel++)
                        moved[at + channel] = (byte)Math.Clamp(
                            Math.Round(components[channel]), 0.0, 255.0);
                }
            }
        });
        newWidth = movedWidth;
        newHeight = movedHeight;
        return moved;
    }

    /// <summary>
    /// The same resampling over 16-bit pictures, without going through eight
    /// bits. Edges that are cut off stand with <paramref name="fill"/>, like
    /// <see cref="Bicubic(byte[], int, int, int, PictureEdit, PlaneTransform?, byte[], out int, out int)"/>.
    /// </summary>
    public static ushort[] Bicubic(ushort[] source, int width, int height, int channels,
        PictureEdit edit, PlaneTransform? toStored, ushort[] fill,
        out int newWidth, out int newHeight)
    {
        var (movedWidth, movedHeight) = edit.Size;
        if ((long)movedWidth * movedHeight * channels > int.MaxValue)
            throw new InvalidOperationException("The picture is too large.");
        var moved = new ushort[movedWidth * movedHeight * channels];
        var map = new EditMap(edit);
        Parallel.For(0, movedHeight, y =>
        {
            Span<double> components = stackalloc double[channels];
            for (var x = 0; x < movedWidth; x++)
            {
                var at = (y * movedWidth + x) * channels;
                if (!map.From(x + 0.5, y + 0.5, out var dx, out var dy))
                    fill.AsSpan(0, channels).CopyTo(moved.AsSpan(at));
                else
                {
                    if (toStored is { } transform)
                        (dx, dy) = transform.Apply(dx, dy);
                    Bicubic16(source, width, height, channels,
                        dx - 0.5, dy - 0.5, fill, components);
                    for (var channel = 0; channel < channels; channel++)
                        moved[at + channel] = (ushort)Math.Clamp(
                            Math.Round(components[channel]), 0.0, 65535.0);
                }
            }
        });
        newWidth = movedWidth;
        newHeight = movedHeight;
        return moved;
    }

    /// <summary>
    /// The bicubic sample of a 16-bit picture at one point: a 4 by 4
    /// neighbourhood weighted per channel, in floating point, with
    /// <paramref name="fill"/> for neighbours outside the picture.
    /// </summary>
    private static void Bicubic16(ushort[] source, int w, int h, int c, double x, double y,
        ushort[] fill, Span<double> sum)
    {
        // Floor keeps the 4 by 4 window correct for negative positions. The window starts one
        // pixel before left and top.
        var left = (int)Math.Floor(x);
        var top = (int)Math.Floor(y);
        Span<double> across = stackalloc double[4];
        Span<double> down = stackalloc double[4];
        Weights(x - left, across);
        Weights(y - top, down);
        for (var channel = 0; channel < c; channel++)
            sum[channel] = 0;
        for (var dy = 0; dy < 4; dy++)
        {
            var ys = top - 1 + dy;
            for (var dx = 0; dx < 4; dx++)
            {
                var xs = left - 1 + dx;
                var weight = across[dx] * down[dy];
                // Casting to uint tests both 0 <= xs and xs < w in one compare.
                if ((uint)xs < (uint)w && (uint)ys < (uint)h)
                {
                    var at = (ys * w + xs) * c;
                    for (var channel = 0; channel < c; channel++)
                        sum[channel] += source[at + channel] * weight;
                }
                else
                    for (var channel = 0; channel < c; channel++)
                        sum[channel] += fill[channel] * weight;
            }
        }
    }

    private static void Weights(double t, Span<double> w)
    {
        var t2 = t * t;
        var t3 = t2 * t;
        // Catmull-Rom weights. They sum to 1 and give 0, 1, 0, 0 at t 0, so sampling at a pixel
        // returns its own value. At t 0.5 they are -0.0625, 0.5625, 0.5625 and -0.0625.
        w[0] = (-t3 + 2.0 * t2 - t) * 0.5;
        w[1] = (3.0 * t3 - 5.0 * t2 + 2.0) * 0.5;
        w[2] = (-3.0 * t3 + 4.0 * t2 + t) * 0.5;
        w[3] = (t3 - t2) * 0.5;
    }
}
