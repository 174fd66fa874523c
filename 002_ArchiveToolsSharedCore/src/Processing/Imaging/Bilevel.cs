namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>Turns greyscale into black and white, for the flat files that hold no greyscale.</summary>
public static class Bilevel
{
    /// <summary>Everything at or above the threshold is white.</summary>
    public static Raster Threshold(Raster picture, byte threshold)
    {
        var gray = picture.GrayPixels();
        var bits = new byte[gray.Length];
        for (var i = 0; i < gray.Length; i++)
            bits[i] = gray[i] >= threshold ? (byte)255 : (byte)0;
        return Made(picture, bits);
    }

    /// <summary>Floyd-Steinberg, so the grey it no longer holds comes out as a scatter of black dots.</summary>
    public static Raster Dither(Raster picture)
    {
        var width = picture.Width;
        var height = picture.Height;
        var gray = picture.GrayPixels();
        var bits = new byte[gray.Length];
        // Two spare slots let x - 1 land at index x and x + 1 at x + 2, so no edge checks are
        // needed. Error pushed into the end slots is dropped.
        var this_row = new int[width + 2];
        var next_row = new int[width + 2];
        for (var y = 0; y < height; y++)
        {
            // After the swap this holds the row from two lines up, which must be cleared before it
            // takes new error.
            Array.Clear(next_row);
            for (var x = 0; x < width; x++)
            {
                var i = y * width + x;
                // Errors are stored sixteen times over, so the 7, 3, 5 and 1 weights add up to the
                // whole error. They are divided once here, truncating toward zero.
                var wanted = gray[i] + this_row[x + 1] / 16;
                var white = wanted >= 128;
                bits[i] = white ? (byte)255 : (byte)0;
                var error = wanted - (white ? 255 : 0);
                this_row[x + 2] += error * 7;
                next_row[x] += error * 3;
                next_row[x + 1] += error * 5;
                next_row[x + 2] += error;
            }

            (this_row, next_row) = (next_row, this_row);
        }

        return Made(picture, bits);
    }

    /// <summary>
    /// The result has one channel holding 0 or 255, not BinaryImage's 1 and 0.
    /// </summary>
    private static Raster Made(Raster picture, byte[] bits) =>
        new(picture.Width, picture.Height, 1, bits, picture.DpiX, picture.DpiY) { Kind = PixelKind.Bilevel };
}
