/*
 * Repairs the masked parts of an interleaved 8-bit page image by copying in 7×7 patches found
 * nearby in what is known, searched coarse to fine. Apply grows the area to repair by a thin band
 * and walks the page in 2048-pixel tiles. For each tile it copies the repair box plus a margin
 * into a float buffer, runs Solve on it, and writes back only the repaired pixels inside that
 * tile. Solve builds a pyramid of Level objects by halving, seeds the coarsest level, then moves
 * each finer level's matches down and refines them with Search, Vote and a final Copy. Random
 * draws come from Mix with seeds built from level, pass and slot, so they repeat from run to run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ArchiveTools.Shared.Processing.Imaging;

public static class ContentFill
{
    /// <summary>
    /// Half the side of a matching patch: 3 gives 7×7 patches of 49 pixels.
    /// </summary>
    private const int Radius = 3;
    /// <summary>
    /// How far from what it repairs a match may lie at full size, in millimetres; Solve converts it
    /// to pixels per level.
    /// </summary>
    private const double ReachMm = 8;
    /// <summary>
    /// Cost added for a match a full reach away on one axis, growing with the square of the
    /// distance (half a reach adds 15).
    /// </summary>
    private const float FarCost = 60;
    /// <summary>
    /// Multiplies the mean ink over a source patch, so a patch that is all ink costs 3000 extra and
    /// text is seldom copied into a gap.
    /// </summary>
    private const float InkCost = 3000;
    /// <summary>
    /// A known pixel counts as ink when its grey differs from the mean of the known grey around it
    /// by more than this many levels.
    /// </summary>
    private const int InkContrast = 40;
    /// <summary>
    /// Width of the square window, in millimetres, whose known grey mean InkOf compares each pixel
    /// against.
    /// </summary>
    private const double InkWindowMm = 2;
    /// <summary>
    /// Weight of a known pixel's squared difference in Cost against 1 for a pixel still being
    /// repaired.
    /// </summary>
    private const float KnownWeight = 4;
    /// <summary>
    /// Width of the band of known pixels around each hole that is repaired too, in millimetres.
    /// </summary>
    private const double EdgeMm = 0.5;
    /// <summary>
    /// Number of search passes at full size; the coarsest level gets 12 and levels between get 5.
    /// </summary>
    private const int FinestSearch = 2;
    /// <summary>
    /// Tiles are at most this many pixels on a side, which bounds the size of each float buffer
    /// handed to Solve.
    /// </summary>
    private const int TileSide = 2048;

    /// <summary>
    /// `known` holds one flag per pixel, true where the pixel is kept, and `page.Pixels` is
    /// modified in place with `Channels` bytes per pixel.
    /// </summary>
    public static void Apply(Raster page, bool[] known)
    {
        var width = page.Width;
        var height = page.Height;
        var channels = page.Channels;
        if (known.Length != width * height)
        {
            throw new ArgumentException("The mask is not the page's size", nameof(known));
        }

        // Nothing to repair, or nothing to copy from: the page is left as it is.
        if (Array.TrueForAll(known, k => k) || !Array.Exists(known, k => k))
        {
            return;
        }

        // A page without a horizontal resolution is treated as 300 dpi, so every millimetre length
        // still turns into pixels.
        var dpi = page.DpiX > 0 ? page.DpiX : 300.0;
        // Margin around each repair box: at 300 dpi it is 94 + 9 = 103 pixels, while the finest
        // level lets a match centre lie up to 94 away with its patch reaching 3 past that.
        var reach = (int)Math.Round(ReachMm / 25.4 * dpi) + 3 * 3;

        // At 300 dpi the band is round(5.9) = 6 pixels, so known pixels within 6 of a hole are
        // repainted as well.
        var relevant = WithoutEdge(known, width, height, (int)Math.Round(EdgeMm / 25.4 * dpi));

        // Tiles run left to right, then down, so each tile sees the pixels filled in tiles above
        // and to its left as known.
        for (var top = 0; top < height; top += TileSide)
        {
            for (var left = 0; left < width; left += TileSide)
            {
                var right = Math.Min(width, left + TileSide);
                var bottom = Math.Min(height, top + TileSide);
                // Only the part of the box inside this tile is written back; holes that spill over
                // into the margin are solved here but repaired for good in their own tile.
                var box = ToFill(relevant, width, left, top, right, bottom);
                if (box is null)
                {
                    continue;
                }

                var (l, t, r, b) = box.Value;
                var x0 = Math.Max(0, l - reach);
                var y0 = Math.Max(0, t - reach);
                var x1 = Math.Min(width, r + reach);
                var y1 = Math.Min(height, b + reach);
                var tileWidth = x1 - x0;
                var tileHeight = y1 - y0;
                // The buffer is float so the blending in Solve keeps fractions until the final
                // rounding.
                var tilePart = new float[tileWidth * tileHeight * channels];
                var tileKnown = new bool[tileWidth * tileHeight];
                for (var y = 0; y < tileHeight; y++)
                {
                    var a = ((y0 + y) * width + x0) * channels;
                    for (var i = 0; i < tileWidth * channels; i++)
                        tilePart[y * tileWidth * channels + i] = page.Pixels[a + i];
                    // The mask copied is the grown one, so the band pixels count as holes for
                    // Solve.
                    Array.Copy(relevant, (y0 + y) * width + x0, tileKnown, y * tileWidth, tileWidth);
                }

                // Solve writes the repaired colours straight into `tilePart`, since the finest
                // Level uses this array as its image.
                Solve(tilePart, tileKnown, tileWidth, tileHeight, channels, dpi);

                for (var y = top; y < bottom; y++)
                {
                    for (var x = left; x < right; x++)
                    {
                        var z = y * width + x;
                        // Known pixels keep their original bytes, as their float copies are never
                        // written by Solve.
                        if (relevant[z])
                            continue;
                        var a = ((y - y0) * tileWidth + (x - x0)) * channels;
                        for (var c = 0; c < channels; c++)
                            page.Pixels[z * channels + c] = (byte)Math.Clamp(Math.Round(tilePart[a + c]), 0, 255);
                        // Marking the pixel as known makes later tiles use it as context and as a
                        // possible source.
                        relevant[z] = true;
                    }
                }
            }
        }
    }

    // The mask with every pixel within `band` of something to repair taken out of what is known.
    private static bool[] WithoutEdge(bool[] known, int w, int h, int band)
    {
        // A zero band leaves the mask as it is, but as a copy, since Apply later changes it.
        if (band <= 0)
        {
            return (bool[])known.Clone();
        }

        // Two separable passes grow the holes by a square: `across` widens them along rows and
        // `own` along columns, so a pixel stays known only if no hole lies within `band` on both
        // axes.
        var across = new bool[w * h];
        Parallel.For(0, h, y =>
        {
            var a = y * w;
            var edge = -1;
            for (var x = 0; x < w; x++)
            {
                if (!known[a + x])
                {
                    edge = x;
                }

                // The forward sweep catches holes to the left within `band`, the backward sweep
                // those to the right.
                across[a + x] = edge >= 0 && x - edge <= band;
            }

            edge = -1;
            for (var x = w - 1; x >= 0; x--)
            {
                if (!known[a + x])
                {
                    edge = x;
                }

                if (edge >= 0 && edge - x <= band)
                {
                    across[a + x] = true;
                }
            }
        });
        var own = new bool[w * h];
        Parallel.For(0, w, x =>
        {
            var edge = -1;
            for (var y = 0; y < h; y++)
            {
                if (across[y * w + x])
                {
                    edge = y;
                }

                // A pixel starts as known unless a widened hole is within `band` above it; the
                // backward sweep clears those with one within `band` below.
                own[y * w + x] = edge < 0 || y - edge > band;
            }

            edge = -1;
            for (var y = h - 1; y >= 0; y--)
            {
                if (across[y * w + x])
                {
                    edge = y;
                }

                if (edge >= 0 && edge - y <= band)
                {
                    own[y * w + x] = false;
                }
            }
        });
        return own;
    }

    // The smallest rectangle in part of the page that holds all it still has to repair.
    private static (int Left, int Top, int Right, int Bottom)? ToFill(bool[] known, int w, int left, int top,
        int right, int bottom)
    {
        // The bounds start inverted, so a part with nothing to repair ends with `r <= l` and
        // yields null.
        var l = right;
        var t = bottom;
        var r = left;
        var b = top;
        for (var y = top; y < bottom; y++)
        {
            for (var x = left; x < right; x++)
            {
                if (!known[y * w + x])
                {
                    l = Math.Min(l, x);
                    t = Math.Min(t, y);
                    r = Math.Max(r, x + 1);
                    b = Math.Max(b, y + 1);
                }
            }
        }

        // Right and bottom are exclusive: a single hole at (5, 7) gives (5, 7, 6, 8).
        return r > l ? (l, t, r, b) : null;
    }

    /// <summary>
    /// `image` is repaired in place; `known` marks what may be kept and copied from, and is not
    /// changed.
    /// </summary>
    private static void Solve(float[] image, bool[] known, int w, int h, int c, double dpi)
    {
        // With nothing known in the buffer there is nothing to match against, so its values stay
        // as they are.
        if (!Array.Exists(known, k => k))
            return;

        // The sizes the search works over, the finest first.
        var levels = new List<Level>
        {
            new(w, h, c, image, known) { Ink = InkOf(image, known, w, h, c, dpi) },
        };
        // Halving stops once the widest gap is at most 7 steps or the next level would be narrower
        // than 28 pixels; a widest gap of 40 adds levels at 40, 20 and 10, giving four in all.
        for (var size = Widest(known, w, h); size > 7 && levels[^1].W >= 4 * (2 * Radius + 1) && levels[^1].H >= 4 * (2 * Radius + 1); size /= 2)
        {
            levels.Add(levels[^1].Halved());
        }

        for (var level = levels.Count - 1; level >= 0; level--)
        {
            var lv = levels[level];
            // Reach shrinks with each halving but never below 9 pixels: at 300 dpi level 0 uses
            // 94, level 1 uses 47, level 4 uses 9.
            var reach = Math.Max(3 * Radius, (int)Math.Round(ReachMm / 25.4 * dpi / (1 << level)));
            lv.Prepare(reach);
            // A level with no pixel to repair is skipped, and the next finer level then starts
            // from the coarse matches left as they were.
            if (lv.Count == 0)
            {
                continue;
            }

            // A single level is both the finest and the coarsest: it takes 2 passes but is still
            // seeded by FillFromEdges and Guess.
            var passes = level == 0 ? FinestSearch : level == levels.Count - 1 ? 12 : 5;
            if (level == levels.Count - 1)
            {
                lv.FillFromEdges();
                lv.Guess(level);
            }
            else
            {
                // Finer levels inherit the coarser matches; the vote blends them into pixels
                // before the first search compares patches.
                lv.From(levels[level + 1], level);
                lv.Vote();
            }

            for (var pass = 0; pass < passes; pass++)
            {
                lv.Search(level, pass);
                // The last pass at full size copies each matched pixel as it is instead of
                // blending patches, so the final pixels are ones found in the image.
                if (level == 0 && pass == passes - 1)
                {
                    lv.Copy();
                }
                else
                {
                    lv.Vote();
                }
            }
        }
    }

    /// <summary>
    /// Returns 1 for each known pixel that stands out from the known grey around it and 0
    /// elsewhere, pixels to repair included.
    /// </summary>
    private static float[] InkOf(float[] image, bool[] known, int w, int h, int c, double dpi)
    {
        var grey = new float[w * h];
        for (var i = 0; i < grey.Length; i++)
        {
            // With more than one channel, grey mixes three values per pixel: 11/32 of the third,
            // 16/32 of the second and 5/32 of the first.
            grey[i] = c == 1
                ? image[i]
                : (image[i * 3 + 2] * 11 + image[i * 3 + 1] * 16 + image[i * 3] * 5) / 32;
        }

        // Sums over what is known only, so what is still to repair never counts towards them
        var sums = new double[(w + 1) * (h + 1)];
        // Summed-area tables with an extra zero row and column, so any window sum takes four
        // lookups.
        var counts = new int[(w + 1) * (h + 1)];
        for (var y = 0; y < h; y++)
        {
            double row = 0;
            var sure = 0;
            for (var x = 0; x < w; x++)
            {
                var i = y * w + x;
                if (known[i])
                {
                    row += grey[i];
                    sure++;
                }

                sums[(y + 1) * (w + 1) + x + 1] = sums[y * (w + 1) + x + 1] + row;
                counts[(y + 1) * (w + 1) + x + 1] = counts[y * (w + 1) + x + 1] + sure;
            }
        }

        // At 300 dpi the radius is round(11.8) = 12, a 25×25 window, and it is never under 2.
        var radius = Math.Max(2, (int)Math.Round(InkWindowMm / 25.4 * dpi / 2));
        var ink = new float[w * h];
        Parallel.For(0, h, y =>
        {
            var top = Math.Max(0, y - radius);
            var bottom = Math.Min(h, y + radius + 1);
            for (var x = 0; x < w; x++)
            {
                var i = y * w + x;
                if (!known[i])
                {
                    continue;
                }

                var left = Math.Max(0, x - radius);
                var right = Math.Min(w, x + radius + 1);
                var a = top * (w + 1);
                var b = bottom * (w + 1);
                // Count and sum of the known pixels in the window, clipped at the buffer's edges.
                var sure = counts[b + right] - counts[b + left] - counts[a + right] + counts[a + left];
                var sum = sums[b + right] - sums[b + left] - sums[a + right] + sums[a + left];
                // A window with no known pixel marks nothing as ink.
                if (sure > 0 && Math.Abs(grey[i] - sum / sure) > InkContrast)
                {
                    ink[i] = 1;
                }
            }
        });
        return ink;
    }

    // How far, in steps, the pixel to repair that lies farthest from anything known is.
    private static int Widest(bool[] known, int w, int h)
    {
        // `int.MaxValue / 2` lets the `+ 1` steps in Distances never overflow.
        var distance = Distances(known, w, h, int.MaxValue / 2, true);
        // 0 when nothing is left to repair.
        return distance.Where((_, i) => !known[i]).DefaultIfEmpty(0).Max();
    }

    // How far each pixel is from the nearest one whose mask equals `towardsKnown`, stopping at `most` away.
    private static int[] Distances(bool[] known, int w, int h, int most, bool towardsKnown)
    {
        // Steps to any of the eight neighbours count as one, so the result is the larger of the
        // horizontal and vertical distance to the nearest target.
        var distance = new int[w * h];
        for (var i = 0; i < distance.Length; i++)
        {
            distance[i] = known[i] == towardsKnown ? 0 : most;
        }

        // The forward sweep takes distances from the left and the row above; the backward sweep
        // takes them from the right and the row below, so targets in every direction are reached.
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var i = y * w + x;
                if (distance[i] == 0)
                {
                    continue;
                }

                var value = distance[i];
                if (x > 0)
                    value = Math.Min(value, distance[i - 1] + 1);
                if (y > 0)
                {
                    value = Math.Min(value, distance[i - w] + 1);
                    if (x > 0)
                        value = Math.Min(value, distance[i - w - 1] + 1);
                    if (x < w - 1)
                        value = Math.Min(value, distance[i - w + 1] + 1);
                }

                // Pixels with no target anywhere keep `most`.
                distance[i] = Math.Min(value, most);
            }
        }

        for (var y = h - 1; y >= 0; y--)
        {
            for (var x = w - 1; x >= 0; x--)
            {
                var i = y * w + x;
                if (distance[i] == 0)
                {
                    continue;
                }

                var value = distance[i];
                if (x < w - 1)
                    value = Math.Min(value, distance[i + 1] + 1);
                if (y < h - 1)
                {
                    value = Math.Min(value, distance[i + w] + 1);
                    if (x < w - 1)
                        value = Math.Min(value, distance[i + w + 1] + 1);
                    if (x > 0)
                        value = Math.Min(value, distance[i + w - 1] + 1);
                }

                distance[i] = Math.Min(value, most);
            }
        }

        return distance;
    }

    /// <summary>
    /// Scrambles a 64-bit value so nearby seeds give unrelated draws; the same input always gives
    /// the same output.
    /// </summary>
    private static ulong Mix(ulong z)
    {
        z += 0x9E3779B97F4A7C15;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
        return z ^ (z >> 31);
    }

    // One size of the image: the pixels to repair, the places they may be taken from and what each patch is judged against.
    private sealed class Level
    {
        public readonly int W;
        public readonly int H;
        public readonly int C;
        /// <summary>
        /// At the finest level this is the buffer passed to Solve, so writes here are the repair
        /// itself.
        /// </summary>
        public readonly float[] Image;
        public readonly bool[] Known;

        // How much of each pixel is ink, that is stands out from what is known around it.
        public float[] Ink;

        /// <summary>
        /// Mean of `Ink` over the 7×7 patch centred on each point; Cost reads it at the patch's
        /// source centre.
        /// </summary>
        private float[] _inkPatch;

        // The pixels still to repair; `_slot` turns a pixel's place into its place among them.
        public int[] Index;
        /// <summary>
        /// -1 for known pixels; `Index` lists the pixels to repair in raster order.
        /// </summary>
        private int[] _slot;

        // Whether a patch at each point may be taken from `Image`; and, for each pixel to repair, where its match is.
        private bool[] _source;
        /// <summary>
        /// Parallel to `Index`: the pixel index of each match's patch centre, or -1 when there is
        /// no source at all.
        /// </summary>
        private int[] _match;
        /// <summary>
        /// Cost of each current match; float.MaxValue where it has not been measured yet.
        /// </summary>
        private float[] _cost;
        private int _reach;
        /// <summary>
        /// False when no point on this level may serve as a source, which lets Nearest give up at
        /// once.
        /// </summary>
        private bool _anySource;

        public Level(int w, int h, int c, float[] image, bool[] known)
        {
            W = w;
            H = h;
            C = c;
            Image = image;
            Known = known;
            Ink = [];
            _inkPatch = [];
            Index = [];
            _slot = [];
            _source = [];
            _match = [];
            _cost = [];
        }

        public int Count => Index.Length;

        /// <summary>
        /// Each coarse pixel covers a 2×2 block; odd sizes round up, so with W = 5 the last column
        /// covers x = 4 alone.
        /// </summary>
        public Level Halved()
        {
            var nw = (W + 1) / 2;
            var nh = (H + 1) / 2;
            var image = new float[nw * nh * C];
            var known = new bool[nw * nh];
            var ink = new float[nw * nh];
            Parallel.For(0, nh, y =>
            {
                // The spans hold up to three channels.
                Span<float> rule = stackalloc float[3], sum = stackalloc float[3];
                for (var x = 0; x < nw; x++)
                {
                    var knownBefore = 0;
                    var filled = 0;
                    float inks = 0;
                    // A coarse pixel counts as known only if every pixel it covers is known, so
                    // any hole survives halving.
                    var done = true;
                    rule.Clear();
                    sum.Clear();
                    for (var dy = 0; dy < 2; dy++)
                        for (var dx = 0; dx < 2; dx++)
                        {
                            var sx = 2 * x + dx;
                            var sy = 2 * y + dy;
                            if (sx >= W || sy >= H)
                                continue;
                            var s = sy * W + sx;
                            filled++;
                            inks += Ink[s];
                            for (var z = 0; z < C; z++) sum[z] += Image[s * C + z];
                            if (Known[s])
                            {
                                knownBefore++;
                                for (var z = 0; z < C; z++) rule[z] += Image[s * C + z];
                            }
                            else
                                done = false;
                        }
                    var i = (y * nw + x) * C;
                    for (var z = 0; z < C; z++)
                        image[i + z] = knownBefore > 0 ? rule[z] / knownBefore : sum[z] / Math.Max(1, filled);
                    known[y * nw + x] = done;
                    ink[y * nw + x] = inks / Math.Max(1, filled);
                }
            });
            return new Level(nw, nh, C, image, known) { Ink = ink };
        }

        // `reach` is how far, in pixels, a match may lie from what it repairs.
        public void Prepare(int reach)
        {
            // Rebuilt on every call from `Known`, which the level never changes.
            _reach = reach;
            _slot = new int[W * H];
            var count = 0;
            // Each pixel to repair gets the next slot in raster order; known pixels get -1.
            for (var i = 0; i < _slot.Length; i++) _slot[i] = Known[i] ? -1 : count++;
            Index = new int[count];
            for (var i = 0; i < _slot.Length; i++) if (_slot[i] >= 0) Index[_slot[i]] = i;
            _match = new int[Index.Length];
            _cost = new float[Index.Length];
            // Summed-area table counting pixels still to repair.
            var counts = new int[(W + 1) * (H + 1)];
            for (var y = 0; y < H; y++)
            {
                var row = 0;
                for (var x = 0; x < W; x++)
                {
                    if (!Known[y * W + x]) row++;
                    counts[(y + 1) * (W + 1) + x + 1] = counts[y * (W + 1) + x + 1] + row;
                }
            }
            // Counts pixels to repair in the square of radius `r` around (x, y), clipped at the
            // edges.
            int Among(int x, int y, int r) =>
                counts[Math.Min(H, y + r + 1) * (W + 1) + Math.Min(W, x + r + 1)] -
                counts[Math.Max(0, y - r) * (W + 1) + Math.Min(W, x + r + 1)] -
                counts[Math.Min(H, y + r + 1) * (W + 1) + Math.Max(0, x - r)] +
                counts[Math.Max(0, y - r) * (W + 1) + Math.Max(0, x - r)];

            _source = new bool[W * H];
            _inkPatch = PatchMeans(Ink, W, H);
            // A patch may be taken from where it holds nothing to repair and something to repair is in reach.
            var any = 0;
            Parallel.For(Radius, Math.Max(Radius, H - Radius), y =>
            {
                for (var x = Radius; x < W - Radius; x++)
                {
                    // Centres lie at least 3 pixels from every edge, so a source patch always lies
                    // fully inside the image and holds known pixels only.
                    if (Among(x, y, Radius) == 0 && Among(x, y, reach) > 0)
                    {
                        _source[y * W + x] = true;
                        any = 1;
                    }
                }
            });
            _anySource = any != 0;
        }

        // Each pixel to repair, nearest to what is known first, takes the mean of its neighbours already known or filled.
        public void FillFromEdges()
        {
            var known = (bool[])Known.Clone();
            var distance = Distances(Known, W, H, int.MaxValue / 2, true);
            Span<float> sum = stackalloc float[3];
            // Going outward by distance, each pixel has an already known or filled neighbour
            // whenever the level knows anything; ties go by index so the order is fixed.
            foreach (var i in Index.OrderBy(i => distance[i]).ThenBy(i => i))
            {
                var x = i % W;
                var y = i / W;
                var n = 0;
                sum.Clear();
                for (var dy = -1; dy <= 1; dy++)
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var qx = x + dx;
                        var qy = y + dy;
                        if ((uint)qx >= W || (uint)qy >= H) continue;
                        var q = qy * W + qx;
                        if (!known[q]) continue;
                        n++;
                        for (var z = 0; z < C; z++) sum[z] += Image[q * C + z];
                    }
                // If no neighbour is known or filled, the pixel keeps its value but still counts
                // as filled for those after it.
                if (n > 0)
                    for (var z = 0; z < C; z++) Image[i * C + z] = sum[z] / n;
                known[i] = true;
            }
        }

        // Each pixel starts from the best of 64 random places in reach, or from the nearest source if none of them is one.
        public void Guess(int level) =>
            Parallel.For(0, Count, s =>
            {
                var i = Index[s];
                var px = i % W;
                var py = i / W;
                var blind = -1;
                var blindCost = float.MaxValue;
                // The seed depends on level and slot only, so a pixel draws the same places
                // whatever thread runs it.
                var draw = Mix(((ulong)level << 40) ^ (ulong)s * 0x9E37UL ^ 0xC0FFEEUL);
                for (var n = 0; n < 64; n++)
                {
                    draw = Mix(draw);
                    // The low bits give the x offset and the upper 32 bits the y offset, each in
                    // [-reach, reach]: with reach 9 that is 19 values.
                    var qx = px + (int)(draw % (ulong)(2 * _reach + 1)) - _reach;
                    var qy = py + (int)((draw >> 32) % (ulong)(2 * _reach + 1)) - _reach;
                    if ((uint)qx >= W || (uint)qy >= H) continue;
                    var q = qy * W + qx;
                    if (!_source[q]) continue;
                    var cost = Cost(px, py, qx, qy, blindCost);
                    if (cost < blindCost)
                    {
                        blindCost = cost;
                        blind = q;
                    }
                }
                // Falling back to the nearest source means a match is missing only when the level
                // has no source at all.
                if (blind < 0)
                    blind = Nearest(px, py);
                _match[s] = blind;
                // The cost is measured again without a bound, since a draw's bounded cost may have
                // stopped early.
                _cost[s] = blind < 0 ? float.MaxValue : Cost(px, py, blind % W, blind / W, float.MaxValue);
            });

        // The first source found ring by ring outward from a point.
        private int Nearest(int px, int py)
        {
            // Rings start at 1 since the point itself is a pixel to repair and can never be a
            // source.
            if (!_anySource)
                return -1;
            // Once a ring is as wide as the image, nothing is left to find.
            for (var ring = 1; ; ring++)
            {
                if (Math.Max(W, H) <= ring)
                    return -1;
                for (var i = -ring; i <= ring; i++)
                {
                    if (Source(px + i, py - ring) is >= 0 and var p) return p;
                    if (Source(px + i, py + ring) is >= 0 and var q) return q;
                    if (Source(px - ring, py + i) is >= 0 and var r) return r;
                    if (Source(px + ring, py + i) is >= 0 and var sp) return sp;
                }
            }
        }

        /// <summary>
        /// The unsigned casts turn negative coordinates into large ones, so one comparison per axis
        /// checks the bounds.
        /// </summary>
        private int Source(int x, int y) => (uint)x < W && (uint)y < H && _source[y * W + x] ? y * W + x : -1;

        // A coarser size has already been filled, so each position starts from what it grew into and the search only checks and refines.
        public void From(Level coarse, int level)
        {
            Parallel.For(0, Count, s =>
            {
                var i = Index[s];
                var px = i % W;
                var py = i / W;
                var q = -1;
                // The coarse pixel covering a pixel to repair is itself to repair, since halving
                // keeps every hole.
                var inside = coarse._slot[(py / 2) * coarse.W + px / 2];
                if (inside >= 0 && coarse._match[inside] >= 0)
                {
                    var m = coarse._match[inside];
                    // Doubling the coarse match and adding the pixel's own parity keeps its place
                    // within the 2×2 block: coarse match (20, 8) for pixel (11, 6) gives (41, 16).
                    var qx = (m % coarse.W) * 2 + (px & 1);
                    var qy = (m / coarse.W) * 2 + (py & 1);
                    if ((uint)qx < W && (uint)qy < H && _source[qy * W + qx]) q = qy * W + qx;
                }
                if (q < 0)
                    q = Nearest(px, py);
                _match[s] = q;
                // Costs are left unmeasured, so the vote that follows weighs every inherited match
                // equally.
                _cost[s] = float.MaxValue;
            });
            // Each pixel to repair takes the colour of the coarse pixel covering it, a value that
            // Vote keeps where no match covers it.
            Parallel.For(0, Count, s =>
            {
                var i = Index[s];
                var from = ((i / W / 2) * coarse.W + i % W / 2) * C;
                for (var z = 0; z < C; z++) Image[i * C + z] = coarse.Image[from + z];
            });
        }

        // How unlike the patch at (qx, qy) is to that around (px, py), plus a cost for distance and for ink;
        // known pixels weigh more. It gives up once it is sure to be past `enough`.
        private float Cost(int px, int py, int qx, int qy, float enough)
        {
            // Displacement as a fraction of the reach: a match 9 to the right with reach 9 gives
            // dx = 1 and adds 60.
            var dx = (float)(qx - px) / _reach;
            var dy = (float)(qy - py) / _reach;
            var cost = FarCost * (dx * dx + dy * dy) + InkCost * _inkPatch[qy * W + qx];
            // When distance and ink alone reach `enough`, the patch is not compared at all.
            if (cost >= enough)
                return cost;
            float total = 0, weights = 0;
            var spent = enough - cost;
            for (var oy = -Radius; oy <= Radius; oy++)
            {
                var y = py + oy;
                if ((uint)y >= H)
                    continue;
                var at = y * W;
                var to = (qy + oy) * W;
                for (var ox = -Radius; ox <= Radius; ox++)
                {
                    var x = px + ox;
                    if ((uint)x >= W)
                        continue;
                    var i = (at + x) * C;
                    var q = (to + qx + ox) * C;
                    // Pixels of the patch outside the image are skipped on both sides; the source
                    // side always lies inside.
                    var weight = Known[at + x] ? KnownWeight : 1f;
                    for (var z = 0; z < C; z++)
                    {
                        var e = Image[i + z] - Image[q + z];
                        total += weight * e * e;
                    }
                    weights += weight;
                }
                // After each row, total / (4 × 49 × C) cannot exceed the final mean because the
                // weights sum to at most 4 × 49, so going past the budget already proves this
                // match will lose.
                if (weights > 0 && total / (4f * (2 * Radius + 1) * (2 * Radius + 1) * C) > spent)
                    return float.MaxValue;
            }
            // The result is the weighted mean squared difference per channel plus the distance and
            // ink cost.
            return weights > 0 ? total / (weights * C) + cost : float.MaxValue;
        }

        // Each pixel keeps its match unless what its neighbours found, shifted, or a random place ever closer around it matches better.
        public void Search(int level, int pass)
        {
            // New matches go into fresh arrays, so every pixel reads its neighbours' matches from
            // the pass before, whatever order the threads run in.
            var next = new int[Count];
            var nextCost = new float[Count];
            Parallel.For(0, Count, s =>
            {
                var i = Index[s];
                var px = i % W;
                var py = i / W;
                var best = _match[s];
                var bestCost = best < 0 ? float.MaxValue : Cost(px, py, best % W, best / W, float.MaxValue);
                // A neighbour's match, shifted back by the step to that neighbour, proposes the
                // same displacement for this pixel.
                foreach (var (dx, dy) in Steps)
                {
                    var nx = px + dx;
                    var ny = py + dy;
                    if ((uint)nx >= W || (uint)ny >= H)
                        continue;
                    var it = _slot[ny * W + nx];
                    if (it < 0 || _match[it] < 0)
                        continue;
                    var q = _match[it];
                    TryMatch(q % W - dx, q / W - dy);
                }
                var cx = best >= 0 ? best % W : px;
                var cy = best >= 0 ? best / W : py;
                // Only at full size are the 24 places around the current best tried, since no
                // random search follows there.
                if (level == 0)
                {
                    for (var oy = -2; oy <= 2; oy++)
                        for (var ox = -2; ox <= 2; ox++)
                            TryMatch(cx + ox, cy + oy);
                }
                void TryMatch(int qx, int qy)
                {
                    if ((uint)qx >= W || (uint)qy >= H)
                        return;
                    var q = qy * W + qx;
                    if (q == best || !_source[q])
                        return;
                    var cost = Cost(px, py, qx, qy, bestCost);
                    if (cost < bestCost)
                    {
                        (bestCost, best) = (cost, q);
                    }
                }
                var draw = Mix(((ulong)level << 48) ^ (ulong)pass << 40 ^ (ulong)s);
                // Random tries halve the span each time and recentre on the best so far: with
                // reach 9 the spans are 18, 9, 4, 2 and 1; at full size the loop is skipped.
                for (var span = level == 0 ? 0 : 2 * _reach; span >= 1; span /= 2)
                {
                    draw = Mix(draw);
                    var qx = cx + (int)(draw % (ulong)(2 * span + 1)) - span;
                    var qy = cy + (int)((draw >> 32) % (ulong)(2 * span + 1)) - span;
                    TryMatch(qx, qy);
                    if (best >= 0) { cx = best % W; cy = best / W; }
                }
                next[s] = best;
                nextCost[s] = bestCost;
            });
            // The swap publishes the pass's matches all at once.
            _match = next;
            _cost = nextCost;
        }

        // The mean of `map` over the patch around each point, left at zero where the patch would cross the edge.
        private static float[] PatchMeans(float[] map, int w, int h)
        {
            const int r = Radius;
            var sums = new double[(w + 1) * (h + 1)];
            for (var y = 0; y < h; y++)
            {
                double row = 0;
                for (var x = 0; x < w; x++)
                {
                    row += map[y * w + x];
                    sums[(y + 1) * (w + 1) + x + 1] = sums[y * (w + 1) + x + 1] + row;
                }
            }

            var means = new float[w * h];
            // Means are taken only where the whole patch fits, the same places a source centre may
            // lie.
            Parallel.For(r, Math.Max(r, h - r), y =>
            {
                var top = (y - r) * (w + 1);
                var bottom = (y + r + 1) * (w + 1);
                for (var x = r; x < w - r; x++)
                {
                    means[y * w + x] = (float)(sums[bottom + x + r + 1] - sums[bottom + x - r] -
                        sums[top + x + r + 1] + sums[top + x - r]) / ((2 * r + 1) * (2 * r + 1));
                }
            });
            return means;
        }

        /// <summary>
        /// The whole image, used only after the last search at full size, replaces each pixel to
        /// repair by the centre of its matched patch.
        /// </summary>
        public void Copy() =>
            Parallel.For(0, Count, s =>
            {
                // A pixel with no match keeps its value.
                var q = _match[s];
                if (q < 0)
                    return;
                var i = Index[s];
                for (var z = 0; z < C; z++) Image[i * C + z] = Image[q * C + z];
            });

        // Every position is a blend of the patches that matched it, weighted by how good each one is.
        public void Vote()
        {
            const int r = Radius;
            var finite = _cost.Where(f => f < float.MaxValue).ToArray();
            Array.Sort(finite);
            // The median of the measured costs, at least 1, scales the weights; with no measured
            // cost it is 1.
            var spread = finite.Length > 0 ? Math.Max(1f, finite[finite.Length / 2]) : 1f;

            // The blends are gathered apart first, so that none of them reads what another has already written.
            var values = new float[Count * C];
            Parallel.For(0, Count, s =>
            {
                var i = Index[s];
                var x = i % W;
                var y = i / W;
                Span<float> sum = stackalloc float[3];
                float votes = 0;
                for (var oy = -r; oy <= r; oy++)
                {
                    var sy = y - oy;
                    if ((uint)sy >= H) continue;
                    for (var ox = -r; ox <= r; ox++)
                    {
                        var sx = x - ox;
                        if ((uint)sx >= W) continue;
                        var p = _slot[sy * W + sx];
                        if (p < 0 || _match[p] < 0) continue;
                        var q = _match[p];
                        var cx = q % W + ox;
                        var cy = q / W + oy;
                        // Weights fall off with cost relative to the median: with spread 50, a
                        // cost of 50 weighs 0.61 and a cost of 200 weighs 0.14.
                        var vote = MathF.Exp(-Math.Min(_cost[p], 1e6f) / (2 * spread));
                        // Unmeasured costs are clamped to 1e6, whose weight comes out as zero;
                        // giving it 1e-12 keeps such matches counting, equally, where nothing
                        // better covers the pixel.
                        if (vote <= 0) vote = 1e-12f;
                        var at = (cy * W + cx) * C;
                        for (var z = 0; z < C; z++) sum[z] += vote * Image[at + z];
                        votes += vote;
                    }
                }
                if (votes > 0)
                {
                    for (var z = 0; z < C; z++) values[s * C + z] = sum[z] / votes;
                }
                else
                    for (var z = 0; z < C; z++) values[s * C + z] = Image[i * C + z];
            });
            // Written only after all blends are gathered.
            for (var s = 0; s < Count; s++)
                for (var z = 0; z < C; z++) Image[Index[s] * C + z] = values[s * C + z];
        }

        /// <summary>
        /// The four direct neighbours whose matches Search carries over.
        /// </summary>
        private static readonly (int X, int Y)[] Steps = [(-1, 0), (1, 0), (0, -1), (0, 1)];
    }
}
