using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing.Stitching;

/// <summary>A point, or a move, in pixels; the default is the origin.</summary>
public readonly record struct PointD(double X, double Y)
{
    /// <summary>
    /// The distance of the move from the origin: (3, 4) gives 5.
    /// </summary>
    public double Length => Math.Sqrt(X * X + Y * Y);

    public static PointD operator +(PointD a, PointD b) => new(a.X + b.X, a.Y + b.Y);

    public static PointD operator -(PointD a, PointD b) => new(a.X - b.X, a.Y - b.Y);

    public static PointD operator *(PointD a, double k) => new(a.X * k, a.Y * k);
}

/// <summary>
/// A turn, a uniform scale and a shift: a point (x, y) goes to (A·x − B·y + Tx, B·x + A·y + Ty),
/// with A = s·cos θ and B = s·sin θ.
/// </summary>
public readonly record struct Similarity(double A, double B, double Tx, double Ty)
{
    public static readonly Similarity Identity = new(1, 0, 0, 0);

    /// <summary>
    /// A worked case: Of(90, 2) gives A = 0 (up to rounding) and B = 2, so (1, 0) goes to (0, 2).
    /// </summary>
    public static Similarity Of(double degrees, double scale = 1, double tx = 0, double ty = 0)
    {
        double radians = degrees * Math.PI / 180;
        return new(scale * Math.Cos(radians), scale * Math.Sin(radians), tx, ty);
    }

    public double Scale => Math.Sqrt(A * A + B * B);

    /// <summary>
    /// Atan2 keeps the angle within (−180, 180], whichever quarter A and B lie in.
    /// </summary>
    public double Degrees => Math.Atan2(B, A) * 180 / Math.PI;

    public PointD Apply(PointD p) => Apply(p.X, p.Y);

    public PointD Apply(double x, double y) => new(A * x - B * y + Tx, B * x + A * y + Ty);

    /// <summary>This placement after <paramref name="first"/>: first is done, then this.</summary>
    public Similarity After(Similarity first)
        => new(A * first.A - B * first.B, B * first.A + A * first.B,
            A * first.Tx - B * first.Ty + Tx, B * first.Tx + A * first.Ty + Ty);

    public Similarity Inverse()
    {
        // norm is the square of the scale, so only a non-zero scale has a finite inverse; Of(90,
        // 2) inverts to A = 0, B = −0.5, a turn of −90° at half the size.
        double norm = A * A + B * B;
        double a = A / norm, b = -B / norm;
        // The shift undoes the turned and scaled shift: it is −R⁻¹·(Tx, Ty), not −(Tx, Ty).
        return new(a, b, -(a * Tx - b * Ty), -(b * Tx + a * Ty));
    }

    /// <summary>The same placement on pictures whose pixels are <paramref name="factor"/> times as many a side.</summary>
    public Similarity Scaled(double factor) => new(A, B, Tx * factor, Ty * factor);
}

/// <summary>A grid of floats in which NaN is "not known". The centre of pixel i is at i + .5.</summary>
public sealed class Plane
{
    public Plane(int width, int height, float[]? data = null)
    {
        Width = width;
        Height = height;
        // A given array is used as it is and must hold width × height values; writes through this
        // plane change it.
        Data = data ?? new float[width * height];
    }

    public int Width { get; }
    public int Height { get; }
    public float[] Data { get; }

    public float this[int x, int y]
    {
        // x must lie in [0, Width): a larger x reads into the next row rather than failing.
        get => Data[y * Width + x];
        set => Data[y * Width + x] = value;
    }

    /// <summary>The value at a point, between the four pixels around it; NaN off the plane.</summary>
    public float At(double x, double y)
    {
        // Written as a negation so that a NaN coordinate, which fails every comparison, also gives
        // NaN; a point on the far edge (x = Width) still counts as on the plane.
        if (!(x >= 0 && y >= 0 && x <= Width && y <= Height)) return float.NaN;
        // Moves to pixel-centre coordinates and clamps, so within half a pixel of the border the
        // edge pixel's value is held: x = 0.2 reads pixel 0 alone.
        double gx = Math.Clamp(x - .5, 0, Width - 1), gy = Math.Clamp(y - .5, 0, Height - 1);
        int x0 = (int)gx, y0 = (int)gy;
        // Clamped so the last column or row, and a plane one pixel wide, read themselves as the
        // far neighbour.
        int x1 = Math.Min(x0 + 1, Width - 1), y1 = Math.Min(y0 + 1, Height - 1);
        double fx = gx - x0, fy = gy - y0;
        // A NaN among the four pixels makes the result NaN even where its weight is zero, since
        // NaN times zero is NaN.
        double top = Data[y0 * Width + x0] * (1 - fx) + Data[y0 * Width + x1] * fx;
        double bottom = Data[y1 * Width + x0] * (1 - fx) + Data[y1 * Width + x1] * fx;
        return (float)(top * (1 - fy) + bottom * fy);
    }

