using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// <summary>
///     The settings of a binarization pass: window 200, Sauvola k 0.34, Wolf k 0.30 clamped to 1 and 254 by default.
/// </summary>
public sealed class BinarizationOptions
{
    public BinarizationMethod Method { get; set; }

    public int WindowSize { get; set; } = 200;

    public double SauvolaCoefficient { get; set; } = 0.34;

    public double WolfCoefficient { get; set; } = 0.30;

    public int WolfLowerBound { get; set; } = 1;

    public int WolfUpperBound { get; set; } = 254;

    public int ThresholdAdjustment { get; set; }
}

/// <summary>
///     Binarizes a scanned page into pure black and white, for black and white scanners and for a colour or
///     grayscale source that was asked for black and white.
/// </summary>
public static class Binarizer
{
    /// <summary>
    ///     Converts the image in place: gray first, then the method's threshold, then bilevel.
    /// </summary>
    public static void Apply(Raster image, BinarizationOptions options)
    {
        // Both methods treat Pixels as one gray byte per pixel, so the conversion has to come
        // first.
        image.ToGray();

        switch (options.Method)
        {
            case BinarizationMethod.Otsu:
                Otsu(image, options.ThresholdAdjustment);

                break;

            case BinarizationMethod.Sauvola or BinarizationMethod.Wolf:
                ApplyLocal(image, options);

                break;
        }

        image.Kind = PixelKind.Bilevel;
    }

    private static void Otsu(Raster image, int adjustment)
    {
        var histogram = new int[256];
        var bytes = image.Pixels;

        foreach (var pixel in bytes)
        {
            histogram[pixel]++;
        }

        // Whatever the adjustment, the threshold stays within 30 to 225. For example, an Otsu
        // value of 210 with an adjustment of +40 gives 225.
        var threshold = Math.Clamp(Binarize.OtsuThreshold(histogram) + adjustment, 30, 225);

        for (var i = 0; i < bytes.Length; i++)
        {
            // A pixel equal to the threshold turns white.
            bytes[i] = (bytes[i] < threshold) ? (byte)0 : (byte)255;
        }
    }

    private static void ApplyLocal(Raster image, BinarizationOptions options)
    {
        var width = image.Width;
        var height = image.Height;
        var gray = image.Pixels;

        var (sum, sumSquares) = IntegralImages(gray, width, height);

        double globalMin = 255;
        double maxDeviation = 0;

        // Wolf needs the darkest pixel and the largest window deviation of the whole page before
        // any threshold, so this serial sweep runs first.
        if (options.Method == BinarizationMethod.Wolf)
        {
            foreach (var value in gray)
            {
                globalMin = Math.Min(globalMin, value);
            }

            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    maxDeviation = Math.Max(maxDeviation,
                        Deviation(sum, sumSquares, width, height, x, y, options.WindowSize).Deviation);
                }
            }
        }

        // This is the same array as gray. Each pixel is read before it is overwritten, and the
        // statistics of other windows come from the integral images, so writing in place does not
        // disturb them.
        var output = image.Pixels;
        var coefficient = options.Method == BinarizationMethod.Wolf
            ? options.WolfCoefficient
            : options.SauvolaCoefficient;

        // Rows run in parallel. Each one writes only its own pixels and only reads the shared
        // integral images.
        Parallel.For(0, height, y =>
        {
            for (var x = 0; x < width; x++)
            {
                // On a uniform page maxDeviation is 0, and the 1e-9 below keeps the Wolf division
                // finite.
                var (mean, deviation) = Deviation(sum, sumSquares, width, height, x, y, options.WindowSize);

                // Sauvola:  T = mean * (1 + k * (std / R - 1)), R = 128.
                // Wolf:     T = mean - k * (mean - min) * (1 - std / max_std), clamped to the configured bounds.
                var threshold = options.Method == BinarizationMethod.Wolf
                    ? mean - coefficient * (mean - globalMin) * (1.0 - deviation / (maxDeviation + 1e-9))
                    : mean * (1.0 + coefficient * (deviation / 128.0 - 1.0));

                if (options.Method == BinarizationMethod.Wolf)
                {
                    threshold = Math.Clamp(threshold, options.WolfLowerBound, options.WolfUpperBound);
                }

                output[y * width + x] = gray[y * width + x] > threshold ? (byte)255 : (byte)0;
            }
        });
    }

    /// <summary>
    ///     Padded integral images of the grayscale value and of its square, so the mean and standard deviation inside
    ///     any rectangular window are computed from four lookups each, independent of the window size.
    /// </summary>
    private static (double[] Sum, double[] SumSquares) IntegralImages(byte[] gray, int width, int height)
    {
        // One extra zero row and column make sum[y * stride + x] the total of rows 0..y-1 and
        // columns 0..x-1, so window sums need no edge tests. Doubles keep the squares exact where
        // an int would overflow, e.g. 255 squared over 40 million pixels.
        var stride = width + 1;
        var sum = new double[stride * (height + 1)];
        var sumSquares = new double[stride * (height + 1)];

        for (var y = 1; y <= height; y++)
        {
            double rowSum = 0;
            double rowSumSquares = 0;

            for (var x = 1; x <= width; x++)
            {
                var value = gray[(y - 1) * width + (x - 1)];
                rowSum += value;
                rowSumSquares += value * (double)value;

                sum[y * stride + x] = sum[(y - 1) * stride + x] + rowSum;
                sumSquares[y * stride + x] = sumSquares[(y - 1) * stride + x] + rowSumSquares;
            }
        }

        return (sum, sumSquares);
    }

    private static (double Mean, double Deviation) Deviation(double[] sum, double[] sumSquares,
        int width, int height, int x, int y, int window)
    {
        // A window of 200 gives half 100 and covers x-100 to x+99, clipped at the edges. Half is
        // at least 1 and right always exceeds x, so the area is never zero.
        var half = Math.Max(1, window / 2);
        var left = Math.Max(0, x - half);
        var top = Math.Max(0, y - half);
        var right = Math.Min(width, x + half);
        var bottom = Math.Min(height, y + half);

        var stride = width + 1;
        var area = (right - left) * (double)(bottom - top);
        var total = sum[bottom * stride + right] - sum[top * stride + right]
                    - sum[bottom * stride + left] + sum[top * stride + left];
        var totalSquares = sumSquares[bottom * stride + right] - sumSquares[top * stride + right]
                           - sumSquares[bottom * stride + left] + sumSquares[top * stride + left];

        var mean = total / area;
        // Rounding can make the variance slightly negative, and clamping keeps Sqrt from returning
        // NaN.
        var variance = Math.Max(0, totalSquares / area - mean * mean);

        return (mean, Math.Sqrt(variance));
    }
}
