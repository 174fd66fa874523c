using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ArchiveTools.Shared.Processing;

/// <summary>
/// One region of a selection: its rings, how it combines with the regions before it, whether its
/// edges are antialiased and how far they are feathered.
/// </summary>
public readonly record struct SelectionShape(
    [property: JsonConverter(typeof(RingsConverter))]
    IReadOnlyList<IReadOnlyList<NormPoint>> Rings,
    SelectionOp Op,
    bool Antialias,
    double Feather)
{
    /// <summary>This shape with every point of its rings passed through <paramref name="map"/>.</summary>
    public SelectionShape Mapped(System.Func<NormPoint, NormPoint> map) => this with
    {
        Rings = Rings.Select(ring => (IReadOnlyList<NormPoint>)ring.Select(map).ToList()).ToList(),
    };
}

/// <summary>A ring as one string of space separated points, since JSON has no tuples.</summary>
public sealed class RingsConverter : JsonConverter<IReadOnlyList<IReadOnlyList<NormPoint>>>
{
    public override IReadOnlyList<IReadOnlyList<NormPoint>> Read(
        ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        var rings = new List<IReadOnlyList<NormPoint>>();
        if (reader.TokenType != JsonTokenType.StartArray)
            throw new JsonException("Rings are an array");
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            var points = new List<NormPoint>();
            // A null string gives an empty ring.
            foreach (var pair in (reader.GetString() ?? "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
            {
                int comma = pair.IndexOf(',');
                points.Add(new NormPoint(
                    double.Parse(pair.AsSpan(0, comma), System.Globalization.CultureInfo.InvariantCulture),
                    double.Parse(pair.AsSpan(comma + 1), System.Globalization.CultureInfo.InvariantCulture)));
            }
            rings.Add(points);
        }
        return rings;
    }

    public override void Write(
        Utf8JsonWriter writer, IReadOnlyList<IReadOnlyList<NormPoint>> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        var text = new System.Text.StringBuilder();
        foreach (var ring in value)
        {
            text.Clear();
            foreach (var point in ring)
            {
                if (text.Length > 0) text.Append(' ');
                // Six decimals in the invariant culture, so the comma between X and Y is never
                // taken for a decimal comma.
                text.Append(System.Math.Round(point.X, 6).ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(System.Math.Round(point.Y, 6).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            writer.WriteStringValue(text.ToString());
        }
        writer.WriteEndArray();
    }
}

/// <summary>
/// A selection's regions, as coverage over the page pixels: one float per pixel, 1 inside. Rings are
/// filled by walking each scan row's edge crossings and summing their directions; an antialiased one
/// is the same walk run over each row in eight strips, the share of a pixel's strips a ring covers
/// the share it lies in.
/// </summary>
public static class RegionCoverage
{
    public static float[] Everywhere(IReadOnlyList<SelectionShape> shapes, int w, int h, double scale = 1)
    {
        var everything = new float[w * h];
        var (part, left, top, width, rows) = Of(shapes, w, h, scale);
        for (int y = 0; y < rows; y++)
            System.Array.Copy(part, y * width, everything, (top + y) * w + left, width);
        return everything;
    }

    /// <summary>
    /// The pixels a selection's regions reach, the area they fit in and the coverage over it as its own
    /// short buffer. <paramref name="scale"/> is the page's content scale, the pixels in one drawing
    /// unit, and sizes the feather.
    /// </summary>
    public static (float[] part, int left, int top, int width, int height) Of(
        IReadOnlyList<SelectionShape> shapes, int w, int h, double scale = 1)
    {
        if (shapes.Count == 0 || w <= 0 || h <= 0)
            return (System.Array.Empty<float>(), 0, 0, 0, 0);

        int left = int.MaxValue, top = int.MaxValue, right = int.MinValue, bottom = int.MinValue;
        foreach (var shape in shapes)
        {
            // Only Add can raise coverage above zero, so only Add shapes set the area. With no Add
            // shape, the bounds stay inverted and the result is empty.
            if (shape.Op != SelectionOp.Add) continue;
            int reach = Reach(shape.Feather * scale);
            foreach (var ring in shape.Rings)
                foreach (var point in ring)
                {
                    // The feather's reach plus one pixel keeps blurred and antialiased edges
                    // inside the area.
                    left = System.Math.Min(left, (int)System.Math.Floor(point.X * w) - reach - 1);
                    top = System.Math.Min(top, (int)System.Math.Floor(point.Y * h) - reach - 1);
                    right = System.Math.Max(right, (int)System.Math.Ceiling(point.X * w) + reach + 1);
                    bottom = System.Math.Max(bottom, (int)System.Math.Ceiling(point.Y * h) + reach + 1);
                }
        }
        left = System.Math.Max(0, left); top = System.Math.Max(0, top);
        right = System.Math.Min(w, right); bottom = System.Math.Min(h, bottom);
        // The regions lie wholly off the page.
        if (right <= left || bottom <= top)
            return (System.Array.Empty<float>(), 0, 0, 0, 0);

        int width = right - left, height = bottom - top;
        var everything = new float[width * height];
        float[]? part = null;
        foreach (var shape in shapes)
        {
            // Rings are moved into the area's own pixel coordinates.
            var rings = shape.Rings.Select(r => r.Select(p =>
                (x: p.X * w - left, y: p.Y * h - top)).ToList()).ToList();
            // One scratch buffer serves every shape and is cleared before each.
            part ??= new float[everything.Length];
            System.Array.Clear(part);
            Rasterize(rings, shape.Antialias, part, width, height);
            // Each shape is feathered on its own, before it is combined.
            if (shape.Feather * scale > 0) Feather(part, width, height, shape.Feather * scale);
            switch (shape.Op)
            {
                case SelectionOp.Add:
                    // Union takes the larger coverage, so a later Add can restore what an earlier
                    // Subtract removed.
                    for (int i = 0; i < everything.Length; i++) everything[i] = System.Math.Max(everything[i], part[i]);
                    break;
                case SelectionOp.Subtract:
                    // Subtract keeps at most what the shape leaves uncovered.
                    for (int i = 0; i < everything.Length; i++) everything[i] = System.Math.Min(everything[i], 1 - part[i]);
                    break;
                default:
                    // Any other op intersects.
                    for (int i = 0; i < everything.Length; i++) everything[i] = System.Math.Min(everything[i], part[i]);
                    break;
            }
        }
        return (everything, left, top, width, height);
    }

    /// <summary>The pixels a blur radius reaches past its border: three widths of its gaussian's spread, plus one to turn the border.</summary>
    private static int Reach(double radius) => radius <= 0 ? 0 : (int)System.Math.Ceiling(3 * Sigma(radius)) + 1;

    /// <summary>The gaussian a radius's feather is drawn with.</summary>
    private static double Sigma(double radius) => radius / 3.5;

    /// <summary>Ring fill under the non-zero rule: each interval of a scan row is covered when the
    /// directions of the edges crossed so far sum to non-zero. Without antialiasing each interval
    /// marks the pixel centres inside it, finished with the same prefix sums.</summary>
    private static void Rasterize(IReadOnlyList<IReadOnlyList<(double x, double y)>> rings,
        bool antialias, float[] target, int width, int height)
    {
        var edges = new List<Edge>();
        foreach (var ring in rings)
            for (int i = 0; i < ring.Count; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Count];
                // A horizontal edge never crosses a scan line and would divide by zero in the
                // slope.
                if (a.y == b.y) continue;
                // Every edge is stored running downward, with Direction recording whether it was
                // flipped. The slope dx/dy is unchanged by the flip, and X0 belongs to the upper
                // end.
                var ((x0, y0), (_, y1), dir) = a.y < b.y ? (a, b, 1) : (b, a, -1);
                edges.Add(new Edge(x0, y0, y1, (b.x - a.x) / (b.y - a.y), dir));
            }
        if (edges.Count == 0) return;
        // Sorting by the top end lets each band stop at the first edge that starts below it.
        edges.Sort((p, q) => p.Y0.CompareTo(q.Y0));

        int rows = antialias ? Rows : 1;
        // Each band of 32 rows writes only its own rows of target and has its own buffers, so
        // bands can run in parallel.
        System.Threading.Tasks.Parallel.For(0, (height + 31) / 32, band =>
        {
            int from = band * 32, to = System.Math.Min(height, from + 32);
            var live = new List<Edge>();
            foreach (var edge in edges)
            {
                if (edge.Y0 >= to) break;
                // An edge that starts above the band still belongs to it if it reaches down into
                // it.
                if (edge.Y1 > from) live.Add(edge);
            }
            if (live.Count == 0) return;
            // run holds a slot past the row, so a span ending at the right border can still close.
            var part = new float[width + 1];
            var run = new float[width + 2];
            var crossings = new List<(double x, int dir)>();
            for (int y = from; y < to; y++)
            {
                System.Array.Clear(part);
                System.Array.Clear(run);
                for (int strip = 0; strip < rows; strip++)
                {
                    // Without antialiasing the row is sampled once, at its centre. Each of the
                    // eight strips is sampled at its own centre, from y + 1/16 upward.
                    double line = y + (antialias ? (strip + 0.5) / rows : 0.5);
                    crossings.Clear();
                    foreach (var edge in live)
                        if (edge.Y0 <= line && line < edge.Y1)
                            crossings.Add((edge.X0 + (line - edge.Y0) * edge.Slope, edge.Direction));
                    // Fewer than two crossings cannot bound an interval.
                    if (crossings.Count < 2)
                        continue;
                    crossings.Sort((p, q) => p.x.CompareTo(q.x));
                    int winding = 0;
                    for (int i = 0; i + 1 < crossings.Count; i++)
                    {
                        winding += crossings[i].dir;
                        // Under the non-zero rule, an interval where the directions cancel is
                        // outside.
                        if (winding == 0) continue;
                        if (antialias) Span(part, run, width, crossings[i].x, crossings[i + 1].x, 1f / rows);
                        else Centres(run, width, crossings[i].x, crossings[i + 1].x);
                    }
                }
                float swept = 0;
                int offset = y * width;
                for (int x = 0; x < width; x++)
                {
                    swept += run[x];
                    // The eight 1/8 shares are float sums and can stray just past 0 or 1.
                    target[offset + x] = System.Math.Clamp(part[x] + swept, 0f, 1f);
                }
            }
        });
    }

    private readonly record struct Edge(double X0, double Y0, double Y1, double Slope, int Direction);

    private static void Span(float[] part, float[] run, int width, double from, double to, float weight)
    {
        from = System.Math.Max(0, from);
        to = System.Math.Min(width, to);
        if (to <= from) return;
        int a = (int)from, b = (int)to;
        // The whole span lies inside one pixel, so that pixel gets only the covered fraction of
        // its width, times the strip's weight.
        if (a == b) { part[a] += (float)(to - from) * weight; return; }
        part[a] += (float)(a + 1 - from) * weight;
        // run is a difference array that the row loop turns into a prefix sum. Adding at a+1 and
        // removing at b gives full weight to pixels a+1 through b-1. For example, from 2.25 to 5.5
        // at weight 1/8 puts 0.75/8 on pixel 2, 1/8 on pixels 3 and 4, and 0.5/8 on pixel 5.
        run[a + 1] += weight;
        run[b] -= weight;
        if (b < width) part[b] += (float)(to - b) * weight;
    }

    /// <summary>A span collapsed to the pixel centres inside it.</summary>
    private static void Centres(float[] run, int width, double from, double to)
    {
        // Pixel x has its centre at x + 0.5, and a centre counts when it lies in [from, to). For
        // example, from 2.5 to 5.5 marks pixels 2, 3 and 4.
        int a = System.Math.Max(0, (int)System.Math.Ceiling(from - 0.5));
        int b = System.Math.Min(width, (int)System.Math.Ceiling(to - 0.5));
        if (b <= a) return;
        run[a] += 1;
        run[b] -= 1;
    }

    /// <summary>The strips an antialiased scan row is sampled in.</summary>
    private const int Rows = 8;

    /// <summary>The same gaussian a pixel image would take at the same radius, truncated at three spreads.</summary>
    private static void Feather(float[] mask, int width, int height, double radius)
    {
        double sigma = Sigma(radius);
        // At such a small spread the side taps weigh next to nothing.
        if (sigma < 0.05) return;
        int reach = (int)System.Math.Ceiling(3 * sigma);
        var kernel = new float[2 * reach + 1];
        double total = 0;
        for (int i = -reach; i <= reach; i++)
        {
            double weight = System.Math.Exp(-i * i / (2 * sigma * sigma));
            kernel[i + reach] = (float)weight;
            total += weight;
        }
        // Normalising keeps a flat area at its value after the blur.
        for (int i = 0; i < kernel.Length; i++) kernel[i] /= (float)total;

        // The blur is separable. Rows are blurred into across, then columns are blurred from
        // across back into mask, so mask is never read while it is being written.
        var across = new float[mask.Length];
        System.Threading.Tasks.Parallel.For(0, height, y =>
        {
            int row = y * width;
            for (int x = 0; x < width; x++)
            {
                float sum = 0;
                int first = System.Math.Max(-reach, -x), last = System.Math.Min(reach, width - 1 - x);
                for (int i = first; i <= last; i++)
                    sum += mask[row + x + i] * kernel[i + reach];
                across[row + x] = sum;
            }
        });
        System.Threading.Tasks.Parallel.For(0, height, y =>
        {
            int row = y * width;
            int first = System.Math.Max(-reach, -y), last = System.Math.Min(reach, height - 1 - y);
            for (int x = 0; x < width; x++) mask[row + x] = 0;
            for (int i = first; i <= last; i++)
            {
                float weight = kernel[i + reach];
                int source = (y + i) * width;
                for (int x = 0; x < width; x++)
                    mask[row + x] += across[source + x] * weight;
            }
        });
    }

    /// <summary>
    /// The colour a coverage region is filled with, laid into the page pixels under it. On a bilevel
    /// page the colour becomes black or white; with <paramref name="snap"/> the colour is taken from
    /// <see cref="ColourSnap.Paint"/>, the coverage is cut to hard edges and each painted pixel is
    /// snapped. Reports the band it touched. With <paramref name="clears"/> the region removes alpha
    /// instead, by the amount its opacity lets through.
    /// </summary>
    public static (int left, int top, int width, int height) Lay(
        byte[] pixels, int stride, (float[] part, int left, int top, int width, int height) region,
        Imaging.Bgr colour, double opacity,
        bool bilevel, bool gray, ColourSnap? snap = null, byte[]? alpha = null, bool clears = false)
    {
        // Clearing works on alpha alone, so there is nothing to do without it.
        if (clears && alpha is null) return (0, 0, 0, 0);
        var (cover, left, top, width, height) = region;
        if (width == 0 || height == 0) return (0, 0, 0, 0);
        var tone = gray ? new Imaging.Bgr(colour.Gray, colour.Gray, colour.Gray) : colour;
        byte level = (byte)(tone.Gray < 128 ? 0 : 255);
        // Bilevel takes precedence over snap. Without either, the tone is used as is.
        var paint = bilevel ? new Imaging.Bgr(level, level, level) : snap?.Paint(tone) ?? tone;
        float amount = (float)System.Math.Clamp(opacity, 0, 1);
        System.Threading.Tasks.Parallel.For(0, height, y =>
        {
            for (int x = 0; x < width; x++)
            {
            float shade = cover[y * width + x];
            // Snapping needs hard edges, so coverage is cut at the halfway shade.
            if (snap is not null) shade = shade >= .5f ? 1 : 0;
            float strength = shade * amount;
            if (strength <= 0)
                continue;
            if (bilevel)
            {
                // A bilevel page reads every pixel as above or below the halfway shade.
                if (strength < .5f)
                    continue;
                strength = 1;
            }
            int at = (top + y) * stride + (left + x) * 3;
            // alpha holds one byte per pixel, with a row length of stride / 3.
            int tile = (top + y) * (stride / 3) + left + x;
            if (clears)
            {
                alpha![tile] = PenCoverage.Mix(alpha[tile], 0, strength);
            }
            else
            {
                pixels[at] = PenCoverage.Mix(pixels[at], paint.B, strength);
                pixels[at + 1] = PenCoverage.Mix(pixels[at + 1], paint.G, strength);
                pixels[at + 2] = PenCoverage.Mix(pixels[at + 2], paint.R, strength);
                // Painting raises alpha toward opaque by the same strength.
                if (alpha is not null) alpha[tile] = PenCoverage.Mix(alpha[tile], 255, strength);
                if (snap is not null) RetouchPainting.Snap(pixels, at, 3, snap);
                }
            }
        });
        return (left, top, width, height);
    }
}
