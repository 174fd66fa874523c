/*
 * Copies a Raster's grey or blue-green-red ordered bytes into a new opaque Bgra8888
 * WriteableBitmap, converting rows in parallel, and reads single pixels back from a locked bitmap
 * buffer.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ArchiveTools.Shared.Processing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ArchiveTools.Shared.Views;

public static class PictureBitmap
{
    public static WriteableBitmap From(Raster picture)
    {
        var width = picture.Width;
        var height = picture.Height;
        var channels = picture.Channels;
        var bitmap = new WriteableBitmap(
            new PixelSize(width, height),
            new Vector(96, 96),
            PixelFormat.Bgra8888,
            AlphaFormat.Opaque);

        // The lock stays held until From returns, which is after Parallel.For has finished writing
        // every row through the raw address.
        using var buffer = bitmap.Lock();
        var source = picture.Pixels;
        // RowBytes can exceed width times four, so destination rows are addressed by stride while
        // source rows are packed at width times channels.
        var stride = buffer.RowBytes;
        var address = buffer.Address;

        // Rows are independent, so each one is converted in parallel. Every
        // task owns its own scanline buffer and writes a disjoint row of the
        // destination.
        Parallel.For(0, height,
            () => new byte[width * 4],
            (int y, ParallelLoopState _, byte[] row) =>
            {
                var offset = y * width * channels;
                for (var x = 0; x < width; x++)
                {
                    byte r, g, b;
                    // A single channel is grey and fills all three colours; otherwise the first
                    // three bytes are blue, green and red, and any further channels are skipped by
                    // the offset step.
                    if (channels == 1)
                        r = g = b = source[offset];
                    else
                    {
                        b = source[offset];
                        g = source[offset + 1];
                        r = source[offset + 2];
                    }

                    row[x * 4] = b;
                    row[x * 4 + 1] = g;
                    row[x * 4 + 2] = r;
                    // Alpha is set to 255 to match the opaque alpha format.
                    row[x * 4 + 3] = 255;
                    offset += channels;
                }

                Marshal.Copy(row, 0, address + y * stride, width * 4);
                return row;
            },
            _ => { });

        return bitmap;
    }

    /// <summary>
    /// The pixel a preview shows at a position, as red/green/blue/alpha.
    /// </summary>
    internal static (byte R, byte G, byte B, byte A) PixelOf(WriteableBitmap bitmap, int x, int y)
    {
        using var buffer = bitmap.Lock();
        var pixel = buffer.Address + y * buffer.RowBytes + x * 4;
        var b = Marshal.ReadByte(pixel);
        var g = Marshal.ReadByte(pixel, 1);
        var r = Marshal.ReadByte(pixel, 2);
        var alpha = Marshal.ReadByte(pixel, 3);

        // Bytes are read in memory order, so for Rgba8888 the first byte is red and the names are
        // swapped back before returning.
        return buffer.Format == PixelFormat.Rgba8888
            ? (b, g, r, alpha)
            : (r, g, b, alpha);
    }
}
