namespace ArchiveTools.Shared.Scanning;

using ArchiveTools.Shared.Processing.Imaging;

/// <summary>Flattens the halftone screen a magazine or a printed page scans with: a slightly
/// broader blur is subtracted, so the dots' ups and downs cancel while the strokes' edges —
/// whose sides push the same way — grow crisper. Constant areas are untouched.</summary>
public static class Descreening
{
    /// <summary>The halftone screen assumed, in lines per inch.</summary>
    public const double ScreenLpi = 120;
    /// <summary>How hard the sharpening subtracts the broader blur back.</summary>
    private const double Sharpen = 0.6;
    /// <summary>Below this resolution nothing is done.</summary>
    public const double LeastDpi = 100;

    /// <summary>How far the blur reaches at this resolution, in pixels.</summary>
    public static double Sigma(double dpi) => Math.Max(1, 0.4 * dpi / ScreenLpi);

    /// <param name="dpi">The resolution; at a coarser one nothing is done.</param>
    public static void Apply(Raster picture, double dpi)
    {
        // A resolution below 100 dpi is left untouched, so the caller needs no check of its own.
        if (dpi < LeastDpi) return;
        // Sigma is 0.4 × dpi / 120 and never less than one pixel. For example, 600 dpi gives 2,
        // 300 dpi gives 1, and 100 dpi gives 0.33, which is raised to 1.
        var sigma = Sigma(dpi);
        Blur(picture.Pixels, picture.Width, picture.Height, picture.Channels, sigma);
        // The copy is taken after the first blur, so the wider blur builds on it. Its total spread
        // is about sigma × √5, not 2 × sigma.
        var wider = (byte[])picture.Pixels.Clone();
        Blur(wider, picture.Width, picture.Height, picture.Channels, 2 * sigma);
        var pixels = picture.Pixels;
        Parallel.For(0, picture.Height, y =>
        {
            var row = y * picture.Stride;
            for (var i = row; i < row + picture.Stride; i++)
                pixels[i] = (byte)Math.Clamp((int)Math.Round(pixels[i] + Sharpen * (pixels[i] - wider[i])), 0, 255);
        });
    }

    /// <summary>The same for a picture of sixteen-bit samples.</summary>
    public static void Apply(DeepRaster picture, double dpi)
    {
        if (dpi < LeastDpi) return;
        var sigma = Sigma(dpi);
        Blur(picture.Pixels, picture.Width, picture.Height, picture.Channels, sigma);
        var wider = (ushort[])picture.Pixels.Clone();
        Blur(wider, picture.Width, picture.Height, picture.Channels, 2 * sigma);
        var pixels = picture.Pixels;
        Parallel.For(0, picture.Height, y =>
        {
            var row = y * picture.Stride;
            for (var i = row; i < row + picture.Stride; i++)
                pixels[i] = (ushort)Math.Clamp((int)Math.Round(pixels[i] + Sharpen * (pixels[i] - wider[i])), 0, 65535);
        });
    }

    /// <summary>Three box filters approximating a Gaussian, run along both axes over interleaved
    /// samples, and clamped at the edges.</summary>
    public static void Blur(ushort[] pixels, int width, int height, int channels, double sigma)
    {
        // Each pass blurs every row and then every column, so three passes approximate one
        // Gaussian along both axes.
        var radii = BoxRadii(sigma);
        for (var pass = 0; pass < radii.Length; pass++)
        {
            var radius = radii[pass];
            // A radius of zero is a one-sample box and would change nothing. For example, sigma 1
            // gives radii 0, 0, 1, so only one pass runs.
            if (radius < 1) continue;
            // Each worker gets its own line and sum buffers and reuses them across rows, so rows
            // never share scratch space.
            Parallel.For(0, height, () => (Line: new int[width], Sums: new long[width]),
                (y, _, buffers) =>
                {
                    for (var c = 0; c < channels; c++)
                        Box(pixels, y * width * channels + c, channels, width, radius, buffers.Line, buffers.Sums);
                    return buffers;
                }, _ => { });
            // In a column, neighbouring samples of one channel are a whole row apart, width ×
            // channels.
            Parallel.For(0, width, () => (Line: new int[height], Sums: new long[height]),
                (x, _, buffers) =>
                {
                    for (var c = 0; c < channels; c++)
                        Box(pixels, x * channels + c, width * channels, height, radius, buffers.Line, buffers.Sums);
                    return buffers;
                }, _ => { });
        }
    }

