using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing.Stitching;

/// Finds where each scanned part lies on the page. Pairs of parts are guessed from coarse
/// detail images, matched along their overlaps and fitted together, and each part is then
/// warped to follow the bends the matches still show.
public static class Aligner
{
    private const double CoarseDpi = 24.0;

    /// Finds how the parts overlap. Every image is searched against every other, the
    /// pairs that overlap by enough are matched, and the matches are put into a fit
    /// that moves all the parts at once.
    /// <param name="asPlaced">when every part carries a recorded place, the parts are set
    /// down there as they are, without any matching</param>
    /// <param name="placesOnly">stop once the parts are placed, before the warps are fitted
    /// and the matches polished</param>
    public static Alignment Align(IReadOnlyList<StitchInput> parts, IProgress<(string, double)>? progress,
        CancellationToken token, bool asPlaced = false, bool placesOnly = false)
    {
        // The first part's resolution stands for every part.
        double dpi = parts[0].Image.Dpi;
        // ---- which cells of each part there is anything to match on ----
        var (usable, widths) = UsableCells(parts);
        var alignment = new Alignment(parts, usable, widths);
        var asScans = parts.All(p => p.Placed != null);
        var scans = alignment.Scans;
        // asPlaced is ignored unless every part has a recorded place.
        if (asScans && asPlaced)
            return AsPlaced(alignment);

        progress?.Report(("Finding how the parts overlap", 0));

        // Detail images at about 75 pixels per inch for the fine guess and a third of that
        // for the coarse one. Parts that all came with a recorded place build theirs only
        // when a pair of them has to be guessed afresh.
        var sharpFactor = Math.Max(1, (int)Math.Round(dpi / 75));
        var coarseFactor = sharpFactor * 3;
        var sharp = new Plane?[parts.Count];
        var coarse = new Plane?[parts.Count];
        // For recorded scans Patch builds these only for the pairs it has to guess.
        if (!asScans)
            Parallel.For(0, parts.Count, n =>
            {
                sharp[n] = Detail(parts[n].Image, sharpFactor, 2.0, usable[n], widths[n]);
                coarse[n] = sharp[n]!.Corners(1.0).ShrunkKnown(3);
            });

        var pairs = new List<PairGuess>();
        var candidates = new List<(int, int)>();
        if (!asScans)
            for (var i = 0; i < parts.Count; i++)
                for (var j = i + 1; j < parts.Count; j++)
                    candidates.Add((i, j));
        var done = 0;
        foreach (var (i, j) in candidates)
        {
            token.ThrowIfCancellationRequested();
            var guess = Arrangement.Guess(i, j, coarse[i]!, coarse[j]!,
                coarseFactor, sharp[i]!, sharp[j]!, sharpFactor, token, scans);
            if (guess != null) pairs.Add(guess);
            progress?.Report(("Finding how the parts overlap", 0.3 * ++done / candidates.Count));
        }
        // ---- build one fit that moves every part at once ----

        // start[p] is where part p first appears to lie: from the anchor outwards, the
        // best-agreeing guess that links a placed part to one not yet placed is taken,
        // until no guess adds a part.
        var start = new Dictionary<int, Similarity>();
        int anchor = 0;  // the part the whole fit stands on
        start[anchor] = Similarity.Identity;
        // A guess with exactly one end placed adds that other end. Each guess adds one part, so
        // the loop stops after at most parts.Count - 1 rounds.
        PairGuess? Next() => pairs.Where(g => start.ContainsKey(g.I) != start.ContainsKey(g.J))
            .OrderByDescending(g => g.Agreement).FirstOrDefault();
        for (var guess = Next(); guess != null; guess = Next())
        {
            // JToI carries J into I's frame; the other way round it is inverted.
            if (start.ContainsKey(guess.I)) start[guess.J] = start[guess.I].After(guess.JToI);
            else start[guess.I] = start[guess.J].After(guess.JToI.Inverse());
        }
        // A recorded place, taken relative to the first part's, is where a part starts when
        // every part was recorded, and also where no guess reached it.
        for (var i = 0; i < parts.Count; i++)
            if ((asScans || !start.ContainsKey(i)) && parts[i].Placed is { } pi && parts[0].Placed is { } p0)
                start[i] = p0.Inverse().After(pi);

        // ---- the planes the matching reads, by part and level ----
        // A plane of level 0 or 1 replaces the one another part had at that level, so no
        // more than one such large plane is held at a time.
        var levelCache = new Dictionary<(int part, int level), Plane>();
        Plane ThePlane(int part, int level)
        {
            lock (levelCache)
            {
                // The plane is built under the lock, so no two callers build the same one.
                if (levelCache.TryGetValue((part, level), out var cached)) return cached;
                // Level n is the image shrunk by 1 << n: level 0 full size, level 1 half.
                var built = Plane.From(parts[part].Image, 1 << level);
                // At levels 0 and 1 every other part's plane is dropped first, so at most one
                // stays; higher levels all stay.
                if (level <= 1)
                    foreach (var stale in levelCache.Keys.Where(k => k.level == level).ToList())
                        levelCache.Remove(stale);
                levelCache[(part, level)] = built;
                return built;
            }
        }

        // A fresh guess for a pair of recorded scans, from detail images built on demand; it
        // stands only if it lands within a centimetre and ten degrees of the recorded places.
        PairGuess? Patch(int i, int j)
        {
            foreach (var n in new[] { i, j })
                if (sharp[n] == null)
                {
                    sharp[n] = Detail(parts[n].Image, sharpFactor, 2.0, usable[n], widths[n]);
                    coarse[n] = sharp[n]!.Corners(1.0).ShrunkKnown(3);
                }
            var found = Arrangement.Guess(i, j, coarse[i]!, coarse[j]!,
                coarseFactor, sharp[i]!, sharp[j]!, sharpFactor, token, scans);
            if (found == null) return null;
            // The recorded place of j in i's frame, to compare with the guess at j's centre.
            var recorded = start[i].Inverse().After(start[j]);
            var centre = new PointD(parts[j].Image.Width / 2.0, parts[j].Image.Height / 2.0);
            var off = (found.JToI.Apply(centre) - recorded.Apply(centre)).Length;
            // The angle difference wrapped to 0..180: 350 against 5 degrees gives 15.
            var turned = Math.Abs(((found.JToI.Degrees - recorded.Degrees) % 360 + 540) % 360 - 180);
            // 0.3937 inch is a centimetre. The negated form also rejects NaN.
            if (!(off <= 0.3937007874015748 * dpi) || !(turned <= 10)) return null;
            return found;
        }

        // ---- match along overlap belts, then join the pairs into one fit ----
        var fine = PatchMatcher.StartLevel(dpi);
        // Only parts with a start place are matched; a part with none gets no pair.
        var optima = start.Keys.OrderBy(k => k).ToList();
        var towards = new List<(int, int)>();
        foreach (var i in optima)
            foreach (var j in optima.Where(j => j > i))
                if (Overlaps(parts, start, i, j)) towards.Add((i, j));

        // Match each overlapping pair from where the start places put it. A pair of recorded
        // scans that finds too few matches is guessed afresh and matched again from there.
        done = 0;
        foreach (var (i, j) in towards)
        {
            token.ThrowIfCancellationRequested();
            // Carries i into j's frame, the same way round as the inverted JToI in the retry.
            var between = start[j].Inverse().After(start[i]);
            var matches = PatchMatcher.Run(ThePlane, (i, j), between,
                (n, point) => alignment.IsUsable(n, point), fine, token, scans);

            // Only for recorded scans, and only when scans is false.
            if (matches.Count < 12 && asScans && !scans)
            {
                var guess = Patch(i, j);
                if (guess != null)
                    matches = PatchMatcher.Run(ThePlane,
                        (i, j), guess.JToI.Inverse(), (n, point) => alignment.IsUsable(n, point), fine, token, false);
            }

            // A pair with fewer than 12 matches is dropped and joins nothing in the fit.
            if (matches.Count >= 12) alignment.Matches[(i, j)] = matches;
            progress?.Report(("Matching the overlaps", 0.3 + 0.5 * ++done / towards.Count));
        }

        // ---- the fit ----

        // Which parts the matches join to the anchor. The rest are noted as unmatched, or,
        // for recorded scans, as put where they were recorded.
        var reached = new HashSet<int> { anchor };
        var visiting = new Queue<int>(new[] { anchor });
        // Breadth-first over the pairs that kept matches, starting at the anchor.
        while (visiting.Count > 0)
        {
            var x = visiting.Dequeue();
            foreach (var (i, j) in alignment.Matches.Keys)
            {
                var other = i == x ? j : j == x ? i : -1;
                if (other >= 0 && reached.Add(other)) visiting.Enqueue(other);
            }
        }
        // Unreached recorded scans go in AsPut only when scans is true; otherwise they go in
        // neither list but are still placed below.
        for (var n = 0; n < parts.Count; n++)
            if (!reached.Contains(n))
                if (!asScans) alignment.Unmatched.Add(n);
                else if (scans) alignment.AsPut.Add(n);

        progress?.Report(("Fitting the parts together", 0.82));
        var matched = new List<int> { anchor };
        // The anchor comes first, the other reached parts follow in order.
        matched.AddRange(reached.Where(n => n != anchor).OrderBy(n => n));

        // Only the matches between parts the anchor reaches go into the fit.
        var agreed = alignment.Matches
            .Where(m => reached.Contains(m.Key.From) && reached.Contains(m.Key.To))
            .ToDictionary(m => m.Key, m => m.Value);

        // Recorded scans the matches did not reach keep their recorded places.
        var places = GlobalFit.Solve(matched, agreed, start);
        if (asScans)
            for (var n = 0; n < parts.Count; n++)
                if (!reached.Contains(n))
                {
                    // Every part of a recorded set has a start place, since all of them were
                    // recorded.
                    places[n] = start[n];
                    matched.Add(n);
                }

        // Turn the whole so that the parts' angles lie, on average, on the nearest quarter turn.
        var turn = Similarity.Of(-matched.Select(n => places[n].Degrees)
            .Select(d => d - Math.Round(d / 90) * 90).Average());
        foreach (var n in matched) places[n] = turn.After(places[n]);

        // get the whole corrected picture onto the page
        var pageCorners = matched.SelectMany(n => Corners(parts[n].Image).Select(c => places[n].Apply(c))).ToList();
        // Shifts the corners' smallest X and Y, rounded down, to the origin; a whole-pixel move.
        Similarity move = new(1, 0,
            -Math.Floor(pageCorners.Min(c => c.X)),
            -Math.Floor(pageCorners.Min(c => c.Y)));
        foreach (var n in matched) alignment.Places[n] = move.After(places[n]);
        // The span of the corners, rounded up, plus one.
        alignment.Width = (int)Math.Ceiling(
            pageCorners.Max(c => c.X) - pageCorners.Min(c => c.X)) + 1;
        alignment.Height = (int)Math.Ceiling(
            pageCorners.Max(c => c.Y) - pageCorners.Min(c => c.Y)) + 1;

        if (placesOnly)
        {
            progress?.Report(("Lined up", 1));
            return alignment;
        }

        progress?.Report(("Following the bends", 0.9));
        // Warps are fitted before the polish, which maps points through the fitted alignment.
        Warp(alignment, matched, dpi);
        // ---- polish each joint's match points against the fitted places and warps ----
        //
        // Each pair is searched again on the full-size planes; the new matches stand when
        // they keep at least half as many matches off the cut lines as there were before.
        // Twice, so the polish and the warp feed each other.
        for (var pass = 0; pass < 2; pass++)
        {
            foreach (var (i, j) in alignment.Matches.Keys.ToList())
            {
                token.ThrowIfCancellationRequested();
                if (!reached.Contains(i) || !reached.Contains(j)) continue;
                var planeI = ThePlane(i, 0);
                var planeJ = ThePlane(j, 0);
                var polished = PatchMatcher.Polish(planeI, planeJ,
                    (i, j), p => alignment.ToPart(j, alignment.ToSheet(i, p)),
                    (n, point) => alignment.IsUsable(n, point), token, scans);
                // Integer half: 25 matches off the cut lines before need 12 after.
                if (polished.Count(m => !m.OnLine) >= alignment.Matches[(i, j)].Count(m => !m.OnLine) / 2)
                    alignment.Matches[(i, j)] = polished;
            }

            Warp(alignment, matched, dpi);
        }

        // Frees the planes held for the matching.
        levelCache.Clear();

        progress?.Report(("Lined up", 1));
        return alignment;
    }

