namespace ArchiveTools.Shared.Processing.Stitching;

/// The stitcher's own two dimensional transform. Iterative, in place, requiring a power of two
/// in each axis; a product of two of these is the circular correlation the matcher wants.
public static class Fft
{
    /// One dimensional, over one line of a plane, the line's elements being stride apart.
    private static void Line(double[] re, double[] im, int start, int stride, int n, bool inverse)
    {
        // Bit-reversal reorder: j tracks i with its bits reversed, carried from the top bit down,
        // and swapping only when i < j moves each pair exactly once.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1)
            {
                j ^= bit;
            }
            j ^= bit;
            if (i < j)
            {
                int a = start + i * stride, b = start + j * stride;
                (re[a], re[b]) = (re[b], re[a]);
                (im[a], im[b]) = (im[b], im[a]);
            }
        }
        for (int length = 2; length <= n; length <<= 1)
        {
            // The sign picks forward or inverse, and the twiddle is then advanced by rotation
            // rather than calling Cos and Sin for every element.
            double angle = (inverse ? 2 : -2) * Math.PI / length;
            double cosine = Math.Cos(angle), sine = Math.Sin(angle);
            for (int block = 0; block < n; block += length)
            {
                double wr = 1, wi = 0;
                int half = length >> 1;
                for (int t = 0; t < half; t++)
                {
                    int u = start + (block + t) * stride;
                    int v = start + (block + t + half) * stride;
                    double vr = re[v] * wr - im[v] * wi, vi = re[v] * wi + im[v] * wr;
                    re[v] = re[u] - vr;
                    im[v] = im[u] - vi;
                    re[u] += vr;
                    im[u] += vi;
                    (wr, wi) = (wr * cosine - wi * sine, wr * sine + wi * cosine);
                }
            }
        }
        // Each line divides by n, so rows then columns divide by n squared in all, undoing the
        // unscaled forward pass.
        if (inverse)
        {
            for (int i = 0; i < n; i++)
            {
                re[start + i * stride] /= n;
                im[start + i * stride] /= n;
            }
        }
    }

    /// The rows and then the columns of a square plane of side n.
    public static void Transform(double[] re, double[] im, int n, bool inverse = false)
    {
        // Each row touches its own elements only, so rows run in parallel; the columns start only
        // once every row is done.
        Parallel.For(0, n, y => Line(re, im, y * n, 1, n, inverse));
        Parallel.For(0, n, x => Line(re, im, x, n, n, inverse));
    }

    /// The power of two a length is padded to, since the transform asks for nothing else.
    public static int Size(int value)
    {
        // A value of 0 or 1 gives 1; 300 gives 512.
        int size = 1;
        while (size < value)
        {
            size <<= 1;
        }
        return size;
    }
}
