namespace ArchiveTools.Shared.Processing.Stitching;

public static partial class PatchMatcher
{
    /// <summary>Offset of the vertex of a parabola through three samples from the middle one, clamped to half a step.</summary>
    internal static double PeakOffset(double l, double c, double r)
    {
        // Samples 1, 3 and 2 give den = -3 and an offset of 1/6 towards the higher right-hand
        // sample.
        double den = l - 2 * c + r;
        return Math.Abs(den) < 1e-9 ? 0 : Math.Clamp((l - r) / (2 * den), -.5, .5);
    }

    static double Score(double x, float[] into, ref ScoreFrame z)
    {
        double s0 = 0, s = 0;
        for (int j = 0; j < z.side; j++)
            for (int i = 0; i < z.side; i++)
            {
                // x moves the patch along the normal (nx, ny). With no normal set, x has no
                // effect.
                double xp = i - z.half + x * z.nx, yp = j - z.half + x * z.ny;
                // Patch offsets are turned by (ca, cb) about q, with no scale.
                float v = z.b.At(z.q.X + z.ca * xp - z.cb * yp, z.q.Y + z.cb * xp + z.ca * yp);
                // A single unknown sample makes the whole score unknown.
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
            // A turned square is convex, so its four corners bound all of it. At least one pixel
            // of border is kept.
            double x = c.q.X + c.ca * i - c.cb * j, y = c.q.Y + c.cb * i + c.ca * j;
            if (x < 1 || y < 1 || x > c.b.Width - 1 || y > c.b.Height - 1) return false;
        }
        return true;
    }

    /// <summary>
    /// The same as PeakOffset, but with the denominator and quotient worked in float.
    /// </summary>
    internal static double PeakOffsetSingle(float l, float c, float r)
    {
        float den = l - 2 * c + r;
        return Math.Abs(den) < 1e-9 ? 0 : Math.Clamp((double)((l - r) / (2 * den)), -.5, .5);
    }

    /// <summary>
    /// Where the patch of <paramref name="a"/> around <paramref name="p"/> lies in <paramref name="b"/>: searched
    /// within <paramref name="reach"/> pixels of <paramref name="q"/>, laid on b at the fit's turn, and found to a
    /// fraction of a pixel. A match from p to that place, weighed by the correlation; null where the patch is
    /// flat or leaves b, or where nothing, or on the first level more than one place, stands out.
    /// </summary>
    static Match? One(Plane a, Plane b, PointD p, PointD q, Similarity fit, int half, int reach, bool first)
    {
        int side = 2 * half + 1;
        var patch = Patch(a, p, half);
        if (patch == null) { Why(0); return null; }
        double ca = fit.A / fit.Scale, cb = fit.B / fit.Scale;
        var corners = new CornerFrame { half = half, q = q, ca = ca, cb = cb, b = b };
        // Widened by reach + 1, because the scores reach one step past the search.
        if (!In(reach + 1, ref corners)) { Why(1); return null; }

        var frame = new ScoreFrame { half = half, b = b, ca = ca, cb = cb, side = side, count = side * side, patch = patch };
        var into = new float[side * side];
        // Scored one step beyond reach, so the best place always has both neighbours for the
        // sub-pixel fit. A reach of 3 gives span 4 and 81 scores.
        int span = reach + 1, width = 2 * span + 1;
        var scores = new double[width * width];
        for (int dy = -span; dy <= span; dy++)
            for (int dx = -span; dx <= span; dx++)
            {
                frame.q = q + new PointD(dx, dy);
                scores[(dy + span) * width + dx + span] = Score(0, into, ref frame);
            }

        int best = -1;
        for (int dy = -reach; dy <= reach; dy++)
            for (int dx = -reach; dx <= reach; dx++)
            {
                int k = (dy + span) * width + dx + span;
                if (!double.IsNaN(scores[k]) && (best < 0 || scores[k] > scores[best])) best = k;
            }
        // The first level accepts .6; later levels need .7.
        if (best < 0 || scores[best] < (first ? .6 : .7)) { Why(2); return null; }
        int bx = best % width, by = best / width;
        double peak = scores[best];
        // On the first level, any place more than 2 steps from the best scoring within .05 of it
        // makes the match ambiguous. The outer ring counts too.
        if (first)
            for (int k = 0; k < scores.Length; k++)
                if (Math.Max(Math.Abs(k % width - bx), Math.Abs(k / width - by)) > 2 && scores[k] > peak - .05)
                { Why(3); return null; }

        // An unknown neighbour is taken as equal to the peak.
        double Near(int x, int y) => scores[y * width + x] is var v && double.IsNaN(v) ? peak : v;
        double ox = PeakOffset(Near(bx - 1, by), peak, Near(bx + 1, by));
        double oy = PeakOffset(Near(bx, by - 1), peak, Near(bx, by + 1));
        return new Match(p, q + new PointD(bx - span + ox, by - span + oy), peak);
    }

