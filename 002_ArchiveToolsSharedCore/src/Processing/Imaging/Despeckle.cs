namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>
/// Removes specks - stray marks - from a black and white picture.
///
/// The black pixels are labeled into components - contiguous black regions -
/// and a Voronoi map tells every pixel which component is nearest and at what
/// distance. From the distances between neighboring components it is decided
/// which components survive: a component is kept only if a chain of close
/// enough, heavy enough neighbours links it to a big component. Everything
/// else is erased.
///
/// Only black pixels are changed, and only to white.
/// </summary>
public static class Despeckle
{
    private const int VerticalScale = 2;
    private const int VerticalScaleSquared = 4;
    private const int Far = 32767;

    /// <summary>The parameters for one strength, scaled to the resolution.</summary>
    private static Settings For(double level, double dpi)
    {
        // All pixel measures are stated for 300 dpi. At 600 dpi the weight ratio and BigObject
        // double.
        var scale = dpi / 300.0;
        // Level 2 at 300 dpi gives q 6.5, a squared-distance factor of 42 after truncation, a
        // weight ratio of 0.175 and BigObject 12. Level 1 gives 100, 0.125 and 7. Level 3 gives
        // 12, 0.225 and 17. The distance factor does not change with dpi.
        var q = 0.25 * level * level - 4.25 * level + 14;
        return new Settings(
            (0.05 * level + 0.075) * scale,
            (long)(q * q),
            (int)Math.Round((5 * level + 2) * scale, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// A copy of <paramref name="source"/> with its specks erased, the same
    /// size. Cautious, Normal and Aggressive select strength 1, 2 and 3; any
    /// other level leaves the picture as it is.
    /// </summary>
    public static BinaryImage Apply(BinaryImage source, double dpi,
        DespeckleLevel level) => Apply(source, dpi, level switch
        {
            DespeckleLevel.Cautious => 1.0,
            DespeckleLevel.Normal => 2.0,
            DespeckleLevel.Aggressive => 3.0,
            _ => 0.0,
        });

    /// <summary>
    /// The same despeckle at any strength: every parameter is computed from
    /// the level as a number, so values between the named levels lie in
    /// between. A level of 0 or less leaves the picture as it is.
    /// </summary>
    public static BinaryImage Apply(BinaryImage source, double dpi, double level)
    {
        // Works on a copy, so source is never changed. A level of 0 or less returns an unchanged
        // copy.
        var image = source.Clone();
        if (level > 0) InPlace(image, dpi, For(level, dpi));
        return image;
    }

    private static void InPlace(BinaryImage image, double dpi, Settings settings)
    {
        var state = new Lists { settings = settings };
        var width = image.Width;
        var height = image.Height;

        // Eight-connected black components.
        var map = Components.Label(image, Connectivity.Eight, out var count);
        // With no black pixels, nothing can be erased.
        if (count == 0) return;

        // One traversal: the size and the bounding box of every component.
        var size = new long[count + 1];
        // Label 0 is the background. Only its size is counted; bounding boxes are kept for labels
        // 1 to count.
        var left = new int[count + 1];
        var top = new int[count + 1];
        var right = new int[count + 1];
        var bottom = new int[count + 1];
        // Extreme start values, so the first pixel of a component sets its whole box.
        Array.Fill(left, int.MaxValue);
        Array.Fill(top, int.MaxValue);
        Array.Fill(right, int.MinValue);
        Array.Fill(bottom, int.MinValue);
        for (var i = 0; i < map.Length; i++)
        {
            var id = map[i];
            size[id]++;
            if (id == 0) continue;
            var x = i % width;
            var y = i / width;
            if (x < left[id]) left[id] = x;
            if (x > right[id]) right[id] = x;
            if (y < top[id]) top[id] = y;
            if (y > bottom[id]) bottom[id] = y;
        }

        // Remap: every small component keeps a label of its own, every big
        // one goes to a single shared label, which is always anchored (see
        // below).
        var ids = new int[count + 1];
        var sizes = new List<long> { size[0] };
        // Stays 0 when no component is big. The search below then starts from the background,
        // which takes part in no connection, so every component is erased.
        var bigLabel = 0;
        for (var id = 1; id <= count; id++)
        {
            var width2 = right[id] - left[id] + 1;
            var height2 = bottom[id] - top[id] + 1;
            // A component is small only while its box is under BigObject on both axes. At level 2
            // and 300 dpi, a box 12 pixels wide or tall is big.
            if (width2 < settings.BigObject && height2 < settings.BigObject)
            {
                ids[id] = sizes.Count;
                sizes.Add(size[id]);
            }
            else
            {
                // The shared big label weighs as the whole picture, width times height, so it
                // passes every relative weight test.
                if (bigLabel == 0)
                {
                    bigLabel = sizes.Count;
                    sizes.Add((long)width * height);
                }
                ids[id] = bigLabel;
            }
        }

        var labels = sizes.Count;
        state.size = [.. sizes];

        // The label map, padded by one pixel each way.
        int paddedWidth = width + 2, paddedHeight = height + 2;
        // A one-pixel border of label 0 surrounds the picture, so the four neighbours of any inner
        // cell lie inside the array.
        var padded = new int[paddedWidth * paddedHeight];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                padded[(y + 1) * paddedWidth + x + 1] = ids[map[y * width + x]];

        // Voronoi.
        var distance = new Vec[paddedWidth * paddedHeight];
        // Overwrites padded: every background cell takes the label of its nearest component.
        // Neighbouring cells with different labels then mark the borders between Voronoi cells.
        Voronoi(padded, distance, paddedWidth, paddedHeight);

        // The measured distances between neighboring components, keeping the
        // smallest one per pair.
        var connections = new Dictionary<(int, int), long>();
        // Pairs are measured only where two Voronoi cells touch.
        Distances(padded, distance, paddedWidth, width, height, connections);

        state.anchoredBig = new bool[labels];
        state.anchoredSmall = new bool[labels];
        foreach (var ((a, b), squared) in connections)
        {
            // Both directions are needed, since each component of a pair is judged by its own
            // size.
            state.Anchor(a, b, squared);
            state.Anchor(b, a, squared);
        }
        // The big label is anchored by definition, whatever its connections.
        state.anchoredBig[bigLabel] = true;

        // Where components are anchored only by small neighbours, reset the
        // distances of all other components and measure once more.
        if (Enumerable.Range(0, labels).Any(state.IsAnchoredOnlySmall))
        {
            // Pixels of every component that is not anchored only by small neighbours become
            // Special, and the rest of their cells restart far away. The remaining components can
            // then spread into those cells.
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    var i = (y + 1) * paddedWidth + x + 1;
                    var id = padded[i];
                    if (!state.anchoredSmall[id] || state.anchoredBig[id])
                        distance[i] = distance[i].X == 0 && distance[i].Y == 0
                            ? Vec.Special
                            : Vec.Reset(x + 1);
                }
            VoronoiSpecial(padded, distance, paddedWidth, paddedHeight);
            // connections is not cleared, so the second measure can only add pairs or lower a kept
            // distance.
            Distances(padded, distance, paddedWidth, width, height, connections);
        }

        // For every component, the components it can absorb.
        state.sources = [];
        foreach (var ((a, b), squared) in connections)
        {
            // A pair can pass both ways, with each side judged by its own size.
            if (state.IsAbsorbableBy(a, b, squared))
                state.SourcesOf(b).Add(a);
            if (state.IsAbsorbableBy(b, a, squared))
                state.SourcesOf(a).Add(b);
        }

        // Reachability from the big label, along those source lists.
        var proved = new bool[labels];
        // Breadth-first. A label may be queued more than once, and the proved check drops repeats.
        var queue = new Queue<int>();
        queue.Enqueue(bigLabel);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            if (proved[id]) continue;
            proved[id] = true;
            if (state.sources.TryGetValue(id, out var drawn))
                foreach (var source in drawn)
                    queue.Enqueue(source);
        }

        // Every black pixel whose component was not reached becomes white.
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                if (!proved[padded[(y + 1) * paddedWidth + x + 1]])
                    image.Bits[y * width + x] = 0;
    }

    // Breadth-first Voronoi over the padded map: two sweeps, after which
    // every pixel holds the offset to its nearest labeled pixel and its label.
    private static void Voronoi(int[] map, Vec[] distance, int pw, int ph)
    {
        // up holds the squared lengths of the row just finished and down those of the current one.
        // They swap after every row.
        var up = new long[pw];
        var down = new long[pw];

        // Row 0 is all border. X counts down from Far, giving the same offsets Reset gives, and up
        // holds their squared lengths.
        distance[0] = Vec.Reset(0);
        up[0] = distance[0].Squared;
        for (var x = 1; x < pw; x++)
        {
            distance[x].X = distance[x - 1].X - 1;
            // Stepping one column right lowers X by one, so the square grows by 1 - 2X with no
            // multiply per cell.
            up[x] = up[x - 1] - 2 * distance[x - 1].X + 1;
        }

        // Top to bottom.
        for (var y = 1; y < ph; y++)
        {
            // The edge columns restart far away on each row. They never beat a real component, but
            // they give every row a start value.
            var row = y * pw;
            distance[row] = Vec.Reset(0);
            distance[row + pw - 1] = Vec.Reset(pw - 1);
            down[0] = distance[row].Squared;
            down[pw - 1] = distance[row + pw - 1].Squared;

            for (var x = 1; x < pw - 1; x++)
            {
                var i = row + x;
                // A labeled pixel is its own nearest point, with offset 0 and squared length 0.
                if (map[i] != 0)
                {
                    down[x] = 0L;
                    continue;
                }

                var left = distance[i - 1];
                // Squared lengths by step: (X-1)² = X² - 2X + 1, and with vertical weight 4,
                // 4(Y-1)² = 4Y² - 8Y + 4.
                var horizontal = down[x - 1] + 1 - 2 * left.X;
                var above = distance[i - pw];
                var vertical = up[x] + 4 - 8 * above.Y;
                // A tie goes to the cell above. The cell's own value is not consulted, so this
                // sweep sets every background cell.
                if (horizontal < vertical)
                {
                    down[x] = horizontal;
                    left.X--;
                    distance[i] = left;
                    map[i] = map[i - 1];
                }
                else
                {
                    down[x] = vertical;
                    above.Y--;
                    distance[i] = above;
                    map[i] = map[i - pw];
                }
            }

            // Right to left over the same row, so a nearer point on the right can still win.
            for (var x = pw - 2; x >= 1; x--)
            {
                var i = row + x;
                var right = distance[i + 1];
                var horizontal = down[x + 1] + 1 + 2 * right.X;
                if (horizontal >= down[x])
                    continue;
                down[x] = horizontal;
                right.X++;
                distance[i] = right;
                map[i] = map[i + 1];
            }

            (down, up) = (up, down);
        }

        // Bottom to top.
        for (var y = ph - 2; y >= 1; y--)
        {
            var row = y * pw;
            distance[row] = Vec.Reset(0);
            distance[row + pw - 1] = Vec.Reset(pw - 1);
            down[0] = distance[row].Squared;
            down[pw - 1] = distance[row + pw - 1].Squared;

            for (var x = pw - 2; x >= 1; x--)
            {
                var i = row + x;
                var right = distance[i + 1];
                var horizontal = down[x + 1] + 1 + 2 * right.X;
                var below = distance[i + pw];
                var vertical = up[x] + 4 + 8 * below.Y;
                // This sweep starts from the value the first one left and keeps it unless a
                // candidate is strictly nearer.
                down[x] = distance[i].Squared;
                if (horizontal < down[x])
                {
                    down[x] = horizontal;
                    right.X++;
                    distance[i] = right;
                    map[i] = map[i + 1];
                }
                if (vertical < down[x])
                {
                    down[x] = vertical;
                    below.Y++;
                    distance[i] = below;
                    map[i] = map[i + pw];
                }
            }

            for (var x = 1; x < pw - 1; x++)
            {
                var i = row + x;
                var left = distance[i - 1];
                var horizontal = down[x - 1] + 1 - 2 * left.X;
                if (horizontal >= down[x])
                    continue;
                down[x] = horizontal;
                left.X--;
                distance[i] = left;
                map[i] = map[i - 1];
            }

            (down, up) = (up, down);
        }
    }

    // Like Voronoi, but cells marked Special are skipped and propagate
    // nowhere, and every other cell starts from its own distance.
    private static void VoronoiSpecial(int[] map, Vec[] distance, int pw, int ph)
    {
        var up = new long[pw];
        var down = new long[pw];

        distance[0] = Vec.Reset(0);
        up[0] = distance[0].Squared;
        for (var x = 1; x < pw; x++)
        {
            distance[x].X = distance[x - 1].X - 1;
            up[x] = up[x - 1] - 2 * distance[x - 1].X + 1;
        }

        // Stops above the bottom border row, unlike Voronoi.
        for (var y = 1; y < ph - 1; y++)
        {
            var row = y * pw;
            distance[row] = Vec.Reset(0);
            distance[row + pw - 1] = Vec.Reset(pw - 1);
            down[0] = distance[row].Squared;
            down[pw - 1] = distance[row + pw - 1].Squared;

            for (var x = 1; x < pw - 1; x++)
            {
                var i = row + x;
                // Special cells keep their label and offset, and are never read as a neighbour.
                if (distance[i].Is(Vec.Special))
                    continue;
                // Every cell starts from its own distance. Cells kept from the first measure stay
                // unless a strictly nearer point arrives.
                down[x] = distance[i].Squared;

                var left = distance[i - 1];
                if (!left.Is(Vec.Special))
                {
                    var horizontal = down[x - 1] + 1 - 2 * left.X;
                    if (horizontal < down[x])
                    {
                        down[x] = horizontal;
                        left.X--;
                        distance[i] = left;
                        map[i] = map[i - 1];
                    }
                }
                var above = distance[i - pw];
                if (!above.Is(Vec.Special))
                {
                    var vertical = up[x] + 4 - 8 * above.Y;
                    if (vertical < down[x])
                    {
                        down[x] = vertical;
                        above.Y--;
                        distance[i] = above;
                        map[i] = map[i - pw];
                    }
                }
            }

            for (var x = pw - 2; x >= 1; x--)
            {
                var i = row + x;
                if (distance[i].Is(Vec.Special))
                    continue;
                var right = distance[i + 1];
                if (right.Is(Vec.Special))
                    continue;
                var horizontal = down[x + 1] + 1 + 2 * right.X;
                if (horizontal >= down[x])
                    continue;
                down[x] = horizontal;
                right.X++;
                distance[i] = right;
                map[i] = map[i + 1];
            }

            (down, up) = (up, down);
        }

        for (var y = ph - 2; y >= 1; y--)
        {
            var row = y * pw;
            distance[row] = Vec.Reset(0);
            distance[row + pw - 1] = Vec.Reset(pw - 1);
            down[0] = distance[row].Squared;
            down[pw - 1] = distance[row + pw - 1].Squared;

            for (var x = pw - 2; x >= 1; x--)
            {
                var i = row + x;
                if (distance[i].Is(Vec.Special))
                    continue;
                down[x] = distance[i].Squared;

                var right = distance[i + 1];
                if (!right.Is(Vec.Special))
                {
                    var horizontal = down[x + 1] + 1 + 2 * right.X;
                    if (horizontal < down[x])
                    {
                        down[x] = horizontal;
                        right.X++;
                        distance[i] = right;
                        map[i] = map[i + 1];
                    }
                }
                var below = distance[i + pw];
                if (!below.Is(Vec.Special))
                {
                    var vertical = up[x] + 4 + 8 * below.Y;
                    if (vertical < down[x])
                    {
                        down[x] = vertical;
                        below.Y++;
                        distance[i] = below;
                        map[i] = map[i + pw];
                    }
                }
            }

            for (var x = 1; x < pw - 1; x++)
            {
                var i = row + x;
                if (distance[i].Is(Vec.Special))
                    continue;
                var left = distance[i - 1];
                if (left.Is(Vec.Special))
                    continue;
                var horizontal = down[x - 1] + 1 - 2 * left.X;
                if (horizontal >= down[x])
                    continue;
                down[x] = horizontal;
                left.X--;
                distance[i] = left;
                map[i] = map[i - 1];
            }

            (down, up) = (up, down);
        }
    }

    // For every pair of horizontally or vertically neighboring pixels of
    // different components, the squared distance between the points each of
    // them is nearest to; the smallest value per pair of components is kept.
    private static void Distances(int[] map, Vec[] distance, int pw, int w, int h,
        Dictionary<(int, int), long> connections)
    {
        int[] links = [-pw, -1, 1, pw];

        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var i = (y + 1) * pw + x + 1;
                var id = map[i];
                if (id == 0)
                    continue;
                var owned = distance[i];
                // The offset leads from the cell to its nearest point, so ox and oy give that
                // point in picture coordinates.
                var ox = x + owned.X;
                var oy = y + owned.Y;

                foreach (var link in links)
                {
                    var j = i + link;
                    var linked = map[j];
                    if (linked == 0 || linked == id)
                        continue;
                    var toward = distance[j];
                    var dx = ox - (x + toward.X);
                    var dy = oy - (y + toward.Y);
                    // A plain squared distance between the two nearest points, without the
                    // vertical weight of Vec.Squared. It is computed in long so it cannot
                    // overflow.
                    var squared = dx * (long)dx + dy * (long)dy;
                    // Smaller label first, so a pair seen from both sides shares one entry.
                    var pair = id < linked ? (id, linked) : (linked, id);
                    if (!connections.TryGetValue(pair, out var best) || squared < best)
                        connections[pair] = squared;
                }
            }
    }

