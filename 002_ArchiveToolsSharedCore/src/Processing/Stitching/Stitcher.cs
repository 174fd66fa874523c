using ArchiveTools.Shared.Processing.Imaging;
using Serilog;
using System.Text.Json;

namespace ArchiveTools.Shared.Processing.Stitching;

/// <summary>
/// JToI carries page j's coordinates into page i's. Overlap is 0 in every guess made here.
/// </summary>
public sealed record PairGuess(
    int I,
    int J,
    Similarity JToI,
    double Agreement,
    double Overlap);

/// <summary>
/// Working out how pages are laid out, worked out before anything is stuck together.
///
/// Every pair of pages is tried at every sensible turn, the difference between the overlaps is
/// taken, and an overlap that lines up far better than the rest is a joint candidate; the joint is
/// checked afterwards by how many tiles land near exact.
/// </summary>
public static class Arrangement
{
    const int MaxTurn = 8;
    const int PeaksPerTurn = 12;
    /// <summary>
    /// Also used by Tiles as the tiles' size and the grid's margin, as PeaksPerTurn is its step;
    /// changing either moves the grid.
    /// </summary>
    const int Checked = 24;

    const double LeastAgreement = 0.2;
    public const double LeastTiles = 0.8;
    /// <summary>
    /// A share of the smaller page's area: for a smaller page of 1000 × 800, at least 12,000 known
    /// pixel pairs.
    /// </summary>
    const double LeastOverlap = 0.015;

