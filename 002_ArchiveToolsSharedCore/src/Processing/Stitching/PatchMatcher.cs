/*
 * Matches two sheets' images coarse to fine over a pyramid and refines a similarity between them.
 * Run starts at startLevel and works down to level 0. At each level it lays a grid of a's points
 * that fall inside b's footprint and predicts each point's place from the current fit plus the
 * local error of the last accepted matches. It searches for each point with One, keeps the matches
 * that agree with their neighbours (Filter), then refits by least squares (Fit); level 0 also adds
 * line matches. Polish runs the same search densely against a fixed prediction, and Rejected
 * collects reject counts from every parallel worker.
 */
using System.Threading.Tasks;

namespace ArchiveTools.Shared.Processing.Stitching;

/// <summary>Points are in pixel coordinates; the centre of pixel i is at i + .5.</summary>
public static partial class PatchMatcher
{
    /// <summary>
    /// Reject counters by reason code, shared by every call and thread; the shown code uses codes 0
    /// to 7. They are cleared only after a STITCH_DEBUG=2 printout.
    /// </summary>
    public static readonly int[] Rejected = new int[32];

    /// <summary>
    /// Interlocked because One and Line run inside Parallel.For bodies and may count the same
    /// reason at once.
    /// </summary>
    private static void Why(int reason) => Interlocked.Increment(ref Rejected[reason]);

    /// <summary>One wide pixel must stay wide enough to score a match on.</summary>
    public static int StartLevel(double dpi)
    {
        // Halves the resolution while the next level would still keep at least 70 per inch; dpi
        // 300 gives 150 (level 1), then 75 (level 2), then 37.5 stops, so the result is 2.
        int level = 0;
        while (dpi / (1 << (level + 1)) >= 70) level++;
        return level;
    }

