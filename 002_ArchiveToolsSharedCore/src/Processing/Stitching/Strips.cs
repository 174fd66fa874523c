namespace ArchiveTools.Shared.Processing.Stitching;

/// <summary>
/// Where two pages overlap in a thin strip, rather than where they face each other.
/// </summary>
public static class Strips
{
    private const int Deepest = 45;
    private const int Shallowest = 6;
    private const int Length = 40;
    private const int Step = 20;
    private const int Probes = 8;
    private const double Least = 0.7;

    /// <summary>
    /// Tries B in four quarter turns and four seam pairings, keeping the fit with the most agreeing
    /// stretches and breaking ties by share. Returns null unless at least Probes stretches agree
    /// and they make up half or more of the drawn ones.
    /// </summary>
    public static Found? Find(Plane a, Plane b, CancellationToken token)
    {
        Found? best = null;

        for (var quarter = 0; quarter < 4; quarter++)
        {
            token.ThrowIfCancellationRequested();

            // B turned a quarter at a time, with the way back onto B itself
            var (turned, placeTurned) = Turned(b, quarter);

            // which edge of A against which edge of B, seam against seam
            foreach (var (sideOfA, sideOfB) in new[] { (1, 0), (0, 1), (3, 2), (2, 3) })
            {
                var fromA = Cut(a, sideOfA, Similarity.Identity);
                var fromB = Cut(turned, sideOfB, placeTurned);

                if (fromA is null || fromB is null)
                    continue;

                var found = Search(fromA, fromB, token);
                if (found is null)
                    continue;

                if (best is null ||
                    found.Agreeing > best.Agreeing ||
                    (found.Agreeing == best.Agreeing && found.Share > best.Share))
                    best = found;
            }
        }

        if (best is null || best.Agreeing < Probes || best.Share < 0.5)
            return null;

        return best;
    }

    /// <summary>The picture turned by quarters, and what takes the turned picture back onto the original</summary>
    private static (Plane Turned, Similarity Place) Turned(Plane b, int quarter)
    {
        Similarity place = quarter switch
        {
            0 => Similarity.Identity,
            1 => new Similarity(0, -1, 0, b.Height),
            2 => new Similarity(-1, 0, b.Width, b.Height),
            _ => new Similarity(0, 1, b.Width, 0),
        };

        if (quarter == 0)
            return (b, place);

        // Odd quarters swap width and height.
        var (w, h) = quarter % 2 == 1 ? (b.Height, b.Width) : (b.Width, b.Height);
        var turned = new Plane(w, h, null);

        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                // Sampling at the pixel centre keeps the truncating cast inside the source pixel.
                PointD from = place.Apply(x + 0.5, y + 0.5);
                turned.Data[y * w + x] = b.Data[(int)from.Y * b.Width + (int)from.X];
            }