    public static PairGuess? Guess(int i, int j, Plane a, Plane b, int factor, Plane sharpA, Plane sharpB, int sharpFactor, CancellationToken token, bool scans = false)
    {
        // The transform must hold a's longer side and b at any turn, whose bounding box is at most
        // its diagonal a side.
        int n = Fft.Size(Math.Max(Math.Max(a.Width, a.Height), Diagonal(b)));
        var (ar, ai) = Spectrum(a, n);
        var smaller = (double)Math.Min(a.Width * a.Height, b.Width * b.Height);

        var turns = new List<double>();
        // Four quarter turns with nine offsets each, 36 turns in all: around 90 they are 82, 84, …
        // 98.
        for (int degrees = 0; degrees < 360; degrees += 90)
        {
            // Each quarter turn is tried up to eight degrees either side, by steps of two.
            for (int off = -MaxTurn; off <= MaxTurn; off += 2)
                turns.Add(degrees + off);
        }

        // Each of these is a whole spectrum of its own, and they share nothing, so they run all
        // at once.
        var tried = new List<Candidate>[turns.Count];

        List<Candidate> Arm(double turn, int around, int nearX, int nearY)
        {
            token.ThrowIfCancellationRequested();
            Plane turned = Turned(b, turn);
            var (br, bi) = Spectrum(turned, n);
            for (int k = 0; k < br.Length; k++)
            {
                // The cross-power spectrum A·conj(B), made unit magnitude, so only the phase, and
                // so the shift, is left; 1e-9 keeps a zero term from dividing by zero.
                double real = ar[k] * br[k] + ai[k] * bi[k];
                double imag = ai[k] * br[k] - ar[k] * bi[k];
                double magnitude = Math.Sqrt(real * real + imag * imag) + 1e-9;
                br[k] = real / magnitude;
                bi[k] = imag / magnitude;
            }
            Fft.Transform(br, bi, n, inverse: true);

            var found = new List<Candidate>();
            // A refining search keeps two peaks near its belief; a first search keeps twelve from
            // the whole surface.
            foreach (var (dx, dy) in Peaks(br, n, around > 0 ? 2 : PeaksPerTurn, around, nearX, nearY, a, turned))
            {
                var (agreement, overlap) = Agreement(a, turned, dx, dy);
                if (overlap < LeastOverlap * smaller || agreement < LeastAgreement) continue;
                found.Add(new Candidate(turn, dx, dy, agreement, overlap / smaller, turned));
            }
            return found;
        }

        Each(turns.Count, t => tried[t] = Arm(turns[t], 0, 0, 0), token);

        var all = tried.SelectMany(t => t).ToList();

        // Candidates are taken in order of agreement weighted by how much they overlap, and one
        // that lies close to a stronger one in turn and offset is dropped.
        var distinct = new List<Candidate>();
        // For example, agreement 0.3 at overlap 1 (score 0.3) comes before agreement 0.5 at
        // overlap 0.25 (score 0.25).
        foreach (var c in all.OrderByDescending(c => c.Agreement * Math.Sqrt(c.Overlap)))
        {
            // The turn's difference is folded, so 359° and 1° count as 2° apart.
            if (distinct.Any(d => Math.Abs(Angle(d.Turn - c.Turn)) < 3 && Math.Abs(d.Dx - c.Dx) < 8 && Math.Abs(d.Dy - c.Dy) < 8))
                continue;

            distinct.Add(c);
            if (distinct.Count == Checked) break;
        }

        // Each candidate is tuned a degree, a half and a quarter either side around its own
        // overlap, and then checked against the tiles.
        var found = new List<(Similarity JToI, double Tiles, double Priority)>();
        var each = new (Similarity JToI, double Tiles, double Agreement, string Report)[distinct.Count];

        // Inside, n is the candidate's index; Arm still uses the transform size it captured.
        Each(distinct.Count, n =>
        {
            var c = distinct[n];
            foreach (double fine in new[] { 1.0, 0.5, 0.25 })
            {
                // Both sides of each step are searched about the same centre, while c moves only
                // to a better agreement; over the three steps the turn can drift at most 1.75°.
                var stand = c;
                foreach (double turn in new[] { stand.Turn - fine, stand.Turn + fine })
                {
                    foreach (var near in Arm(turn, 4, stand.Dx, stand.Dy))
                        if (near.Agreement > c.Agreement) c = near;
                }
            }

            // The guess stops at whole pixels; the placement is refined against the tiles at the
            // sharp scale where enough of them agree.
            var place = Place(b, c).Scaled(factor);

            // Scaled from the guess's pixels to full pixels and then to the sharp planes: factor 8
            // and sharpFactor 2 carry a shift of (10, 5) to (80, 40) and then to (40, 20).
            double tiles = Tiles(sharpA, sharpB, place.Scaled(1.0 / sharpFactor), out var refined);

            // The refined placement is brought back to full pixels; with fewer than three tiles
            // matched, the unrefined one stands.
            each[n] = (refined?.Scaled(sharpFactor) ?? place, tiles, c.Agreement, $"    cand {i}-{j}: turn {c.Turn:0.00} shift {place.Tx:0},{place.Ty:0} agree {c.Agreement:0.000} overlap {c.Overlap:0.00} tiles {tiles:0.000}");
        }, token);

        // Results are kept by index, so the reports come out in candidate order though they were
        // worked out in parallel.
        foreach (var (jToI, tiles, agreement, report) in each)
        {
            // A spectrum candidate's priority is its correlation, at most 1, so a point candidate
            // with a priority above 2 always outranks it.
            found.Add((jToI, tiles, agreement));
            if (Environment.GetEnvironmentVariable("STITCH_DEBUG") == "1") Console.WriteLine(report);
        }

        // The candidates the feature points give are checked against the tiles as well.
        foreach (var (jToI, tiles) in Features.Candidates(sharpA, sharpB, token))
        {
            double heldBy = Tiles(sharpA, sharpB, jToI, out var refined);
            if (Environment.GetEnvironmentVariable("STITCH_DEBUG") == "1")
                Console.WriteLine($"    points {i}-{j}: turn {jToI.Degrees:0.00} shift {jToI.Tx * sharpFactor:0},{jToI.Ty * sharpFactor:0} support {tiles} tiles {heldBy:0.000}");
            // Where the points give strong support, the candidate is ranked above the spectrum's.
            found.Add(((refined ?? jToI).Scaled(sharpFactor), heldBy, tiles >= 20 ? 2 + tiles / 1000.0 : 0));
        }

        double most = found.Count == 0 ? 0 : found.Max(c => c.Tiles);
        if (most < LeastTiles)
        {
            // Where nothing agrees by its tiles, strips are tried, but only behind the flag that
            // asks for them.
            if (!scans) return null;
            var strip = Strips.Find(sharpA, sharpB, token);
            if (strip is null) return null;
            if (Environment.GetEnvironmentVariable("STITCH_DEBUG") == "1")
                Console.WriteLine($"    strip {i}-{j}: turn {strip.BToA.Degrees:0.00} shift {strip.BToA.Tx * sharpFactor:0},{strip.BToA.Ty * sharpFactor:0} blocks {strip.Agreeing} of {strip.Blocks}");
            return new PairGuess(i, j, strip.BToA.Scaled(sharpFactor), strip.Share, 0);
        }

        // Among the candidates whose tiles come close to the best, the one with the highest
        // priority is kept.
        var chosen = found.Where(c => c.Tiles >= most - 0.03).MaxBy(c => c.Priority);
        return new PairGuess(i, j, chosen.JToI, chosen.Tiles, 0);
    }

    /// <summary>
    /// The angle folded into half a turn either side of zero.
    /// </summary>
    static double Angle(double degrees) => degrees - Math.Round(degrees / 360) * 360;