    /// <summary>
    /// Where the patch of <paramref name="a"/> around <paramref name="p"/>, a piece of a line, lies in
    /// <paramref name="b"/> across the line: searched along its normal within <paramref name="reach"/> pixels of
    /// <paramref name="q"/>. A match that holds only across the line, carrying the normal in a's frame; null
    /// where the patch is no line, or the line is not found.
    /// </summary>
    static Match? Line(Plane a, Plane b, PointD p, PointD q, Similarity fit, int half, int reach)
    {
        int side = 2 * half + 1;
        var patch = Patch(a, p, half);
        if (patch == null) { Why(4); return null; }

        // The gradients' structure: a line has one strong direction, across it.
        double xx = 0, yy = 0, xy = 0;
        // Central differences of the standardised patch, with its border skipped.
        for (int j = 1; j < side - 1; j++)
            for (int i = 1; i < side - 1; i++)
            {
                double gx = (patch[j * side + i + 1] - patch[j * side + i - 1]) / 2;
                double gy = (patch[(j + 1) * side + i] - patch[(j - 1) * side + i]) / 2;
                xx += gx * gx; yy += gy * gy; xy += gx * gy;
            }
        // mid ± apart are the two eigenvalues of the gradient structure. It is a line only when
        // the smaller is at most 5% of the larger.
        double mid = (xx + yy) / 2, apart = Math.Sqrt((xx - yy) * (xx - yy) / 4 + xy * xy);
        if (mid - apart > (mid + apart) * .05) { Why(5); return null; }
        // The direction of the strong eigenvalue, which runs across the line in a's frame.
        double angle = Math.Atan2(2 * xy, xx - yy) / 2;
        var normal = new PointD(Math.Cos(angle), Math.Sin(angle));

        double ca = fit.A / fit.Scale, cb = fit.B / fit.Scale;
        var corners = new CornerFrame { half = half, q = q, ca = ca, cb = cb, b = b };
        if (!In(reach + 1, ref corners)) { Why(6); return null; }
        var frame = new ScoreFrame { half = half, nx = normal.X, ny = normal.Y, b = b, q = q, ca = ca, cb = cb,
            side = side, count = side * side, patch = patch };
        var into = new float[side * side];
        int span = reach + 1;
        // One score per step along the normal, again one step beyond reach on each side.
        var scores = new double[2 * span + 1];
        for (int t = -span; t <= span; t++) scores[t + span] = Score(t, into, ref frame);

        int best = -1;
        for (int t = -reach; t <= reach; t++)
            if (!double.IsNaN(scores[t + span]) && (best < 0 || scores[t + span] > scores[best])) best = t + span;
        // A line match needs a correlation of .8.
        if (best < 0 || scores[best] < .8) { Why(7); return null; }
        double peak = scores[best];
        double Near(int k) => double.IsNaN(scores[k]) ? peak : scores[k];
        double along = best - span + PeakOffset(Near(best - 1), peak, Near(best + 1));
        // The normal is turned into b's frame and scaled by the distance found along it.
        var move = new PointD((ca * normal.X - cb * normal.Y) * along, (cb * normal.X + ca * normal.Y) * along);
        return new Match(p, q + move, peak, normal);
    }

    // The patch of a plane around a point, standardised; null where any of it is unknown or it is flat.
    static float[]? Patch(Plane a, PointD p, int half)
    {
        int side = 2 * half + 1, count = side * side;
        var patch = new float[count];
        double sum = 0, squares = 0;
        for (int j = 0; j < side; j++)
            for (int i = 0; i < side; i++)
            {
                float v = a.At(p.X + i - half, p.Y + j - half);
                if (float.IsNaN(v)) return null;
                patch[j * side + i] = v;
                sum += v;
                squares += v * v;
            }
        // The floor at 0 guards against rounding below zero. A patch with a spread under 2 counts
        // as flat.
        double mean = sum / count, sd = Math.Sqrt(Math.Max(0, squares / count - mean * mean));
        if (sd < 2) return null;
        for (int i = 0; i < count; i++) patch[i] = (float)((patch[i] - mean) / sd);
        return patch;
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