    /// <param name="startLevel">The coarsest level the pitch can carry.</param>
    /// <param name="scans">Allows the strip search and the whole-set consensus for isolated matches.</param>
    public static List<Match> Run(Func<int, int, Plane> levels, (int I, int J) pair, Similarity iToJ,
        Func<int, PointD, bool> usable, int startLevel, CancellationToken token, bool scans = false)
    {
        // The matches from the most recent level that succeeded, which Correction uses to shift
        // predictions. It starts empty, so the first level relies on the fit alone.
        var placed = new List<Match>();
        var fit = iToJ;
        // Holds the last level's filtered set and is what Run returns; a failure at level 0
        // returns an empty list instead.
        var matches = new List<Match>();

        for (int level = startLevel; level >= 0; level--)
        {
            token.ThrowIfCancellationRequested();
            // Level pixels times factor give full-resolution pixels, the frame that usable,
            // Correction and every returned Match use.
            int factor = 1 << level;

            bool first = level == startLevel;

            var a = levels(pair.I, level);
            var b = levels(pair.J, level);
            // A half of 12 gives 25×25 patches at full resolution and 10 gives 21×21 on coarser
            // levels; spacing is the grid step in level pixels.
            int half = level == 0 ? 12 : 10;
            int spacing = level == 0 ? 28 : 18;

            // What this level's searches can still trust: 12 pixels on the first level,
            // after that only rounding in the level above.
            int reach = first ? 12 : 3;

            // onLevel is applied to level pixels of a and yields level pixels of b; its inverse
            // maps b's four corners into a to bound the grid.
            var onLevel = fit.Scaled(1.0 / factor);
            var back = onLevel.Inverse();
            var corners = new[]
            {
                back.Apply(0, 0), back.Apply(b.Width, 0), back.Apply(0, b.Height), back.Apply(b.Width, b.Height)
            };
            // Each bound is the corners' box intersected with a's interior, which keeps a half+1
            // margin so Patch never reads off a; an empty box simply yields no points.
            int minX = Math.Max(half + 1, (int)corners.Min(c => c.X));
            int maxX = Math.Min(a.Width - half - 2, (int)corners.Max(c => c.X));
            int minY = Math.Max(half + 1, (int)corners.Min(c => c.Y));
            int maxY = Math.Min(a.Height - half - 2, (int)corners.Max(c => c.Y));

            var points = new List<(int X, int Y)>();
            for (int y = minY; y <= maxY; y += spacing)
                for (int x = minX; x <= maxX; x += spacing)
                    points.Add((x, y));

            var results = new Match?[points.Count];
            var prior = placed;
            // Every point is independent, and each writes only its own slot, so the results keep
            // grid order whatever the scheduling.
            Parallel.For(0, points.Count, n =>
            {
                var (px, py) = points[n];
                var p = new PointD(px + .5, py + .5);

                // usable is asked in full-resolution coordinates for both sheets before any search
                // is made.
                var full = p * factor;
                if (!usable(pair.I, full)) return;

                // Ahead of the fit by the nearby prior matches' error.
                var q = onLevel.Apply(p) + Correction(prior, fit, full, factor * spacing * 3) * (1.0 / factor);
                if (!usable(pair.J, q * factor)) return;

                var hit = One(a, b, p, q, onLevel, half, reach, first);
                // The match is rescaled to full resolution and keeps One's correlation as its
                // weight.
                results[n] = hit is { } m ? new Match(full, m.Q * factor, m.Weight, default) : null;
            });

            var matched = results.OfType<Match>().ToList();

            // The neighbourhood is 3.5 grid steps. The tolerance is 1 full pixel at level 0 and
            // otherwise 0.8·factor, just under one level pixel.
            double width = factor * spacing * 3.5;
            matches = Filter(matched, fit.Apply, width, level == 0 ? 1 : .8 * factor, scans);
            if (Environment.GetEnvironmentVariable("STITCH_DEBUG") == "2")
            {
                Console.WriteLine($"    level {level} pair {pair.I}-{pair.J}: {points.Count} patches, {matched.Count} matched, {matches.Count} kept; turned down {string.Join(" ", Rejected.Select((c, r) => (c, r)).Where(t => t.c > 0).Select(t => $"#{t.r}:{t.c}"))}");
                Array.Clear(Rejected);
            }

            // A first level without scans needs 4 kept matches and every other case needs 8. On a
            // shortfall the fit and placed carry over unchanged to the next, finer level.
            if (matches.Count < (first && !scans ? 4 : 8))
            {
                if (level == 0) return [];

                // On the first level with scans, a strip search of at least 8 agreeing blocks
                // replaces fit and placed, while matches stays the short list.
                if (scans && first)
                {
                    var strip = Strip(a, b, pair, onLevel, factor, usable, reach);
                    if (strip.Count >= 8)
                    {
                        fit = Fit(strip);
                        placed = strip;
                        if (Environment.GetEnvironmentVariable("STITCH_DEBUG") == "2")
                            Console.WriteLine($"    level {level} pair {pair.I}-{pair.J}: the strip searched, {strip.Count} blocks agree");
                    }
                }

                continue; // an estimate this far off waits for the level above
            }

            // Fit weighs by correlation, and placed becomes the source of corrections for the next
            // level.
            fit = Fit(matches);
            placed = matches;
            if (level == 0)
            {
                // Lines runs to completion before AddRange appends to this same list, so the
                // prediction's Correction sees only the point matches, within 80 pixels.
                var anchors = matches;
                var near = fit;
                matches.AddRange(Lines(a, b, pair, usable, fit,
                    p => near.Apply(p) + Correction(anchors, near, p, 80), minX, maxX, minY, maxY, token));
            }
        }

        return matches;
    }

    // The strip's extent, and its pixels in both sheets (NaN where unusable); the other
    // sheet's keep a margin of reach around the strip for the search.
    private static (double X0, double X1, double Y0, double Y1, int Width, int Height,
        float[] A, float[] B)? StripPixels(Plane a, Plane b, (int I, int J) pair, Similarity onLevel,
        int factor, Func<int, PointD, bool> usable, int reach)
    {
        // Bounds b's footprint in a at this level, widened by reach and clipped to a. A box
        // narrower than one 40-wide block or shorter than 4 rows yields null.
        var back = onLevel.Inverse();
        var corners = new[] { back.Apply(0, 0), back.Apply(b.Width, 0), back.Apply(0, b.Height), back.Apply(b.Width, b.Height) };
        int x0 = Math.Max(0, (int)Math.Floor(corners.Min(c => c.X)) - reach);
        int x1 = Math.Min(a.Width, (int)Math.Ceiling(corners.Max(c => c.X)) + reach);
        int y0 = Math.Max(0, (int)Math.Floor(corners.Min(c => c.Y)) - reach);
        int y1 = Math.Min(a.Height, (int)Math.Ceiling(corners.Max(c => c.Y)) + reach);
        if (x1 - x0 < 40 || y1 - y0 < 4) return null;

        int width = x1 - x0, height = y1 - y0;
        int sideWidth = width + reach * 2, sideHeight = height + reach * 2;
        // theirs is b resampled through onLevel over the box widened by reach on every side, so a
        // shift of dx − reach reads theirs at column x + dx.
        var mine = new float[width * height];
        var theirs = new float[sideWidth * sideHeight];
        Parallel.For(0, height, y =>
        {
            for (int x = 0; x < width; x++)
            {
                var p = new PointD(x0 + x + .5, y0 + y + .5);
                // Reads a's stored pixel directly and marks any place that usable rejects as NaN.
                mine[y * width + x] = usable(pair.I, p * factor) ? a.Data[(y0 + y) * a.Width + x0 + x] : float.NaN;
            }
        });
        Parallel.For(0, sideHeight, y =>
        {
            for (int x = 0; x < sideWidth; x++)
            {
                var p = onLevel.Apply(new PointD(x0 - reach + x + .5, y0 - reach + y + .5));
                theirs[y * sideWidth + x] = usable(pair.J, p * factor) ? b.At(p.X, p.Y) : float.NaN;
            }
        });

        return (x0, x1, y0, y1, width, height, mine, theirs);
    }

    // Blocks along the strip, each placed by correlating its own pixels against the other
    // sheet within reach, and kept where they agree on one transform.
    private static List<Match> Strip(Plane a, Plane b, (int I, int J) pair, Similarity onLevel,
        int factor, Func<int, PointD, bool> usable, int reach)
    {
        var s = StripPixels(a, b, pair, onLevel, factor, usable, reach);
        if (s is not { } strip) return [];
        var (x0, _, y0, _, width, height, mine, theirs) = strip;
        int sideWidth = width + reach * 2;

        // Blocks 40 long every 20 along the strip's longer side. Each searched on its own,
        // within reach of that block.
        bool along = width >= height;
        // Blocks run along the longer side; a width of 300 gives starts 0, 20, … 260, which is 14
        // overlapping blocks.
        int length = along ? width : height;
        var starts = new List<int>();
        for (int start = 0; start + 40 <= length; start += 20) starts.Add(start);

        var results = new Match?[starts.Count];
        Parallel.For(0, starts.Count, n =>
        {
            int xa, xb, ya, yb;
            if (along) { xa = starts[n]; xb = starts[n] + 40; ya = 0; yb = height; }
            else { xa = 0; xb = width; ya = starts[n]; yb = starts[n] + 40; }

            var pixels = new List<(int X, int Y, float V)>();
            for (int y = ya; y < yb; y++)
                for (int x = xa; x < xb; x++)
                {
                    float v = mine[y * width + x];
                    if (!float.IsNaN(v)) pixels.Add((x, y, v));
                }

            // A block needs at least 150 known pixels, and each shift must then compare at least
            // that many or 30% of them.
            if (pixels.Count < 150) return;

            int size = reach * 2 + 1;
            var score = new double[size * size];
            for (int dy = 0; dy < size; dy++)
                for (int dx = 0; dx < size; dx++)
                {
                    // Pearson correlation over the pixel pairs where both are known; the sums of
                    // squared deviations below n0·36 mean a standard deviation under 6, so that
                    // shift scores −1.
                    double n0 = 0, sa = 0, sq = 0, sb = 0, sbq = 0, ss = 0;
                    foreach (var (x, y, v) in pixels)
                    {
                        float w = theirs[(y + dy) * sideWidth + x + dx];
                        if (float.IsNaN(w)) continue;
                        n0++; sa += v; sq += v * v; sb += w; sbq += w * w; ss += v * w;
                    }
                    var denCheck = sq - sa * sa / Math.Max(1, n0);
                    var dbCheck = sbq - sb * sb / Math.Max(1, n0);
                    // Too few pixels compared, or too flat on either side, scores nothing.
                    score[dy * size + dx] = n0 < Math.Max(150, pixels.Count * .3) || denCheck < n0 * 36 || dbCheck < n0 * 36 ? -1
                        : (ss - sa * sb / n0) / Math.Sqrt(denCheck * dbCheck);
                }

            // The best offset must stand out from everything more than one step from it.
            int best = 0;
            // Takes the highest score and keeps the first one on ties; if every score is −1, best
            // is 0 and the .6 test rejects it.
            for (int k = 1; k < score.Length; k++) if (score[k] > score[best]) best = k;
            int bdx = best % size, bdy = best / size;
            double peak = score[best];
            double outside = -1;
            for (int k = 0; k < score.Length; k++)
            {
                int far = Math.Max(Math.Abs(k % size - bdx), Math.Abs(k / size - bdy));
                if (far > 1) outside = Math.Max(outside, score[k]);
            }
            // Rejects a block unless its peak reaches .6 and every score more than one step away
            // stays at least .05 below it.
            if (peak < .6 || outside > peak - .05) return;

            // At the grid's edge the peak has no neighbours on both sides to refine between.
            if (bdx == 0 || bdy == 0 || bdx == size - 1 || bdy == size - 1) return;

            // Grid index minus reach is the integer shift, refined by a parabola: neighbours .7
            // and .8 around a peak of .9 give (−.1)/(2·−.3) ≈ +.17, toward the higher side.
            double correctedX = bdx - reach + PeakOffset(score[bdy * size + bdx - 1], peak, score[bdy * size + bdx + 1]);
            double correctedY = bdy - reach + PeakOffset(score[(bdy - 1) * size + bdx], peak, score[(bdy + 1) * size + bdx]);
            // The block's point is the mean position of its known pixels, and its match is that
            // point moved by the shift and carried through onLevel, both scaled to full
            // resolution.
            var p = new PointD(x0 + pixels.Average(t => t.X) + .5, y0 + pixels.Average(t => t.Y) + .5);
            var q = onLevel.Apply(p + new PointD(correctedX, correctedY));
            results[n] = new Match(p * factor, q * factor, peak, default); // the peak's height
        });

        var found = results.OfType<Match>().ToList();

        // Keeps only the blocks that one near-unit-scale similarity places within .8·factor full
        // pixels on each axis.
        var agree = Consensus(found, .8 * factor);
        if (agree == null) return [];

        return found.Where((_, n) => agree[n]).ToList();
    }

    static List<Match> Lines(Plane a, Plane b, (int I, int J) pair, Func<int, PointD, bool> usable,
        Similarity fit, Func<PointD, PointD> predict, int x0, int x1, int y0, int y1, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        var points = new List<(int X, int Y)>();
        // Grid every 16 full-resolution pixels; each point tries a line match with a 21×21 patch
        // searched 4 pixels along its normal.
        for (int y = y0; y <= y1; y += 16)
            for (int x = x0; x <= x1; x += 16)
                points.Add((x, y));

        var results = new Match?[points.Count];
        Parallel.For(0, points.Count, n =>
        {
            var p = new PointD(points[n].X + .5, points[n].Y + .5);
            if (!usable(pair.I, p)) return;
            var q = predict(p);
            if (!usable(pair.J, q)) return;
            results[n] = Line(a, b, p, q, fit, 10, 4);
        });

        return results.OfType<Match>().ToList();
    }

    /// <summary>
    /// Denser placements on the now-correct transform, against the same image.
    /// </summary>
    public static List<Match> Polish(Plane a, Plane b, (int I, int J) pair, Func<PointD, PointD> predict,
        Func<int, PointD, bool> usable, CancellationToken token, bool scans = false)
    {
        token.ThrowIfCancellationRequested();

        // A similarity through the prediction at four points inside the image.
        PointD[] probes = [new(a.Width * .25, a.Height * .25), new(a.Width * .75, a.Height * .25),
            new(a.Width * .25, a.Height * .75), new(a.Width * .75, a.Height * .75)];
        // Four probes of weight 1 give a similarity close to predict, which only orients the
        // patches; positions come from predict itself.
        var fit = Fit(probes.Select(c => new Match(c, predict(c), 1, default)).ToList());

        var points = new List<(int X, int Y)>();
        // Starting at 13 and stopping 14 short of the far edges keeps a 25×25 patch inside a.
        for (int y = 13; y < a.Height - 12 - 2; y += 20)
            for (int x = 13; x < a.Width - 12 - 2; x += 20)
                points.Add((x, y));

        var results = new Match?[points.Count];
        Parallel.For(0, points.Count, n =>
        {
            var p = new PointD(points[n].X + .5, points[n].Y + .5);
            if (!usable(pair.I, p)) return;
            var q = predict(p);
            if (!usable(pair.J, q)) return;
            // With reach 0, One scores a 3×3 block around q but picks only its centre, so the
            // match is q refined to a fraction of a pixel, kept at .7 correlation or more.
            results[n] = One(a, b, p, q, fit, 12, 0, false);
        });

        double reach = 70;
        var matches = Filter(results.OfType<Match>().ToList(), predict, reach, 1, scans);
        matches.AddRange(Lines(a, b, pair, usable, fit, predict, 13, a.Width - 12 - 2, 13, a.Height - 12 - 2, token));
        return matches;
    }

    /// <summary>The prior matches' disagreement with the transform near a point, weighted by distance.</summary>
    private static PointD Correction(List<Match> prior, Similarity fit, PointD at, double radius)
    {
        // No prior matches, or none within the radius, gives a zero correction.
        if (prior.Count == 0) return default;
        double sx = 0, sy = 0, weight = 0;
        foreach (var m in prior)
        {
            var away = m.P - at;
            double distance = away.X * away.X + away.Y * away.Y;
            if (distance > radius * radius) continue;
            // distance is squared, so the weight is 1/(1 + 9d²/r²): 1 at the point, .5 at r/3 and
            // .1 at r.
            double near = 1 / (1 + distance / (radius * radius / 9));
            var error = m.Q - fit.Apply(m.P);
            sx += error.X * near;
            sy += error.Y * near;
            weight += near;
        }
        return weight > 0 ? new PointD(sx / weight, sy / weight) : default;
    }

    // Random sample consensus (Fischler & Bolles): the similarity through two well separated
    // matches that puts the most matches within the tolerance, refit from those it accepts.
    internal static bool[]? Consensus(List<Match> matches, double tolerance, int least = 8)
    {
        // Fewer matches than least gives null rather than an empty verdict.
        if (matches.Count < least) return null;
        var xsOf = matches.Select(m => m.P.X).ToList();
        var ys = matches.Select(m => m.P.Y).ToList();
        double extent = Math.Max(xsOf.Max() - xsOf.Min(), ys.Max() - ys.Min());

        // Tolerance is tested per axis, a square box and not a circle.
        bool[] Axes(Similarity fit)
            => matches.Select(m => { var error = m.Q - fit.Apply(m.P); return Math.Abs(error.X) <= tolerance && Math.Abs(error.Y) <= tolerance; }).ToArray();

        // The fixed seed makes the same input give the same verdict on every run.
        var random = new Random(1);
        // Tries are capped at 600 or at the number of distinct pairs; 5 matches allow 10.
        int tries = Math.Min(600, matches.Count * (matches.Count - 1) / 2);
        bool[]? best = null;
        int bestCount = 0;
        for (int t = 0; t < tries; t++)
        {
            int i = random.Next(matches.Count), j = random.Next(matches.Count);
            // Skips repeated indices and any pair closer than a tenth of the spread, since near
            // points fix the turn poorly.
            if (i == j || (matches[i].P - matches[j].P).Length < extent / 10) continue;

            // Two points fix a similarity; one whose scale is off by more than a percent is not tried.
            var fit = Fit([matches[i], matches[j]]);
            if (Math.Abs(fit.Scale - 1) > .01) continue;

            var axes = Axes(fit);
            int count = axes.Count(a => a);
            if (count > bestCount) { bestCount = count; best = axes; }
        }
        if (best == null || bestCount < least) return null;

        // A sample's transform is refit from what passes it before being decided by.
        var agreed = best;
        // The winning sample is refit from its inliers and judged again; if that refit keeps fewer
        // than least, the result is null.
        best = Axes(Fit(matches.Where((m, n) => agreed[n]).ToList()));
        if (best.Count(a => a) < least) return null;
        return best;
    }

    static List<Match> Filter(List<Match> matches, Func<PointD, PointD> predict, double radius, double tolerance, bool scans = false)
    {
        // Residuals are each match's departure from the prediction, and keeping a match depends on
        // its residual against its neighbours' residuals.
        var residuals = matches.Select(m => m.Q - predict(m.P)).ToArray();
        var keep = new bool[matches.Count];
        var lone = new bool[matches.Count];

        // Neighbours found by a grid, not by comparing each match to every other: pairs more
        // than the radius apart cannot matter.
        double r2 = radius * radius;
        var bins = new Dictionary<(int, int), List<int>>();
        for (int i = 0; i < matches.Count; i++)
        {
            // Bins one radius wide, so every neighbour within the radius lies in the 3×3 bins
            // around a match's own.
            var key = ((int)Math.Floor(matches[i].P.X / radius), (int)Math.Floor(matches[i].P.Y / radius));
            if (!bins.TryGetValue(key, out var l)) bins[key] = l = [];
            l.Add(i);
        }

        // Each iteration writes only keep[n] and lone[n], so the parallel writes never collide.
        Parallel.For(0, matches.Count, n =>
        {
            var at = matches[n].P;
            int cx = (int)Math.Floor(at.X / radius), cy = (int)Math.Floor(at.Y / radius);
            var near = new List<int>();
            for (int wy = -1; wy <= 1; wy++)
                for (int wx = -1; wx <= 1; wx++)
                {
                    if (!bins.TryGetValue((cx + wx, cy + wy), out var l)) continue;
                    foreach (int i in l)
                    {
                        if (i == n) continue;
                        var d = matches[i].P - at;
                        if (d.X * d.X + d.Y * d.Y <= r2) near.Add(i);
                    }
                }

            // Fewer than 4 other matches within the radius marks a match lone, and it is dropped
            // unless the scans consensus takes it back.
            if (near.Count < 4) { lone[n] = true; return; }

            // Refit the local field from the neighbours that agree with it within three tolerances.
            var slope = Slope(near, matches, residuals, at, null);
            // Degenerate neighbours, such as ones in a line, fall back to the per-axis median
            // residual; with 4 sorted values index 2 is used.
            if (slope == null)
            {
                var xs = near.Select(i => residuals[i].X).OrderBy(v => v).ToList();
                var ys = near.Select(i => residuals[i].Y).OrderBy(v => v).ToList();
                var local = new PointD(xs[xs.Count / 2], ys[ys.Count / 2]);
                var e0 = residuals[n] - local;
                keep[n] = Math.Abs(e0.X) <= tolerance && Math.Abs(e0.Y) <= tolerance;
                return;
            }
            // The plane from all neighbours is evaluated at each neighbour, and those within three
            // tolerances, by Euclidean length, refit it if at least 4 remain.
            var agreeing = near.Where(i => (residuals[i] - Slope(near, matches, residuals, matches[i].P, slope.Value.Coefficients)!.Value.Value).Length <= tolerance * 3).ToList();
            if (agreeing.Count >= 4)
            { var r = Slope(agreeing, matches, residuals, at, null); if (r != null) slope = r; }
            var error = residuals[n] - slope.Value.Value;
            // The match itself is never among near, so it is tested per axis against a field that
            // excludes it.
            keep[n] = Math.Abs(error.X) <= tolerance && Math.Abs(error.Y) <= tolerance;
        });

        // With scans, a match with too few neighbours is judged by the consensus of the whole set instead.
        if (scans && lone.Any(l => l))
        {
            var all = Consensus(matches, tolerance);
            if (all != null)
                for (int i = 0; i < matches.Count; i++) if (lone[i] && all[i]) keep[i] = true;
        }

        return matches.Where((_, n) => keep[n]).ToList();
    }

    // A plane fitted to a point set's residuals, and its value at `at`; given a plane, only
    // its value at `at`. Solved by Cramer's rule.
    static ((double[] X, double[] Y) Coefficients, PointD Value)? Slope(List<int> which, List<Match> matches, PointD[] residuals, PointD at, (double[] X, double[] Y)? plane)
    {
        // When a plane is given, it is only evaluated at at, without refitting.
        if (plane is { } given)
            return (given, new PointD(given.X[0] + given.X[1] * at.X + given.X[2] * at.Y, given.Y[0] + given.Y[1] * at.X + given.Y[2] * at.Y));

        double c = 0, sx = 0, sy = 0, sxx = 0, sxy = 0, syy = 0, nx = 0, nxx = 0, nxy = 0, ny = 0, nyx = 0, nyy = 0;
        foreach (int i in which)
        {
            // Coordinates are centred on at, so the solved constant term is the field's value
            // there.
            double x = matches[i].P.X - at.X, y = matches[i].P.Y - at.Y;
            var e = residuals[i];
            c++; sx += x; sy += y; sxx += x * x; sxy += x * y; syy += y * y;
            nx += e.X; nxx += e.X * x; nxy += e.X * y;
            ny += e.Y; nyx += e.Y * x; nyy += e.Y * y;
        }
        var m = new double[,] { { c, sx, sy }, { sx, sxx, sxy }, { sy, sxy, syy } };
        double Det(double[,] n) => n[0, 0] * (n[1, 1] * n[2, 2] - n[1, 2] * n[2, 1])
                                 - n[0, 1] * (n[1, 0] * n[2, 2] - n[1, 2] * n[2, 0])
                                 + n[0, 2] * (n[1, 0] * n[2, 1] - n[1, 1] * n[2, 0]);
        double det = Det(m);
        double[] Solve(double b0, double b1, double b2)
        {
            var r = new double[3];
            for (int col = 0; col < 3; col++)
            {
                var n = (double[,])m.Clone();
                n[0, col] = b0; n[1, col] = b1; n[2, col] = b2;
                r[col] = Det(n) / det;
            }
            return r;
        }
        // The determinant is compared with a bound scaled by the spread, which catches collinear
        // or coincident points and returns null.
        if (Math.Abs(det) < 1e-9 * Math.Max(1, sxx * syy)) return null;
        var a = Solve(nx, nxx, nxy);
        var b = Solve(ny, nyx, nyy);
        // Uncentres the coefficients: a0 + a1(x − at.X) + a2(y − at.Y) becomes (a0 − a1·at.X −
        // a2·at.Y) + a1·x + a2·y.
        var qx = new[] { a[0] - a[1] * at.X - a[2] * at.Y, a[1], a[2] };
        var qy = new[] { b[0] - b[1] * at.X - b[2] * at.Y, b[1], b[2] };
        return ((qx, qy), new PointD(a[0], b[0]));
    }

    /// <summary>Least squares similarity of Q on P.</summary>
    public static Similarity Fit(IReadOnlyList<Match> matches)
    {
        // Weighted centroids; a zero total weight, as with an empty list, makes them NaN.
        double px = 0, py = 0, qx = 0, qy = 0, weight = 0;
        foreach (var m in matches)
        {
            px += m.P.X * m.Weight;
            py += m.P.Y * m.Weight;
            qx += m.Q.X * m.Weight;
            qy += m.Q.Y * m.Weight;
            weight += m.Weight;
        }
        px /= weight;
        py /= weight;
        qx /= weight;
        qy /= weight;

        double norm = 0, a = 0, b = 0;
        foreach (var m in matches)
        {
            double x = m.P.X - px, y = m.P.Y - py;
            double u = m.Q.X - qx, v = m.Q.Y - qy;
            norm += (x * x + y * y) * m.Weight;
            a += (x * u + y * v) * m.Weight;
            b += (x * v - y * u) * m.Weight;
        }

        // The solution is the matrix [[scale, −turn], [turn, scale]] plus a shift that carries P's
        // centroid onto Q's; Q equal to P turned 90° gives a = 0 and b = norm, so scale 0 and turn
        // 1.
        double scale = a / norm, turn = b / norm;
        return new Similarity(scale, turn, qx - (scale * px - turn * py), qy - (turn * px + scale * py));
    }
}