        return (turned, place);
    }

    public sealed record Found(Similarity BToA, int Agreeing, int Blocks)
    {
        public double Share => Blocks == 0 ? 0 : (double)Agreeing / Blocks;
    }

    private sealed class Band
    {
        public required int Depth { get; init; }
        public required int Along { get; init; }
        public required float[] Data { get; init; }

        /// <summary>How far in, then along the seam, out to its own page</summary>
        public required Func<double, double, PointD> ToPlane { get; init; }
        public required Func<PointD, (double Depth, double Along)> FromPlane { get; init; }

        public float this[int depth, int along] => Data[depth * Along + along];
    }

    /// <summary>The few rows against one side, with the seam running along them</summary>
    private static Band? Cut(Plane p, int side, Similarity onto)
    {
        var w = p.Width;
        var h = p.Height;

        // along the seam and away from it always come out as the rows
        var along = side < 2 ? w : h;
        var depth = Math.Min(Deepest, side < 2 ? h : w);

        // A band needs room for two windows along the seam (80) and at least Shallowest rows of
        // depth.
        if (along < 2 * Length || depth < Shallowest)
            return null;

        var data = new float[depth * along];

        for (var d = 0; d < depth; d++)
            for (var u = 0; u < along; u++)
            {
                int x, y;

                // d rows in from that edge, so the seam itself is row zero
                (x, y) = side switch
                {
                    0 => (u, d),
                    1 => (u, h - 1 - d),
                    2 => (d, u),
                    _ => (w - 1 - d, u),
                };

                data[d * along + u] = p.Data[y * w + x];
            }

        Similarity back = onto.Inverse();

        (double Depth, double Along) FromPlane(PointD q)
        {
            PointD t = back.Apply(q);

            // These are continuous coordinates, so the far edge lies at h or w, while pixel rows
            // end at h - 1.
            return side switch
            {
                0 => (t.Y, t.X),
                1 => (h - t.Y, t.X),
                2 => (t.X, t.Y),
                _ => (w - t.X, t.Y),
            };
        }

        PointD ToPlaneOf(double d, double u)
        {
            PointD q = side switch
            {
                0 => new PointD(u, d),
                1 => new PointD(u, h - d),
                2 => new PointD(d, u),
                _ => new PointD(w - d, u),
            };

            return onto.Apply(q);
        }

        return new Band
        {
            Depth = depth,
            Along = along,
            Data = data,
            ToPlane = ToPlaneOf,
            FromPlane = FromPlane,
        };
    }

    /// <summary>
    /// How alike two bands are at a given shift along, over the given depth.
    /// Negative where too little is drawn to say.
    /// </summary>
    private static double Score(Band a, Band b, int start, int at, int depth)
    {
        double count = 0, sa = 0, sa2 = 0, sb = 0, sb2 = 0, cross = 0;

        // a is cut down from the seam, b from the seam too, but 40 columns
        // along have to line up - not the whole strip.
        for (var d = 0; d < depth; d++)
        {
            // a's rows run away from the seam the other way round
            var rowA = (depth - 1 - d) * a.Along + at;
            // Row d of B is set against row depth-1-d of A. A's edge row therefore lands on B's
            // deepest row, and the bands overlap by exactly depth rows.
            var rowB = d * b.Along + start;

            for (var c = 0; c < Length; c++)
            {
                var va = a.Data[rowA + c];
                var vb = b.Data[rowB + c];

                if (float.IsNaN(va) || float.IsNaN(vb))
                    continue;

                count++;
                sa += va;
                sa2 += va * va;
                sb += vb;
                sb2 += vb * vb;
                cross += va * vb;
            }
        }

        // Enough readable pixels are needed. Depth 6 has 240 cells and needs 150; depth 45 has
        // 1800 and needs 1080.
        if (count < Math.Max(150, depth * Length * 0.6))
            return -1;

        var varA = sa2 - (sa * sa) / count;
        var varB = sb2 - (sb * sb) / count;
        // Both windows must have a standard deviation of at least 4, so near-blank windows get no
        // score. Otherwise the result is the Pearson correlation, between -1 and 1.
        if (varA < count * 16 || varB < count * 16)
            return -1;

        return (cross - (sa * sb) / count) / Math.Sqrt(varA * varB);
    }

    /// <summary>How much is drawn, in two dimensions not one</summary>
    private static double Drawn(Band b, int start, int depth)
    {
        double count = 0, sum = 0, sum2 = 0;

        for (var d = 0; d < depth; d++)
            for (var c = 0; c < Length; c++)
            {
                var v = b[d, start + c];
                if (float.IsNaN(v)) continue;

                count++;
                sum += v;
                sum2 += v * v;
            }

        // Gives the standard deviation of the window, and fewer than 16 readable pixels count as
        // blank. The callers' threshold of 4 matches Score's variance floor of 16 per pixel.
        return count < 16 ? 0 : Math.Sqrt(Math.Max(0, sum2 / count - (sum / count) * (sum / count)));
    }

    private static Found? Search(Band a, Band b, CancellationToken token)
    {
        var deepest = Math.Min(a.Depth, b.Depth);
        if (deepest < Shallowest || a.Along < Length || b.Along < Length)
            return null;

        // Strips are not all equally drawn; starting from a sheet would
        // mostly probe the quiet margin. Take the busiest of a handful of
        // stretches spread along the seam instead.
        var starts = new List<int>();
        // Windows are 40 long and start every 20, so neighbours overlap by half: along 100 gives
        // starts 0, 20, 40 and 60.
        for (var s = 0; s + Length <= b.Along; s += Step)
            starts.Add(s);

        // ranked over the depth near the seam, not the full depth: a band
        // can be thirty rows deep and ink faintly all the way through,
        // which buried what was actually printed at the edge.
        var near = Math.Min(deepest, 24);

        var probes = starts
            .GroupBy(s => s * Probes / b.Along)
            .Select(g => g.MaxBy(s => Drawn(b, s, near)))
            .Where(s => Drawn(b, s, near) >= 4)
            .ToList();

        // every candidate is scored on its own - concurrently, since nothing is
        // shared and plenty are wasted - and agrees only with itself. The best
        // tally at a wrong depth can outweigh a right one, so the spot has to
        // carry over to the other strips rather than recur among themselves.
        var places = new List<(int Shift, int Depth)>[probes.Count];

        Parallel.For(0, probes.Count, new ParallelOptions { CancellationToken = token }, n =>
        {
            token.ThrowIfCancellationRequested();

            var start = probes[n];
            var everything = new List<(double Score, int At, int Depth)>();

            // The search is exhaustive: every depth, and every second column of A.
            for (var depth = Shallowest; depth <= deepest; depth++)
                for (var at = 0; at + Length <= a.Along; at += 2)
                {
                    var s = Score(a, b, start, at, depth);
                    if (s >= Least)
                        everything.Add((s, at, depth));
                }

            var spots = new List<(int Shift, int Depth)>();
            foreach (var c in everything.OrderByDescending(f => f.Score))
            {
                // Keeps up to three peaks per probe, skipping any within 3 of a stronger one in
                // both shift and depth. Shift is relative to the probe's start so it carries over
                // to other windows.
                if (spots.Any(k => Math.Abs(k.Shift - (c.At - start)) <= 3 && Math.Abs(k.Depth - c.Depth) <= 3))
                    continue;

                spots.Add((c.At - start, c.Depth));
                if (spots.Count == 3)
                    break;
            }

            places[n] = spots;
        });

        // each distinct place the probes found is followed along the whole
        // seam, and the one the most strips agree with wins.
        var seen = new List<(int Shift, int Depth)>();
        Found? best = null;

        foreach (var (shift, depth) in places.SelectMany(p => p))
        {
            if (seen.Any(s => Math.Abs(s.Shift - shift) <= 3 && Math.Abs(s.Depth - depth) <= 3))
                continue;

            seen.Add((shift, depth));

            token.ThrowIfCancellationRequested();

            var found = Verify(a, b, starts, shift, depth, deepest);
            // Only a strictly larger tally replaces the best, so ties keep the first place found.
            if (found is not null && (best is null || found.Agreeing > best.Agreeing))
                best = found;
        }

        return best;
    }

    /// <summary>
    /// Follows one place along every stretch of the seam, searching a little
    /// way round where it points, and fits the stretches that agree. Each of
    /// three rounds searches closer, steered by what the round before settled.
    /// </summary>
    private static Found? Verify(Band a, Band b, List<int> starts, int shift, int depth, int deepest)
    {
        Func<int, (int At, int Depth)> Guide = s => (s + shift, depth);

        Found? best = null;

        (int Along, int Depth)[] budgets = [(4, 3), (3, 2), (2, 2)];

        foreach (var (reachAlong, reachDepth) in budgets)
        {
            var matches = new Match?[starts.Count];
            var drawn = new bool[starts.Count];

            // each probe only talks about its own part of the plane, so all of
            // them at once - probes read the bands and write their own slot
            var guide = Guide;
            // guide holds this round's copy, and Guide is reassigned only after the loop ends.
            // Each iteration writes only its own slots.
            Parallel.For(0, starts.Count, n =>
            {
                var start = starts[n];
                var (without, aDepth) = guide(start);

                // Skips windows whose guided position lies wholly outside A or whose depth is
                // beyond search reach.
                if (without + Length <= 0 || without >= a.Along || aDepth < Shallowest - reachDepth || aDepth > deepest + reachDepth)
                    return;

                // This is recorded before matching, so a drawn window that finds no match still
                // counts in Blocks and lowers Share.
                drawn[n] = Drawn(b, start, Math.Clamp(aDepth, Shallowest, deepest)) >= 4;

                // only cross-correlation decides here
                var bestScore = Least;
                var bestAt = -1;
                var bestDepth = -1;

                for (var d = Math.Max(Shallowest, aDepth - reachDepth); d <= Math.Min(deepest, aDepth + reachDepth); d++)
                    for (var at = Math.Max(0, without - reachAlong); at <= Math.Min(a.Along - Length, without + reachAlong); at++)
                    {
                        var s = Score(a, b, start, at, d);
                        if (s > bestScore) { bestScore = s; bestAt = at; bestDepth = d; }
                    }

                if (bestAt < 0)
                    return;

                // Step is half of Length, so start + Step is the window centre; the point sits
                // halfway into the overlap.
                var pb = b.ToPlane(bestDepth / 2.0, start + Step);
                var pa = a.ToPlane(bestDepth / 2.0, bestAt + Step);
                matches[n] = new Match(pb, pa, bestScore, default);
            });

            // only the strips that spoke up; those the consensus agrees with
            // make the fit
            var found = matches.OfType<Match>().ToList();

            var agree = PatchMatcher.Consensus(found, 1.5, Probes);

            // Without consensus the previous round's result stands, which is null if the first
            // round fails.
            if (agree is null)
                return best;

            var keep = found.Where((_, i) => agree[i]).ToList();
            var fit = PatchMatcher.Fit(keep);

            // Blocks is at least the agreeing count, so Share never exceeds 1.
            best = new Found(fit, keep.Count, Math.Max(keep.Count, drawn.Count(d => d)));

            // and the next round is steered from this one
            Guide = s =>
            {
                // FromPlane returns (Depth, Along), so x here is the depth and y the position
                // along the seam. B's seam point at the window centre, carried through the fit,
                // gives the window start in A and the overlap depth.
                var (x, y) = a.FromPlane(fit.Apply(b.ToPlane(0, s + Step)));
                return ((int)Math.Round(y - Step), (int)Math.Round(x));
            };
        }

        return best;
    }
}