    /// <summary>Turns the matches between the parts into the displacement each part in
    /// <paramref name="order"/> still needs on the page, and fits a warp field for each of
    /// them. <paramref name="extra"/> are further wishes for single parts, added as they
    /// are.</summary>
    internal static void Warp(Alignment alignment, IReadOnlyList<int> order, double dpi,
        IReadOnlyList<(int Part, WarpField.Wish Wish)>? extra = null)
    {
        var wishes = order.ToDictionary(n => n, _ => new List<WarpField.Wish>());
        foreach (var ((i, j), matches) in alignment.Matches)
        {
            // A pair counts only when both parts are in order.
            if (!wishes.ContainsKey(i) || !wishes.ContainsKey(j)) continue;
            var iOnPage = alignment.Places[i];
            // the part's rotation without its scale
            var zoom = new Similarity(iOnPage.A / iOnPage.Scale, iOnPage.B / iOnPage.Scale, 0, 0);
            foreach (var m in matches)
            {
                var atI = alignment.Places[i].Apply(m.P);
                var atJ = alignment.Places[j].Apply(m.Q);
                // Each part is asked to move half way: matched points at (100, 0) in i and (104,
                // 0) in j meet at (102, 0), a shift of +2 for i and -2 for j.
                var onPage = (atI + atJ) * 0.5;
                // a match on a cut line carries the line's normal, turned onto the page;
                // any other match carries none
                var along = m.OnLine ? zoom.Apply(m.Normal) : new PointD();
                wishes[i].Add(new(onPage, onPage - atI, along));
                wishes[j].Add(new(onPage, onPage - atJ, along));
            }
        }
        if (extra != null)
            foreach (var (part, wish) in extra)
                if (wishes.TryGetValue(part, out var list))
                    list.Add(wish);

        // four millimetres
        var step = 0.15748031496062992 * dpi;
        foreach (var n in order)
        {
            var corners = Corners(alignment.Parts[n].Image)
                .Select(c => alignment.Places[n].Apply(c)).ToList();
            // the field covers the part on the page with 64 pixels to spare on every side
            var field = new WarpField(corners.Min(c => c.X) - 64, corners.Min(c => c.Y) - 64,
                corners.Max(c => c.X) + 64, corners.Max(c => c.Y) + 64,
                Math.Max(4, dpi / 40));
            field.Fit(wishes[n], step, rest: 5);
            alignment.Warps[n] = field;
        }
    }