    /// <summary>
    /// The share of tiles on a grid over the first page that agree with the second page under
    /// the given placement.
    /// </summary>
    public static double Tiles(Plane a, Plane b, Similarity jToI)
        => Tiles(a, b, jToI, out _);

    public static double Tiles(Plane a, Plane b, Similarity jToI, out Similarity? refined)
    {
        var iToJ = jToI.Inverse();
        refined = null;
        // Grid points start Checked pixels in from the top left and lie PeaksPerTurn apart: a
        // width of 240 gives (240 − 24) / 12 = 18 columns.
        int cols = (a.Width - Checked) / PeaksPerTurn;
        int points = ((a.Height - Checked) / PeaksPerTurn) * cols;

        int passed = 0, drawn = 0;
        var gate = new object();
        var found = new List<Match>();
        Parallel.For(0, points, point =>
        {
            var tile = AgreementTiles.CoverAt(point % cols * PeaksPerTurn + Checked, point / cols * PeaksPerTurn + Checked, a, b, iToJ, Checked);
            if (tile is null) return;

            // drawn counts the tiles that could be placed on both pages; passed counts those over
            // the threshold.
            lock (gate) drawn++;
            if (tile.Value.Weight < AgreementTiles.Threshold) return;

            lock (gate)
            {
                passed++;
                found.Add(tile.Value);
            }
        });
        if (Environment.GetEnvironmentVariable("STITCH_DEBUG") == "3")
            Console.WriteLine($"      tiles: {drawn} drawn, {passed} agree");
        refined = found.Count >= 3 ? PatchMatcher.Fit(found) : null;
        // With fewer than eight tiles drawn the share counts as 0, so a sliver of overlap cannot
        // score highly on a handful of tiles.
        return drawn >= 8 ? (double)passed / drawn : 0;
    }

    static int Diagonal(Plane p) => (int)Math.Ceiling(Math.Sqrt(p.Width * p.Width + p.Height * p.Height));

    // Tapered in from the frame, so a page with ink cut off at its edges does not meet itself
    // across the wrap.
    static (double[] Real, double[] Imaginary) Spectrum(Plane p, int n)
    {
        // A two-pixel taper: the outermost row and column weigh 0.5, the next ones 1.
        int half = 2;
        var real = new double[n * n];
        var imaginary = new double[n * n];
        for (int y = 0; y < p.Height; y++)
        {
            double wy = Math.Min(1, Math.Min(y + 1, p.Height - y) / (double)half);
            for (int x = 0; x < p.Width; x++)
            {
                double w = Math.Min(1, Math.Min(x + 1, p.Width - x) / (double)half) * wy;
                float v = p.Data[y * p.Width + x];

                // Ink cleaned away is not a page with nothing on it, so it counts as nothing.
                real[y * n + x] = float.IsNaN(v) ? 0 : v * w;
            }
        }
        Fft.Transform(real, imaginary, n, false);
        return (real, imaginary);
    }