    /// <summary>
    /// The despeckle parameters, already evaluated for one strength at one
    /// resolution.
    /// </summary>
    private readonly record struct Settings(
        double MinRelativeParentWeight,
        long PixelsToSquaredDistance,
        int BigObject);

    /// <summary>One cell of the Voronoi distance map.</summary>
    private struct Vec
    {
        public int X;
        public int Y;

        /// <summary>The squared length, the vertical axis weighted by VerticalScaleSquared.</summary>
        public readonly long Squared => X * (long)X + 4L * Y * Y;

        /// <summary>A far-away offset for a cell at column <paramref name="x"/>.</summary>
        public static Vec Reset(int x) => new() { X = Far - x, Y = 0 };

        public readonly bool Is(Vec other) => X == other.X && Y == other.Y;

        /// <summary>
        /// A marked cell: the second sweeps skip it and never propagate
        /// through it.
        /// </summary>
        public static readonly Vec Special = new() { X = 32767, Y = 32767 };
    }

    /// <summary>
    /// The per-run flags and measurements of the despeckle, one entry per
    /// component label.
    /// </summary>
    private sealed class Lists
    {
        /// <summary>Anchored by a smaller neighbour only.</summary>
        public bool[] anchoredSmall;

        /// <summary>Anchored by a heavy enough neighbour.</summary>
        public bool[] anchoredBig;