    /// <summary>The scans as they were recorded: no matching, no fitting, just the place
    /// each one came in with carried straight onto the page.</summary>
    private static Alignment AsPlaced(Alignment alignment)
    {
        var parts = alignment.Parts;
        // Only reached when every part has a recorded place.
        var points = parts.SelectMany(p => Corners(p.Image).Select(c => p.Placed!.Value.Apply(c))).ToList();
        Similarity move = new(1, 0, -Math.Floor(points.Min(c => c.X)), -Math.Floor(points.Min(c => c.Y)));
        for (var n = 0; n < parts.Count; n++)
            alignment.Places[n] = move.After(parts[n].Placed!.Value);
        alignment.Width = (int)Math.Ceiling(points.Max(c => c.X) - points.Min(c => c.X)) + 1;
        alignment.Height = (int)Math.Ceiling(points.Max(c => c.Y) - points.Min(c => c.Y)) + 1;
        return alignment;
    }

    /// <summary>
    /// The far corners lie at the full width and height, on the outer edge of the last pixel.
    /// </summary>
    private static PointD[] Corners(Raster image) =>
        [new(0, 0), new(image.Width, 0), new(0, image.Height), new(image.Width, image.Height)];

    private static bool Overlaps(IReadOnlyList<StitchInput> parts, Dictionary<int, Similarity> start, int i, int j)
    {
        var jToI = start[i].Inverse().After(start[j]);
        var corners = Corners(parts[j].Image).Select(jToI.Apply).ToList();
        var p = parts[i].Image;
        // The bounding boxes of j's corners and of part i must overlap strictly; boxes that only
        // touch do not count.
        return corners.Max(c => c.X) > 0 && corners.Min(c => c.X) < p.Width
            && corners.Max(c => c.Y) > 0 && corners.Min(c => c.Y) < p.Height;
    }