    // Turned by sampling the source back from each pixel of a plane large enough to hold the
    // whole turned page.
    public static Plane Turned(Plane p, double degrees)
    {
        // No turn gives back the same plane, not a copy.
        if (Math.Abs(degrees) < 1e-9) return p;

        var place = Similarity.Of(degrees, 1, 0, 0);
        var corners = new[] { place.Apply(0, 0), place.Apply(p.Width, 0), place.Apply(0, p.Height), place.Apply(p.Width, p.Height) };
        // The small allowance keeps exact sizes from gaining a pixel from rounding: 90° on 100 ×
        // 60 gives 60 × 100.
        int w = (int)Math.Ceiling(corners.Max(c => c.X) - corners.Min(c => c.X) - 1e-6);
        int h = (int)Math.Ceiling(corners.Max(c => c.Y) - corners.Min(c => c.Y) - 1e-6);

        var c = place.Apply(p.Width / 2.0, p.Height / 2.0);
        // back carries the turned plane's pixels into the source, with the page's centre landing
        // at the plane's centre; Place relies on this same centring.
        var back = new Similarity(place.A, place.B, w / 2.0 - c.X, h / 2.0 - c.Y).Inverse();

        var result = new Plane(w, h);
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                // Pixel centres at +0.5, as Plane keeps them; points that fall off the source read
                // NaN.
                var s = back.Apply(x + 0.5, y + 0.5);
                float v = p.At(s.X, s.Y);
                result.Data[y * w + x] = v;
            }
        });
        return result;
    }

    static IEnumerable<(int Dx, int Dy)> Peaks(double[] surface, int n, int count, int around, int nearX, int nearY, Plane a, Plane b)
    {
        // The strongest peaks, no two within four pixels of each other; where a belief is being
        // refined, only those near that belief are searched.
        var peaks = new List<(int X, int Y, double Score)>();
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                if (around > 0)
                {
                    // The distance from the belief is taken around the wrap, so a belief near one
                    // edge also finds peaks by the opposite edge.
                    int px = ((x - nearX) % n + n) % n;
                    int py = ((y - nearY) % n + n) % n;
                    if (px > around && px < n - around) continue;
                    if (py > around && py < n - around) continue;
                }

                double score = surface[y * n + x];
                // peaks is kept strongest first: once it is full, a value no higher than the
                // weakest is passed over.
                if (peaks.Count == count && score <= peaks[^1].Score) continue;

                int near = peaks.FindIndex(p => Math.Abs(p.X - x) <= 4 && Math.Abs(p.Y - y) <= 4);
                if (near >= 0)
                {
                    if (score <= peaks[near].Score) continue;
                    peaks.RemoveAt(near);
                }

                peaks.Add((x, y, score));
                peaks.Sort((p, q) => q.Score.CompareTo(p.Score));
                if (peaks.Count > count) peaks.RemoveAt(peaks.Count - 1);
            }
        }

        foreach (var (x, y, _) in peaks)
        {
            // A peak at x stands for every shift x + k·n; only those that still leave b
            // overlapping a are given: n = 512 and x = 500 give −12 and 500.
            for (int dy = y - n; dy < a.Height; dy += n)
            {
                for (int dx = x - n; dx < a.Width; dx += n)
                {
                    if (dx <= -b.Width || dy <= -b.Height) continue;
                    if (around > 0 && (Math.Abs(dx - nearX) > around || Math.Abs(dy - nearY) > around)) continue;
                    yield return (dx, dy);
                }
            }
        }
    }

    static (double Agreement, double Overlap) Agreement(Plane a, Plane b, int dx, int dy)
    {
        int left = Math.Max(0, dx), top = Math.Max(0, dy), right = Math.Min(a.Width, b.Width + dx), bottom = Math.Min(a.Height, b.Height + dy);
        // An overlap narrower than 8 pixels either way counts as none.
        if (right - left < 8 || bottom - top < 8) return (0, 0);

        double sumA = 0, sumB = 0, squareA = 0, squareB = 0, cross = 0;
        int count = 0;
        for (int y = top; y < bottom; y++)
        {
            for (int x = left; x < right; x++)
            {
                float ca = a.Data[y * a.Width + x], cb = b.Data[(y - dy) * b.Width + x - dx];
                if (float.IsNaN(ca) || float.IsNaN(cb)) continue;

                sumA += ca;
                sumB += cb;
                squareA += ca * ca;
                squareB += cb * cb;
                cross += ca * cb;
                count++;
            }
        }
        // Overlap is the count of known pairs, not the rectangle's area; under 64 gives nothing.
        if (count < 64) return (0, 0);

        // The correlation, in [−1, 1]; an overlap with no variance on either side gives 0.
        double covariance = cross - sumA * sumB / count;
        double denominator = Math.Sqrt(Math.Max(0, squareA - sumA * sumA / count) * Math.Max(0, squareB - sumB * sumB / count));
        return (denominator > 1e-9 ? covariance / denominator : 0, count);
    }

    sealed record Candidate(double Turn, int Dx, int Dy, double Agreement, double Overlap, Plane Turned)
    {
        public double Score => Agreement * Math.Pow(Overlap, 0.1);
    }

    /// <summary>
    /// Where an overlap at this turn puts page j: the turn about the origin, moved so that the
    /// page's centre lands at the centre of the turned plane, offset by the peak.
    /// </summary>
    static Similarity Place(Plane b, Candidate c)
    {
        var turn = Similarity.Of(c.Turn, 1, 0, 0);
        var z = turn.Apply(b.Width / 2.0, b.Height / 2.0);
        return new Similarity(
            turn.A, turn.B,
            c.Turned.Width / 2.0 - z.X + c.Dx, c.Turned.Height / 2.0 - z.Y + c.Dy);
    }

    /// <summary>
    /// Runs the bodies in parallel; where one was cancelled, the cancellation is raised as such.
    /// </summary>
    static void Each(int count, Action<int> body, CancellationToken token)
    {
        try { Parallel.For(0, count, body); }
        catch (AggregateException e) when (e.InnerExceptions.Any(x => x is OperationCanceledException))
        {
            // Where the token was cancelled, an OperationCanceledException is raised in place of
            // the aggregate; otherwise the aggregate is raised as it was.
            token.ThrowIfCancellationRequested();
            throw;
        }
    }
}
