namespace ArchiveTools.Shared.Processing.Stitching;

/// <summary>
/// A correction that changes from place to place, bending a spread page by page
/// rather than leaving one page rigid over its neighbours.
/// <para>
/// Two sheets each straight, but creased in different directions where the
/// spread is not lying flat, agree at one crease and part company either side
/// of it. Corrected rigidly, the crease still shows: the sheet tilts, half of
/// it moves, and the other half does not. Placing points along the normal of a
/// flat sheet cannot say what should happen off it.
/// </para>
/// </summary>
public sealed class WarpField
{
    private readonly double _left;
    private readonly double _top;
    private readonly double _step;
    private readonly int _cols;
    private readonly int _rows;
    private readonly float[] _dx;
    private readonly float[] _dy;

    public WarpField(double left, double top, double right, double bottom, double step)
    {
        _left = left;
        _top = top;
        _step = step;
        // Two extra knots give interpolation a cell to the right and below. Width 100 at step 30
        // gives ceil(3.34) + 2 = 6 columns, reaching 150.
        _cols = (int)Math.Ceiling((right - left) / step) + 2;
        _rows = (int)Math.Ceiling((bottom - top) / step) + 2;

        _dx = new float[_cols * _rows];
        _dy = new float[_cols * _rows];
    }

    /// <summary>The correction for a point, interpolated between the knots</summary>
    public PointD At(PointD c)
    {
        double fx = (c.X - _left) / _step;
        double fy = (c.Y - _top) / _step;

        // Outside the grid the correction is zero. The upper bound keeps i + 1 and i + _cols + 1
        // inside the arrays.
        if (fx < 0 || fy < 0 || fx >= _cols - 1 || fy >= _rows - 1)
            return default;

        int ix = (int)fx, iy = (int)fy;
        double ax = fx - ix, ay = fy - iy;
        int i = iy * _cols + ix;

        // Bilinear mix of the four knots around the point.
        double Mix(float[] g) =>
            (g[i] * (1 - ax) + g[i + 1] * ax) * (1 - ay) +
            (g[i + _cols] * (1 - ax) + g[i + _cols + 1] * ax) * ay;

        return new PointD(Mix(_dx), Mix(_dy));
    }

    /// <summary>
    /// Length of the largest knot correction.
    /// </summary>
    public double Largest()
    {
        double m = 0;
        for (var i = 0; i < _dx.Length; i++)
            m = Math.Max(m, Math.Sqrt((double)(_dx[i] * _dx[i] + _dy[i] * _dy[i])));
        return m;
    }

    /// <summary>
    /// One wish of agreement between the two pages.
    /// </summary>
    public readonly record struct Wish(PointD At, PointD Move, PointD Normal = default)
    {
        /// <summary>Along a line of print the matching says nothing; across it, everything</summary>
        public bool OnLine => Normal.X != 0 || Normal.Y != 0;
    }

    /// <summary>
    /// Smooths the wishes out over the plane, knot by knot, relaxing towards
    /// the correction that would make the ground still even.
    /// </summary>
    public void Fit(IReadOnlyList<Wish> wishes, double sigma, double rest, int rounds = 5)
    {
        // Fitting starts from zero each time, so with no wishes the field stays zero.
        Array.Clear(_dx);
        Array.Clear(_dy);

        if (wishes.Count == 0)
            return;

        var moves = wishes.Select(w => w.Move).ToArray();

        // still doubtful wishes stand off, so places with several in agreement
        // - a crease meeting the gutter, a corner - narrow the field further
        // where they already agree.
        for (var round = 0; round < rounds; round++)
        {
            // Later rounds narrow the kernel, but never below 1.5 knot spacings: sigma 90 at step
            // 20 gives 90, then 30.
            var s = round == 0 ? sigma : Math.Max(_step * 1.5, sigma / 3);

            // Spread adds onto the field, so each round fits only the residual the earlier rounds
            // left.
            Spread(wishes, moves, s, rest);

            // what is left over after the field has taken the others on is
            // what the wishes still disagree by, and is what the next round
            // characterises - on top of what the field already holds.
            for (var i = 0; i < wishes.Count; i++)
                moves[i] = wishes[i].Move - At(wishes[i].At);
        }
    }

    /// <summary>One pass of the shepherd over the plane</summary>
    private void Spread(IReadOnlyList<Wish> wishes, PointD[] moves, double sigma, double rest)
    {
        // Bins are reach wide, so every wish within reach of a knot lies in the 3×3 bins around
        // it.
        var reach = sigma * 3;

        // buckets so each knot only looks at nearby wishes
        var bins = new Dictionary<(int, int), List<int>>();
        for (var i = 0; i < wishes.Count; i++)
        {
            var key = ((int)Math.Floor(wishes[i].At.X / reach), (int)Math.Floor(wishes[i].At.Y / reach));
            if (!bins.TryGetValue(key, out var list))
                bins[key] = list = [];
            list.Add(i);
        }

        // Gaussian weight exp(-d²/2σ²); wishes beyond 3σ are ignored.
        var k = -1.0 / (2 * sigma * sigma);

        // Each row writes only its own knots, while wishes, moves and bins are only read.
        Parallel.For(0, _rows, gy =>
        {
            for (var gx = 0; gx < _cols; gx++)
            {
                var kx = _left + gx * _step;
                var ky = _top + gy * _step;

                var bi = (int)Math.Floor(kx / reach);
                var bj = (int)Math.Floor(ky / reach);

                double sa = 0, sab = 0, sb = 0, ta = 0, tb = 0;

                for (var dy = -1; dy <= 1; dy++)
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        if (!bins.TryGetValue((bi + dx, bj + dy), out var list))
                            continue;

                        foreach (var i in list)
                        {
                            var vx = wishes[i].At.X - kx;
                            var vy = wishes[i].At.Y - ky;
                            var d2 = vx * vx + vy * vy;
                            if (d2 > reach * reach)
                                continue;

                            var w = Math.Exp(d2 * k);
                            var m = moves[i];

                            if (wishes[i].OnLine)
                            {
                                // it says nothing along the line and is fixed
                                // across it: only the part along the normal counts
                                var n = wishes[i].Normal;
                                // A line wish adds n·nᵀ to the system, so it constrains only the
                                // component along its normal.
                                var along = m.X * n.X + m.Y * n.Y;
                                sa += w * n.X * n.X;
                                sab += w * n.X * n.Y;
                                sb += w * n.Y * n.Y;
                                ta += w * along * n.X;
                                tb += w * along * n.Y;
                            }
                            else
                            {
                                // agreed exactly where it was taken with certainty
                                sa += w;
                                sb += w;
                                ta += w * m.X;
                                tb += w * m.Y;
                            }
                        }
                    }

                // A knot with no wish in reach keeps its value.
                if (sa + sb <= 0)
                    continue;

                // small entries stiffen where the wishes are sparse, so
                // nothing is free to wander over the ones left unanswered
                sa += rest;
                sb += rest;

                // Adding rest to the diagonal keeps the 2×2 system solvable when wishes constrain
                // one direction only. One wish of weight w, normal (1,0) and move m gives ux =
                // w·m/(w + rest) and uy = 0.
                var det = sa * sb - sab * sab;
                var ux = (sb * ta - sab * tb) / det;
                var uy = (sa * tb - sab * ta) / det;

                var idx = gy * _cols + gx;
                _dx[idx] += (float)ux;
                _dy[idx] += (float)uy;
            }
        });
    }
}
