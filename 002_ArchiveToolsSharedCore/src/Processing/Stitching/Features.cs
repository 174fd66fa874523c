namespace ArchiveTools.Shared.Processing.Stitching;

/// Finds where two pieces of an image can be glued by matching corners. Each corner is described
/// by the light around it, and the second piece is tried at every quarter rotation.
public static class Features
{
    /// The side of the square of readings that describes a corner.
    private const int Side = 12;

    /// How far the plane is smoothed before the readings are taken from it.
    private const double Spread = 1.5;

    /// The most corners kept for one plane, and the most placements tried.
    private const int MostPoints = 1500;

    /// For every quarter rotation of the second plane, the placement that the most pairs of
    /// corners agree on and how many of them agree.
    public static List<(Similarity Placement, int Matches)> Candidates(Plane a, Plane b, CancellationToken token)
    {
        // The first plane's corners are found once, unturned; only the second plane is read at
        // each quarter.
        List<Point> unrotated = Find(a, 0);
        List<(Similarity, int)> found = [];
        if (unrotated.Count < 8)
        {
            return found;
        }
        foreach (int quarter in new[] { 0, 90, 180, 270 })
        {
            token.ThrowIfCancellationRequested();
            List<Point> rotated = Find(b, quarter);
            if (rotated.Count < 8)
            {
                continue;
            }
            List<(PointD A, PointD B)> pairs = Pairs(unrotated, rotated);
            // Debug output runs Consensus a second time, only for the printout.
            if (Environment.GetEnvironmentVariable("STITCH_DEBUG") == "1")
            {
                Console.WriteLine($"    points: quarter {quarter}: {unrotated.Count} and {rotated.Count} corners, {pairs.Count} pairs, consensus {(pairs.Count < 6 ? null : Consensus(pairs)?.Kept)}");
            }
            // Consensus is only tried with 6 or more mutual pairs.
            if (pairs.Count < 6)
            {
                continue;
            }
            if (Consensus(pairs) is { } one)
            {
                found.Add(one);
            }
        }
        return found;
    }

    /// The corners of a plane, each with its readings taken at the given rotation and normalised
    /// to zero mean and unit length.
    private static List<Point> Find(Plane p, int quarter)
    {
        // Readings come from the smoothed plane, while corners are located on the unsmoothed one.
        Plane soft = p.Blurred(Spread);
        Plane corners = p.Corners(1);
        int side = Side;
        List<(int X, int Y, float Strength)> best = [];
        // A corner is kept only where nothing within three pixels of it is stronger, and only
        // away from the edges of the plane.
        for (int y = side + 2; y < p.Height - side - 2; y++)
        {
            for (int x = side + 2; x < p.Width - side - 2; x++)
            {
                float center = corners.Data[y * p.Width + x];
                if (float.IsNaN(center) || center < 2)
                {
                    continue;
                }
                bool alone = true;
                for (int dy = -3; dy <= 3 && alone; dy++)
                {
                    for (int dx = -3; dx <= 3; dx++)
                    {
                        if (dx != 0 || dy != 0)
                        {
                            // An equal neighbour does not knock a corner out, so a flat top can
                            // give several corners.
                            if (corners.Data[(y + dy) * p.Width + x + dx] is var neighbor && neighbor > center)
                            {
                                alone = false;
                                break;
                            }
                        }
                    }
                }
                if (alone)
                {
                    best.Add((x, y, center));
                }
            }
        }
        // Kept among the strongest in its own part of the image rather than of the image, which
        // would let one busy part have all the resulting points and another part none of them.
        int cellWidth = Math.Max(1, p.Width / 8);
        int cellHeight = Math.Max(1, p.Height / 8);
        const int Most = MostPoints;
        var strongest = best.GroupBy(c => (c.X / cellWidth, c.Y / cellHeight)).SelectMany(g => g.OrderByDescending(c => c.Strength).Take(24)).OrderByDescending(c => c.Strength).Take(Most).ToList();
        // A pure turn, with no scale or shift, that turns the reading grid rather than the plane.
        Similarity centered = Similarity.Of(quarter, 1, 0, 0);
        List<Point> found = [];
        foreach ((int qx, int qy, _) in strongest)
        {
            float[] look = new float[side * side];
            double total = 0, squares = 0;
            int off = 0;
            for (int y = 0; y < side; y++)
            {
                for (int x = 0; x < side; x++)
                {
                    // Readings are two pixels apart around the corner: x from 0 to 11 gives
                    // offsets -11, -9, ..., 11.
                    PointD mapped = centered.Apply((x - side / 2 + 0.5) * 2, (y - side / 2 + 0.5) * 2);
                    float value = soft.At(qx + 0.5 + mapped.X, qy + 0.5 + mapped.Y);
                    if (float.IsNaN(value))
                    {
                        off++;
                        value = 0;
                    }
                    look[y * side + x] = value;
                    total += value;
                    squares += value * value;
                }
            }
            // A corner with more than 43 of its 144 readings unknown is dropped. Unknown readings
            // count as 0.
            if (off > 43)
            {
                continue;
            }
            int n = side * side;
            double mean = total / n;
            // Divided by the root of the summed squares rather than by n, so the readings have
            // unit length and the dot product of two of them is their correlation. The floor keeps
            // a flat corner from dividing by zero.
            double deviation = Math.Sqrt(Math.Max(1e-9, squares - total * total / n));
            for (int i = 0; i < n; i++)
            {
                look[i] = (float)((look[i] - mean) / deviation);
            }
            found.Add(new Point(qx + 0.5, qy + 0.5, look));
        }
        return found;
    }