    /// <summary>A picture's greys, each pixel of the plane the mean of a square of <paramref name="factor"/> pixels a side.</summary>
    public static Plane From(Raster image, int factor)
    {
        factor = Math.Max(1, factor);
        var grey = image.IsGray ? image.Pixels : image.GrayPixels();
        // Rows and columns beyond a whole square are dropped: a width of 1001 at factor 4 gives
        // 250 columns, and the last source column is not read.
        int w = Math.Max(1, image.Width / factor), h = Math.Max(1, image.Height / factor);
        var plane = new Plane(w, h);
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                int sum = 0, count = 0;
                for (int sy = y * factor; sy < Math.Min(image.Height, (y + 1) * factor); sy++)
                    for (int sx = x * factor; sx < Math.Min(image.Width, (x + 1) * factor); sx++)
                    {
                        sum += grey[sy * image.Width + sx];
                        count++;
                    }
                plane.Data[y * w + x] = count == 0 ? float.NaN : (float)sum / count;
            }
        });
        return plane;
    }

    /// <summary>Smoothed by a Gaussian of <paramref name="sigma"/> over the known values; what is not known stays so.</summary>
    public Plane Blurred(double sigma)
    {
        // The kernel reaches three sigmas and at least one pixel: sigma 1.5 gives a radius of 5,
        // 11 taps. It is left unnormalised because Pass divides by the weights it used.
        int radius = Math.Max(1, (int)Math.Ceiling(sigma * 3));
        var kernel = new double[radius * 2 + 1];
        for (int i = -radius; i <= radius; i++) kernel[i + radius] = Math.Exp(-i * i / (2 * sigma * sigma));

        // Done as two one-dimensional passes, across then down; each pass renormalises over the
        // known taps alone.
        var across = Pass(Data, Width, Height, kernel, radius, true);
        var result = Pass(across, Width, Height, kernel, radius, false);
        // Pass fills an unknown pixel from known neighbours, so the unknown ones are put back
        // here.
        for (int i = 0; i < result.Length; i++)
            if (float.IsNaN(Data[i])) result[i] = float.NaN;
        return new Plane(Width, Height, result);
    }

    private static float[] Pass(float[] data, int width, int height, double[] kernel, int radius, bool horizontal)
    {
        var result = new float[data.Length];
        Parallel.For(0, height, y =>
        {
            for (int x = 0; x < width; x++)
            {
                double sum = 0, weight = 0;
                for (int k = -radius; k <= radius; k++)
                {
                    int sx = horizontal ? x + k : x, sy = horizontal ? y : y + k;
                    // Taps off the plane are left out of the weight too, so values near the border
                    // are not pulled towards zero.
                    if (sx < 0 || sy < 0 || sx >= width || sy >= height) continue;
                    float v = data[sy * width + sx];
                    if (float.IsNaN(v)) continue;
                    sum += v * kernel[k + radius];
                    weight += kernel[k + radius];
                }
                // NaN only where no known value lies within the radius along this pass.
                result[y * width + x] = weight > 0 ? (float)(sum / weight) : float.NaN;
            }
        });
        return result;
    }

    /// <summary>What stands out from its surroundings: each value less the Gaussian mean of <paramref name="sigma"/> around it.</summary>
    public Plane Detail(double sigma)
    {
        var mean = Blurred(sigma);
        var result = new float[Data.Length];
        // An unknown value stays unknown, since NaN less anything is NaN.
        for (int i = 0; i < result.Length; i++) result[i] = Data[i] - mean.Data[i];
        return new Plane(Width, Height, result);
    }

    /// <summary>
    /// How much of a corner each place is: the square root of the smaller eigenvalue of the gradients'
    /// structure, gathered by a Gaussian of <paramref name="sigma"/> (Shi and Tomasi). Edges give little, corners much.
    /// </summary>
    public Plane Corners(double sigma)
    {
        int n = Data.Length;
        float[] xx = new float[n], yy = new float[n], xy = new float[n];
        Parallel.For(0, Height, y =>
        {
            for (int x = 0; x < Width; x++)
            {
                int i = y * Width + x;
                // Central differences: the outermost columns and rows have no gradient and come
                // out NaN, which keeps them out of the gathered sums.
                float gx = x > 0 && x < Width - 1 ? (Data[i + 1] - Data[i - 1]) / 2 : float.NaN;
                float gy = y > 0 && y < Height - 1 ? (Data[i + Width] - Data[i - Width]) / 2 : float.NaN;
                xx[i] = gx * gx;
                yy[i] = gy * gy;
                xy[i] = gx * gy;
            }
        });
        var sxx = new Plane(Width, Height, xx).Blurred(sigma).Data;
        var syy = new Plane(Width, Height, yy).Blurred(sigma).Data;
        var sxy = new Plane(Width, Height, xy).Blurred(sigma).Data;
        var result = new float[n];
        for (int i = 0; i < n; i++)
        {
            // The eigenvalues of [[sxx, sxy], [sxy, syy]] are half ± apart. For sxx = 4, syy = 1,
            // sxy = 0: half 2.5, apart 1.5, the smaller 1, so the result is 1; for sxx = 4, syy =
            // 0 it is 0, an edge.
            double half = (sxx[i] + syy[i]) / 2, apart = Math.Sqrt(Math.Pow((sxx[i] - syy[i]) / 2, 2) + sxy[i] * sxy[i]);
            result[i] = (float)Math.Sqrt(Math.Max(0, half - apart));
            if (float.IsNaN(sxx[i]) || float.IsNaN(syy[i])) result[i] = float.NaN;
        }
        return new Plane(Width, Height, result);
    }

    /// <summary>Shrunk by <paramref name="factor"/>: each pixel the mean of the known values of its square; NaN where none is known.</summary>
    public Plane ShrunkKnown(int factor)
    {
        int w = Math.Max(1, Width / factor), h = Math.Max(1, Height / factor);
        var result = new Plane(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                double sum = 0;
                int count = 0;
                for (int sy = y * factor; sy < Math.Min(Height, (y + 1) * factor); sy++)
                    for (int sx = x * factor; sx < Math.Min(Width, (x + 1) * factor); sx++)
                    {
                        float v = Data[sy * Width + sx];
                        if (float.IsNaN(v)) continue;
                        sum += v;
                        count++;
                    }
                result.Data[y * w + x] = count == 0 ? float.NaN : (float)(sum / count);
            }
        return result;
    }
}
