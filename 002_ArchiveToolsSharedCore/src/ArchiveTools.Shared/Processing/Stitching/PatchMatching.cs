namespace ArchiveTools.Shared.Processing.Stitching;

public static partial class PatchMatcher
{
    /// <summary>Offset of the vertex of a parabola through three samples from the middle one, clamped to half a step.</summary>
    internal static double PeakOffset(double l, double c, double r)
    {
        double den = l - 2 * c + r;
        return Math.Abs(den) < 1e-9 ? 0 : Math.Clamp((l - r) / (2 * den), -.5, .5);
    }

    static double Score(double x, float[] into, ref ScoreFrame z)
    {
        double s0 = 0, s = 0;
        for (int j = 0; j < z.side; j++)
            for (int i = 0; i < z.side; i++)
            {
                double xp = i - z.half + x * z.nx, yp = j - z.half + x * z.ny;
                float v = z.b.At(z.q.X + z.ca * xp - z.cb * yp, z.q.Y + z.cb * xp + z.ca * yp);
                if (float.IsNaN(v)) return double.NaN;
                into[j * z.side + i] = v;
                s0 += v;
                s += v * v;
            }

        double mean = s0 / z.count;

        // Per-patch photometric normalisation: standardised so only spatial structure survives.
        double sd = Math.Sqrt(Math.Max(1e-9, s / z.count - mean * mean));

        double cross = 0;
        for (int i = 0; i < z.count; i++)
        {
            into[i] = (float)((into[i] - mean) / sd);
            cross += into[i] * z.patch[i];
        }

        // Normalised cross-correlation: scale-invariant match quality.
        return cross / z.count;
    }

    // Whether the patch's four corners, widened by r, stay inside b.
    static bool In(int r, ref CornerFrame c)
    {
        int half = c.half + r;
        foreach (var (i, j) in new[] { (-half, -half), (half, -half), (-half, half), (half, half) })
        {
            double x = c.q.X + c.ca * i - c.cb * j, y = c.q.Y + c.cb * i + c.ca * j;
            if (x < 1 || y < 1 || x > c.b.Width - 1 || y > c.b.Height - 1) return false;
        }
        return true;
    }

    internal static double PeakOffsetSingle(float l, float c, float r)
    {
        float den = l - 2 * c + r;
        return Math.Abs(den) < 1e-9 ? 0 : Math.Clamp((double)((l - r) / (2 * den)), -.5, .5);
    }

    private struct ScoreFrame
    {
        public int half;
        public double nx, ny;
        public Plane b;
        public PointD q;
        public double ca, cb;
        public int side, count;
        public float[] patch;
    }

    private struct CornerFrame
    {
        public int half;
        public PointD q;
        public double ca, cb;
        public Plane b;
    }
}