    /// <summary>One part's detail image at <paramref name="factor"/>, with every pixel whose
    /// cell in <paramref name="usable"/> is not usable set to NaN.</summary>
    private static Plane Detail(Raster image, int factor, double sigma, byte[] usable, int usableWidth)
    {
        var plane = Plane.From(image, factor);
        var edges = plane.Detail(sigma);
        for (var y = 0; y < edges.Height; y++)
            for (var x = 0; x < edges.Width; x++)
            {
                // A detail pixel at factor f covers source pixel (x + 0.5) * f, and a cell is 4
                // source pixels: f 8, x 3 gives cell 7. The last cell clamps the overflow.
                var ux = Math.Min(usableWidth - 1, (int)((x + 0.5) * factor / 4.0));
                var uy = Math.Min(usable.Length / usableWidth - 1, (int)((y + 0.5) * factor / 4.0));
                if (usable[uy * usableWidth + ux] == 0)
                    edges.Data[y * edges.Width + x] = float.NaN;
            }

        return edges;
    }

    /// <summary>Which 4-pixel cells of each part there is anything to match on, and how many
    /// cells make up a row. A part that says which of its pixels are unused keeps the cells
    /// with any pixel in use. Otherwise the dark, smooth band that runs in from the part's
    /// edges is found and sealed with a margin around it, the cut-away areas are sealed with
    /// a cell to spare, and a strip is taken off each side as deep as the edge's step.</summary>
    private static (byte[][] All, int[] Widths) UsableCells(IReadOnlyList<StitchInput> parts)
    {
        var usable = new byte[parts.Count][];
        var widths = new int[parts.Count];
        Parallel.For(0, parts.Count, n =>
        {
            var image = parts[n].Image;
            const int cell = 4;
            // Rounded up, so a 10-pixel-wide image has 3 cells.
            var width = (image.Width + cell - 1) / cell;
            var height = (image.Height + cell - 1) / cell;
            var mask = new byte[width * height];
            Array.Fill(mask, (byte)1);

            var unused = parts[n].Unused;
            // Unused holds one flag per pixel, row by row across the image's width; a cell is kept
            // when any of its pixels is in use.
            if (unused != null)
            {
                for (var i = 0; i < height; i++)
                    for (var j = 0; j < width; j++)
                    {
                        var has = false;
                        for (var y = i * cell; y < Math.Min(image.Height, (i + 1) * cell) && !has; y++)
                            for (var x = j * cell; x < Math.Min(image.Width, (j + 1) * cell); x++)
                                if (!unused[y * image.Width + x]) { has = true; break; }
                        if (!has) mask[i * width + j] = 0;
                    }

                usable[n] = mask;
                widths[n] = width;
                return;
            }

            // A plane of two-by-two cells. A cell belongs to the band when it is no brighter
            // than 0.85 of the 90th percentile and the detail under it is smooth.
            var plane = Plane.From(image, cell * 2);
            var sorted = plane.Data.OrderBy(v => v).ToArray();
            var dark = sorted[(int)(sorted.Length * 0.9)] * 0.85f;
            var paper = new bool[plane.Data.Length];
            // A detail plane of about 300 dpi: 600 dpi gives fine 2.
            var fine = Math.Max(1, (int)Math.Round(image.Dpi / 300.0));
            var detail = Plane.From(image, fine);
            // 8 / fine, but not under 2: fine 2 gives 4.
            var block = Math.Max(2, cell * 2 / fine);  // detail pixels per plane cell
            var rough = new float[plane.Data.Length];
            Parallel.For(0, plane.Height, y =>
            {
                for (var x = 0; x < plane.Width; x++)
                {
                    double sum = 0, sq = 0;
                    var count = 0;
                    // The window runs one detail pixel past the cell on every side, block + 2
                    // wide.
                    for (var dy = -1; dy <= block; dy++)
                        for (var dx = -1; dx <= block; dx++)
                        {
                            var sx = x * block + dx;
                            var sy = y * block + dy;
                            if (sx < 0 || sy < 0 || sx >= detail.Width || sy >= detail.Height) continue;
                            var v = detail.Data[sy * detail.Width + sx];
                            sum += v;
                            sq += v * v;
                            count++;
                        }

                    rough[y * plane.Width + x] = count == 0 ? 0 :
                        (float)Math.Sqrt(Math.Max(0, sq / count - (sum * sum) / count / count));
                }
            });
            // Smooth means a standard deviation of no more than 6 grey levels.
            bool Paper(int at) => plane.Data[at] <= dark && rough[at] <= 6f;
            var stack = new Stack<int>();

            // The band is seeded from a line of cells just inside each side, when most of
            // that line belongs to it.
            var depth = Math.Min(2, Math.Min(plane.Width, plane.Height) - 1);
            foreach (var (cellAt, step) in new (Func<int, int>, int)[]
            {
                (k => depth * plane.Width + k, plane.Width),
                (k => (plane.Height - 1 - depth) * plane.Width + k, plane.Width),
                (k => k * plane.Width + depth, plane.Height),
                (k => k * plane.Width + plane.Width - 1 - depth, plane.Height),
            })
            {
                // At least 85% of the line must belong to the band.
                if (Enumerable.Range(0, step).Count(k => Paper(cellAt(k))) >= step * 0.85)
                    for (var k = 0; k < step; k++) stack.Push(cellAt(k));
            }

            // and grows into every neighbouring cell that belongs to it too
            while (stack.Count > 0)
            {
                var at = stack.Pop();
                // A cell may be pushed more than once; the ones already taken are skipped.
                if (paper[at]) continue;
                if (Paper(at))
                {
                    paper[at] = true;
                    var cx = at % plane.Width;
                    var cy = at / plane.Width;
                    if (cx > 0) stack.Push(at - 1);
                    if (cx < plane.Width - 1) stack.Push(at + 1);
                    if (cy > 0) stack.Push(at - plane.Width);
                    if (cy < plane.Height - 1) stack.Push(at + plane.Width);
                }
            }

            // The cells between a side and the band's seed line count as band too when the
            // seed cell straight across from them is in it.
            for (var index = 0; index < paper.Length; index++)
            {
                if (paper[index]) continue;
                var cx = index % plane.Width;
                var cy = index / plane.Width;
                // For each side: the seed cell straight across, and the cell's distance from that
                // side.
                foreach (var (ax, ay, off) in new[] { (cx, depth, cy), (cx, plane.Height - 1 - depth, plane.Height - 1 - cy),
                    (depth, cy, cx), (plane.Width - 1 - depth, cy, plane.Width - 1 - cx) })
                {
                    if (off < depth && paper[ay * plane.Width + ax])
                        paper[index] = true;
                }
            }

            // The cut-away areas are sealed with a cell to spare on every side.
            foreach (var line in parts[n].CutAways)
            {
                // A line of fewer than three points encloses nothing.
                if (line.Count < 3) continue;
                var cutRows = Raster.PolygonSpans(
                    [.. line.Select(p => (X: p.X / cell, Y: p.Y / cell))], width, height, false);
                foreach (var (row, from, to) in cutRows)
                    for (var c = Math.Max(0, from - 1); c <= Math.Min(width - 1, to + 1); c++)
                    {
                        mask[row * width + c] = 0;
                        if (row > 0) mask[(row - 1) * width + c] = 0;
                        if (row < height - 1) mask[(row + 1) * width + c] = 0;
                    }
            }
            // Every band cell seals the cells within three plane cells of it.
            for (var index = 0; index < paper.Length; index++)
            {
                if (!paper[index]) continue;
                var x = index % plane.Width;
                var y = index / plane.Width;
                // Plane cell (x, y) covers mask cells 2x..2x+1 and 2y..2y+1.
                for (var dy = -3; dy <= 3; dy++)
                    for (var dx = -3; dx <= 3; dx++)
                    {
                        var sx = (x + dx) * 2;
                        var sy = (y + dy) * 2;
                        for (var yy = 0; yy < 2; yy++)
                            for (var xx = 0; xx < 2; xx++)
                            {
                                var px = sx + xx;
                                var py = sy + yy;
                                if (px >= 0 && py >= 0 && px < width && py < height)
                                    mask[py * width + px] = 0;
                            }
                    }
            }

            // A strip is taken off each side as deep as its edge's step, measured no deeper
            // than a millimetre and a half, and at least one cell.
            var most = Math.Max(1, (int)Math.Ceiling(0.05905511811023623 * image.Dpi / fine));
            bool Kept(int side, int k)
            {
                var (x, y) = side switch
                {
                    0 => (k, most),
                    1 => (k, detail.Height - 1 - most),
                    2 => (most, k),
                    _ => (detail.Width - 1 - most, k),
                };
                // Detail pixels are turned into mask cells as y * fine / cell, clamped to the last
                // cell.
                return mask[Math.Min(height - 1, y * fine / cell) * width + Math.Min(width - 1, x * fine / cell)] != 0;
            }

            var edge = new int[4];
            for (var s = 0; s < 4; s++)
            {
                var extent = EdgeDepth(detail, s, most, k => Kept(s, k));
                // Back from detail pixels to cells, at least one: 18 pixels at fine 2 give 9
                // cells.
                edge[s] = Math.Max(1, (int)Math.Ceiling(extent * (double)fine / cell));
            }

            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    if (y < edge[0] || y >= height - edge[1] || x < edge[2] || x >= width - edge[3])
                        mask[y * width + x] = 0;

            usable[n] = mask;
            widths[n] = width;
        });
        return (usable, widths);
    }

