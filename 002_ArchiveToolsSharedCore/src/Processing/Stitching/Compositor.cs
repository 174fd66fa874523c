using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing.Stitching;

/// <summary>Draws the placed parts into one sheet, and says where they meet, where a line across a seam does not meet, and what no part covers.</summary>
public static class Compositor
{
    // How wide, in pixels, the parts are blended into each other along a seam when the edges are stitched.
    private const double Blend = 6;

    /// <summary>
    /// The sheet: each pixel from the part it lies deepest inside (so the seams run through the middle of the
    /// overlaps), or with <paramref name="edges"/> blended across each seam so that the parts' edges do not show.
    /// What no part covers is white and not covered.
    /// </summary>
    public static StitchResult Compose(Alignment alignment, bool edges, IProgress<(string Phase, double Progress)>? progress,
        CancellationToken token)
    {
        // Needs at least one placed part, since the first part's resolution is read from order[0].
        int width = alignment.Width, height = alignment.Height;
        // Sorted by part number, so that the index k means the same part in every row and ties go
        // to the lower-numbered part.
        var order = alignment.Places.Keys.OrderBy(n => n).ToArray();
        var parts = alignment.Parts;
        var first = parts[order[0]].Image;
        // One channel only when every part is gray; a single colour part makes the whole sheet
        // three-channel.
        int channels = order.Any(n => !parts[n].Image.IsGray) ? 3 : 1;
        var sheet = new Raster(width, height, channels, null, first.DpiX, first.DpiY);
        var owner = new int[width * height];
        var covered = new bool[width * height];
        int rows = 0;

        progress?.Report(("Drawing the sheet", 0));
        // Rows run in parallel. Each row writes only its own pixels of sheet, owner and covered,
        // and keeps its own scratch arrays, so no lock is needed.
        Parallel.For(0, height, new ParallelOptions { CancellationToken = token }, y =>
        {
            var depth = new double[order.Length];
            var at = new PointD[order.Length];
            var colour = new double[3];
            var sum = new double[3];
            for (int x = 0; x < width; x++)
            {
                int i = y * width + x;
                var c = new PointD(x + .5, y + .5);
                int best = -1;
                for (int k = 0; k < order.Length; k++)
                {
                    var p = alignment.ToPart(order[k], c);
                    var image = parts[order[k]].Image;
                    // Depth is the distance to the part's nearest edge in the part's pixels, or -1
                    // where the part is not kept. For a 100 by 80 part at (10, 40) it is min(10,
                    // 90, 40, 40) = 10.
                    depth[k] = alignment.IsKept(order[k], p)
                        ? Math.Min(Math.Min(p.X, image.Width - p.X), Math.Min(p.Y, image.Height - p.Y)) : -1;
                    at[k] = p;
                    // Only a strictly deeper part replaces the best one, so equal depths keep the
                    // earlier part.
                    if (depth[k] >= 0 && (best < 0 || depth[k] > depth[best])) best = k;
                }
                owner[i] = best < 0 ? -1 : order[best];
                if (best < 0)
                {
                    for (int ch = 0; ch < channels; ch++) sheet.Pixels[i * channels + ch] = 255;
                    continue;
                }
                covered[i] = true;
                Array.Clear(sum);
                double weights = 0;
                for (int k = 0; k < order.Length; k++)
                {
                    // The owner always weighs Blend. With edges, another part weighs Blend less
                    // how much shallower it is: depths 10 and 7 give 6 and 3, and a part 6 or more
                    // shallower adds nothing. Without edges the owner's colour is copied. The
                    // weights never sum below Blend, so the division cannot be by zero.
                    double weight = k == best ? Blend : edges && depth[k] >= 0 ? Blend - (depth[best] - depth[k]) : 0;
                    if (weight <= 0) continue;
                    Sample(parts[order[k]].Image, at[k], colour);
                    // Sample always fills three values, repeating a gray part's value, so sum[0]
                    // alone is the gray.
                    for (int ch = 0; ch < 3; ch++) sum[ch] += colour[ch] * weight;
                    weights += weight;
                }
                if (channels == 1) sheet.Pixels[i] = (byte)Math.Round(sum[0] / weights);
                else
                    for (int ch = 0; ch < 3; ch++) sheet.Pixels[i * 3 + ch] = (byte)Math.Round(sum[ch] / weights);
            }
            // Rows finish out of order, so the count is kept atomically. Drawing reports up to
            // 0.9, and the seams and holes take the rest.
            int now = Interlocked.Increment(ref rows);
            if (now % 64 == 0) progress?.Report(("Drawing the sheet", 0.9 * now / height));
        });
        // Bilevel only if every part is bilevel.
        if (channels == 1) sheet.Kind = order.All(n => parts[n].Image.Kind == PixelKind.Bilevel) ? PixelKind.Bilevel : PixelKind.Gray;

        progress?.Report(("Looking over the seams", 0.9));
        var seams = Seams(owner, width, height);
        var breaks = Breaks(alignment, seams, token);
        var holes = Holes(covered, width, height);
        progress?.Report(("Stitched", 1));
        return new StitchResult
        {
            Sheet = sheet,
            Seams = [.. seams.Select(s => s.At)],
            Breaks = breaks,
            Holes = holes,
            Places = new Dictionary<int, Similarity>(alignment.Places),
            Covered = covered,
        };
    }