        /// <summary>The pixel count of each component.</summary>
        public long[] size;

        public Settings settings;

        /// <summary>For each component, the components it can absorb.</summary>
        public Dictionary<int, List<int>> sources;

        public bool IsAnchoredOnlySmall(int i)
        {
            return anchoredSmall[i] && !anchoredBig[i];
        }

        /// <summary>
        /// For each connection: marks <c>source</c> anchored by <c>target</c>,
        /// big or small by their relative weight.
        /// </summary>
        public void Anchor(int source, int target, long squared)
        {
            // The reach grows with the component's size: 10 pixels at level 2 and 300 dpi allow a
            // squared distance of 420, about 20 pixels. Once anchored big, a component's flags
            // never change again.
            if (anchoredBig[source] || squared > size[source] * settings.PixelsToSquaredDistance)
                return;
            // The neighbour counts as heavy with at least the weight ratio times the component's
            // size. With 0.175, a 2-pixel neighbour is heavy for a 10-pixel component.
            if (size[target] >= settings.MinRelativeParentWeight * size[source])
                anchoredBig[source] = true;
            else
                anchoredSmall[source] = true;
        }

        /// <summary>Whether <c>target</c> can absorb <c>component</c>.</summary>
        public bool IsAbsorbableBy(int component, int target, long squared)
        {
            // The same two tests as Anchor, so a pair that anchored a component big also lets the
            // target absorb it.
            return squared <= size[component] * settings.PixelsToSquaredDistance &&
                size[target] >= size[component] * settings.MinRelativeParentWeight;
        }

        public List<int> SourcesOf(int target)
        {
            // Lists are made on first use.
            if (!sources.TryGetValue(target, out var drawn))
                sources[target] = drawn = [];
            return drawn;
        }
    }
}