    /// The readings that fit best for each, mutually, which is what keeps coincidences out.
    private static List<(PointD A, PointD B)> Pairs(List<Point> a, List<Point> b)
    {
        int[] bestOfA = new int[a.Count];
        float[] scoreOfA = new float[a.Count];
        int[] bestOfB = new int[b.Count];
        float[] scoreOfB = new float[b.Count];
        // -2 lies below any possible correlation, so the first score always replaces it.
        Array.Fill(bestOfB, -1);
        Array.Fill(scoreOfB, -2);

        // Scoring each point of a is independent and done in parallel; only keeping the best for
        // each point of b is done one at a time.
        object gate = new();
        Parallel.For(0, a.Count, i =>
        {
            float positionBest = -2;
            int positionAt = -1;
            var scores = new (int, float)[b.Count];
            for (int j = 0; j < b.Count; j++)
            {
                float s = 0;
                var lookB = b[j].Look;
                for (int k = 0; k < lookB.Length; k++)
                {
                    s += a[i].Look[k] * lookB[k];
                }
                scores[j] = (j, s);
                // Strictly greater, so the lowest j wins a tie.
                if (s > positionBest)
                {
                    positionBest = s;
                    positionAt = j;
                }
            }
            bestOfA[i] = positionAt;
            scoreOfA[i] = positionBest;
            lock (gate)
            {
                foreach ((int j, float value) in scores)
                {
                    if (value > scoreOfB[j])
                    {
                        scoreOfB[j] = value;
                        bestOfB[j] = i;
                    }
                }
            }
        });
        List<(PointD, PointD)> kept = [];
        for (int i = 0; i < a.Count; i++)
        {
            int j = bestOfA[i];
            // Kept only when each is the other's best and they correlate at least 0.6.
            if (j >= 0 && bestOfB[j] == i && scoreOfA[i] >= 0.6)
            {
                kept.Add((new(a[i].X, a[i].Y), new(b[j].X, b[j].Y)));
            }
        }
        return kept;
    }

    /// The placement that the most of the pairs agree on, guessed from two pairs at a time and
    /// then refitted on every pair that lands within four pixels of it.
    private static (Similarity Fit, int Kept)? Consensus(List<(PointD A, PointD B)> pairs)
    {
        // A fixed seed gives the same placement for the same pairs on every run.
        var random = new Random(1234);
        int best = 0;
        Similarity placement = new();
        // MostPoints doubles as the number of tries.
        for (int attempt = 0; attempt < MostPoints; attempt++)
        {
            var first = pairs[random.Next(pairs.Count)];
            var second = pairs[random.Next(pairs.Count)];
            PointD baseline = second.B - first.B;
            // Two picks of the same pair give a baseline of 0 and are skipped. Points under 12
            // pixels apart give an unsteady turn.
            if (baseline.Length < 12)
            {
                continue;
            }
            // Fitted from the second plane's points onto the first plane's.
            Similarity guess = PatchMatcher.Fit([new Match(first.B, first.A, 1), new Match(second.B, second.A, 1)]);
            // A guess is only taken if its scale is within 5% of 1.
            if (Math.Abs(guess.Scale - 1) > 0.05)
            {
                continue;
            }
            int agree = pairs.Count(r => (guess.Apply(r.B) - r.A).Length <= 4);
            if (agree > best)
            {
                best = agree;
                placement = guess;
            }
        }
        // Fewer than 5 agreeing pairs give no placement.
        if (best < 5)
        {
            return null;
        }
        // Refitted on every pair within 4 pixels of the best guess; the count returned is of those
        // pairs.
        var kept = pairs.Where(r => (placement.Apply(r.B) - r.A).Length <= 4).Select(r => new Match(r.B, r.A, 1)).ToList();
        return (PatchMatcher.Fit(kept), kept.Count);
    }

    /// One corner of one image and the readings around it.
    private sealed record Point(double X, double Y, float[] Look);
}