    /// <summary>How deep the edge's step reaches into one side (0 top, 1 bottom, 2 left,
    /// 3 right) of <paramref name="plane"/>. Going outwards from <paramref name="most"/>,
    /// each depth is compared with the one at <paramref name="most"/> along the places
    /// <paramref name="paper"/> allows; the first depth whose median difference exceeds 6
    /// marks the step. With too little plane or too few places, the whole
    /// <paramref name="most"/> is taken.</summary>
    internal static int EdgeDepth(Plane plane, int side, int most, Func<int, bool> paper)
    {
        float At(int depth, int k) => side switch
        {
            0 => plane[k, depth],
            1 => plane[k, plane.Height - 1 - depth],
            2 => plane[depth, k],
            _ => plane[plane.Width - 1 - depth, k],
        };

        var cells = side < 2 ? plane.Width : plane.Height;
        var off = side < 2 ? plane.Height : plane.Width;
        // A side needs more than twice most across, else all of most is taken.
        if (off <= most * 2) return most;
        var along = Enumerable.Range(0, cells).Where(paper).ToArray();
        // Fewer than 16 places allowed along the side are too few to judge.
        if (along.Length < 16) return most;

        var profile = new float[along.Length];
        // Depth 0 is at the edge, so the loop walks outwards from most; the strip reaches up to
        // and including the first depth that differs.
        for (var depth = most - 1; depth >= 0; depth--)
        {
            for (var k = 0; k < along.Length; k++) profile[k] = At(depth, along[k]) - At(most, along[k]);
            Array.Sort(profile);
            // The median difference from the reference depth; when no depth differs, no strip is
            // taken.
            if (Math.Abs(profile[profile.Length / 2]) > 6) return depth + 1;
        }

        return 0;
    }
}