    private static void Box(ushort[] pixels, int start, int step, int count, int radius,
        int[] line, long[] sums)
    {
        // The line is copied first because the results are written back over the samples still
        // being read.
        for (var i = 0; i < count; i++) line[i] = pixels[start + i * step];
        var window = 2 * radius + 1;
        long sum = 0;
        // Past either end the edge sample repeats, so a window at position 0 counts the first
        // sample radius + 1 times.
        for (var k = -radius; k <= radius; k++) sum += line[Math.Clamp(k, 0, count - 1)];
        for (var i = 0; i < count; i++)
        {
            // The sum is stored before the window slides, so sums[i] covers i − radius through i +
            // radius.
            sums[i] = sum;
            sum += line[Math.Min(i + radius + 1, count - 1)] - line[Math.Max(i - radius, 0)];
        }
        // Adding half the window rounds to nearest. For example, a sum of 12 over a window of 5
        // gives 2.
        for (var i = 0; i < count; i++) pixels[start + i * step] = (ushort)((sums[i] + window / 2) / window);
    }

    /// <summary>The same blur for eight-bit samples.</summary>
    public static void Blur(byte[] pixels, int width, int height, int channels, double sigma)
    {
        var radii = BoxRadii(sigma);
        for (var pass = 0; pass < radii.Length; pass++)
        {
            var radius = radii[pass];
            if (radius < 1) continue;
            Parallel.For(0, height, () => (Line: new int[width], Sums: new int[width]),
                (y, _, buffers) =>
                {
                    for (var c = 0; c < channels; c++)
                        Box(pixels, y * width * channels + c, channels, width, radius, buffers.Line, buffers.Sums);
                    return buffers;
                }, _ => { });
            Parallel.For(0, width, () => (Line: new int[height], Sums: new int[height]),
                (x, _, buffers) =>
                {
                    for (var c = 0; c < channels; c++)
                        Box(pixels, x * channels + c, width * channels, height, radius, buffers.Line, buffers.Sums);
                    return buffers;
                }, _ => { });
        }
    }

    /// <summary>The three box radii whose passes together approximate a Gaussian of this sigma.</summary>
    public static int[] BoxRadii(double sigma)
    {
        // Ideal box width for three passes is √(12σ²/3 + 1). Sigma 2 gives √17 ≈ 4.12.
        var widest = Math.Sqrt(12 * sigma * sigma / 3 + 1);
        var lower = (int)Math.Floor(widest);
        // Box widths must be odd so each box centres on its sample. In the example, 4 drops to 3
        // and the upper width is 5.
        if (lower % 2 == 0) lower--;
        var upper = lower + 2;
        // This is how many boxes take the lower width. For sigma 2 it is (48 − 27 − 36 − 9) / −16
        // = 1.5, which rounds to 2.
        var boxes = (12 * sigma * sigma - 3 * lower * lower - 12 * lower - 9) / (-4 * lower - 4);
        var m = (int)Math.Round(boxes);
        // Widths 3, 3, 5 become radii 1, 1, 2.
        return Enumerable.Range(0, 3).Select(i => ((i < m ? lower : upper) - 1) / 2).ToArray();
    }

    private static void Box(byte[] pixels, int start, int step, int count, int radius,
        int[] line, int[] sums)
    {
        for (var i = 0; i < count; i++) line[i] = pixels[start + i * step];
        var window = 2 * radius + 1;
        var sum = 0;
        for (var k = -radius; k <= radius; k++) sum += line[Math.Clamp(k, 0, count - 1)];
        for (var i = 0; i < count; i++)
        {
            sums[i] = sum;
            sum += line[Math.Min(i + radius + 1, count - 1)] - line[Math.Max(i - radius, 0)];
        }
        for (var i = 0; i < count; i++) pixels[start + i * step] = (byte)((sums[i] + window / 2) / window);
    }
}