    // A part's colour at a point, between its four nearest pixels, as blue, green and red.
    private static void Sample(Raster image, PointD p, double[] into)
    {
        // Pixel centres lie at .5, so the point is shifted onto the pixel grid. Clamping makes
        // points past an edge take the edge pixels.
        double gx = Math.Clamp(p.X - .5, 0, image.Width - 1), gy = Math.Clamp(p.Y - .5, 0, image.Height - 1);
        int x0 = (int)gx, y0 = (int)gy, x1 = Math.Min(x0 + 1, image.Width - 1), y1 = Math.Min(y0 + 1, image.Height - 1);
        double fx = gx - x0, fy = gy - y0;
        int ch = image.Channels;
        var pixels = image.Pixels;
        for (int c = 0; c < 3; c++)
        {
            // A gray image gives the same value for all three.
            int o = ch == 1 ? 0 : c;
            double top = pixels[(y0 * image.Width + x0) * ch + o] * (1 - fx) + pixels[(y0 * image.Width + x1) * ch + o] * fx;
            double bottom = pixels[(y1 * image.Width + x0) * ch + o] * (1 - fx) + pixels[(y1 * image.Width + x1) * ch + o] * fx;
            into[c] = top * (1 - fy) + bottom * fy;
        }
    }

    // Where two parts meet: the boundary between neighbouring pixels drawn from different parts, and those parts.
    private static List<(PointD At, int A, int B)> Seams(int[] owner, int width, int height)
    {
        var seams = new List<(PointD, int, int)>();
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int mine = owner[y * width + x];
                if (mine < 0) continue;
                // Only the right and lower neighbours are compared, so each meeting is counted
                // once. An uncovered pixel on either side makes no seam.
                if (x + 1 < width && owner[y * width + x + 1] is var right && right >= 0 && right != mine)
                    seams.Add((new PointD(x + 1, y + .5), mine, right));
                if (y + 1 < height && owner[(y + 1) * width + x] is var below && below >= 0 && below != mine)
                    seams.Add((new PointD(x + .5, y + 1), mine, below));
            }
        return seams;
    }

    // Where a line drawn across a seam does not meet within a pixel: along each seam, a window of each of the
    // two parts is laid on the other, and a window with something on it that lines up only when moved two
    // pixels or more is a break.
    private static List<PointD> Breaks(Alignment alignment, List<(PointD At, int A, int B)> seams, CancellationToken token)
    {
        // Only one seam point per 16-pixel cell is looked at. Windows are 15 pixels square, and
        // the other part is tried at 7 by 7 shifts.
        const int Cell = 16, Half = 7, Reach = 3;
        var looked = new Dictionary<(int, int), (PointD At, int A, int B)>();
        foreach (var seam in seams)
            looked.TryAdd(((int)seam.At.X / Cell, (int)seam.At.Y / Cell), seam);

        var breaks = new List<PointD>();
        var gate = new object();
        Parallel.ForEach(looked.Values, new ParallelOptions { CancellationToken = token }, look =>
        {
            float[]? Window(int part, double dx, double dy)
            {
                int side = 2 * Half + 1;
                var values = new float[side * side];
                var colour = new double[3];
                var image = alignment.Parts[part].Image;
                for (int j = 0; j < side; j++)
                    for (int i = 0; i < side; i++)
                    {
                        var p = alignment.ToPart(part, new PointD(look.At.X + i - Half + dx, look.At.Y + j - Half + dy));
                        // A window reaching outside what the part keeps is given up.
                        if (!alignment.IsKept(part, p)) return null;
                        Sample(image, p, colour);
                        values[j * side + i] = (float)((colour[0] + colour[1] + colour[2]) / 3);
                    }
                return values;
            }

            var mine = Window(look.A, 0, 0);
            // Windows with a spread under 8 are treated as flat, since their correlation says
            // nothing.
            if (mine == null || Spread(mine) < 8) return;
            double best = double.NegativeInfinity;
            (int X, int Y) shift = (0, 0);
            for (int dy = -Reach; dy <= Reach; dy++)
                for (int dx = -Reach; dx <= Reach; dx++)
                {
                    var theirs = Window(look.B, dx, dy);
                    if (theirs == null || Spread(theirs) < 8) continue;
                    double score = Correlation(mine, theirs);
                    if (score > best) { best = score; shift = (dx, dy); }
                }
            // The best match must correlate at least .6 and lie 2 or more pixels off in some
            // direction. Shifts of 0 or 1 count as meeting.
            if (best >= .6 && Math.Max(Math.Abs(shift.X), Math.Abs(shift.Y)) >= 2)
                lock (gate) breaks.Add(look.At);
        });
        return breaks;
    }

    /// <summary>
    /// The standard deviation of the values.
    /// </summary>
    private static double Spread(float[] values)
    {
        double mean = values.Average(v => v);
        return Math.Sqrt(values.Average(v => (v - mean) * (v - mean)));
    }

    /// <summary>
    /// Pearson correlation, from -1 to 1, and 0 where either side is flat.
    /// </summary>
    private static double Correlation(float[] a, float[] b)
    {
        double ma = a.Average(v => v), mb = b.Average(v => v), ab = 0, aa = 0, bb = 0;
        for (int i = 0; i < a.Length; i++)
        {
            ab += (a[i] - ma) * (b[i] - mb);
            aa += (a[i] - ma) * (a[i] - ma);
            bb += (b[i] - mb) * (b[i] - mb);
        }
        return aa * bb > 0 ? ab / Math.Sqrt(aa * bb) : 0;
    }

    // The rectangles around what no part covers within the sheet: uncovered places with covered ones on both
    // sides of them across or down. The margins the turned parts leave at the sheet's edges are no holes.
    private static List<(int X, int Y, int W, int H)> Holes(bool[] covered, int width, int height)
    {
        // Leftmost and rightmost covered pixel of each row, and topmost and bottommost of each
        // column. A row or column with nothing covered keeps MaxValue and -1, so nothing lies
        // between them.
        var left = new int[height];
        var right = new int[height];
        var top = new int[width];
        var bottom = new int[width];
        Array.Fill(left, int.MaxValue);
        Array.Fill(right, -1);
        Array.Fill(top, int.MaxValue);
        Array.Fill(bottom, -1);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                if (covered[y * width + x])
                {
                    left[y] = Math.Min(left[y], x);
                    // x only grows within a row, so the last covered x is the rightmost. The same
                    // holds for y down a column.
                    right[y] = x;
                    top[x] = Math.Min(top[x], y);
                    bottom[x] = y;
                }

        // Strictly between covered pixels across or down. Margins open to the sheet's edge are
        // outside both spans.
        bool Inside(int x, int y) => !covered[y * width + x]
            && (x > left[y] && x < right[y] || y > top[x] && y < bottom[x]);

        var seen = new bool[width * height];
        var holes = new List<(int X, int Y, int W, int H)>();
        var stack = new Stack<int>();
        // Four-way flood fill kept on a stack rather than by recursion. Pixels are marked when
        // pushed, so each is pushed once.
        for (int start = 0; start < seen.Length; start++)
        {
            if (seen[start] || !Inside(start % width, start / width)) continue;
            int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1;
            seen[start] = true;
            stack.Push(start);
            while (stack.Count > 0)
            {
                int at = stack.Pop(), x = at % width, y = at / width;
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
                foreach (var (nx, ny) in new[] { (x - 1, y), (x + 1, y), (x, y - 1), (x, y + 1) })
                {
                    if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
                    int next = ny * width + nx;
                    if (seen[next] || !Inside(nx, ny)) continue;
                    seen[next] = true;
                    stack.Push(next);
                }
            }
            // Width and height are inclusive: x0 = 3 and x1 = 5 give W = 3.
            holes.Add((x0, y0, x1 - x0 + 1, y1 - y0 + 1));
        }
        return holes;
    }
}
