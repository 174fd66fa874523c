using System;
using System.Collections.Generic;
using System.Linq;

namespace ArchiveTools.Shared.Processing;

/// How covered each pixel of a dragged pen is, as an anti-aliased coverage mask: the union of a round pen pressed at every point of the path, edged
/// at `radius`, and soft between the hard middle that `hardness` keeps and that edge.
public static class PenCoverage
{
    /// The mask and its `[X, Y, Width, Height]` bounds, in image pixels; an empty mask when the pen reaches nothing of it.
    public static (float[] Mask, int X, int Y, int Width, int Height) Of (List<(double, double)> path, double radius, double hardness, int w, int h)
    {
        // An empty path throws here, since Min has nothing to take; the box is the path's reach
        // padded by the radius and clipped to the image.
        int x = Math.Max(0, (int) Math.Floor(path.Min(p => p.Item1) - radius));
        int y = Math.Max(0, (int) Math.Floor(path.Min(p => p.Item2) - radius));
        // The extra pixel keeps the one under the rounded-up edge; right and bottom are exclusive
        // bounds.
        int right = Math.Min(w, (int) Math.Ceiling(path.Max(p => p.Item1) + radius) + 1);
        int bottom = Math.Min(h, (int) Math.Ceiling(path.Max(p => p.Item2) + radius) + 1);
        // The pen reaches no part of the image.
        if (right <= x || bottom <= y) return ([], 0, 0, 0, 0);

        int width = right - x, height = bottom - y;
        var mask = new float[width * height];
        // The hair of widening on the limit and narrowing on the full core sends pixels near
        // either edge to the exact distance below. For example, radius 10 and hardness 0.5 give a
        // soft of 5.
        double soft = radius * hardness, limit = radius * radius * 1.000000001d, full = soft * soft * 0.999999999d;

        // Segment by segment rather than every pixel against the whole path: each segment only tests the pixels within its own reach.
        var legs = path.Count == 1 ? [(path[0], path[0])] : path.Zip(path.Skip(1)).ToList();
        foreach (var ((ax, ay), (bx, by)) in legs)
        {
            int p = Math.Max(x, (int) Math.Floor(Math.Min(ax, bx) - radius));
            int q = Math.Max(y, (int) Math.Floor(Math.Min(ay, by) - radius));
            int r = Math.Min(right, (int) Math.Ceiling(Math.Max(ax, bx) + radius) + 1);
            int top = Math.Min(bottom, (int) Math.Ceiling(Math.Max(ay, by) + radius) + 1);
            double dx = bx - ax, dy = by - ay, length = dx * dx + dy * dy;
            for (int ty = q; ty < top; ty++)
            {
                // Minus x, so that adding an image column tx gives the mask index.
                int row = (ty - y) * width - x;
                double py = ty + 0.5d;
                for (int tx = p; tx < r; tx++)
                {
                    int at = row + tx;
                    // An earlier segment already covered this pixel fully, and nothing can raise
                    // it further.
                    if (mask[at] >= 1f) continue;

                    double px = tx + 0.5d;
                    // The nearest point of the segment, clamped to its ends; a one-point path
                    // measures from that point.
                    double t = length > 0d ? Math.Clamp(((px - ax) * dx + (py - ay) * dy) / length, 0d, 1d) : 0d;
                    double ox = px - (ax + t * dx), oy = py - (ay + t * dy), d2 = ox * ox + oy * oy;
                    if (d2 >= limit) continue;

                    float value;
                    if (d2 <= full) value = 1f;
                    else
                    {
                        double d = Math.Sqrt(Math.Pow(ox, 2) + Math.Pow(oy, 2));
                        // The edge falls off linearly: radius 10, soft 5 and d 7.5 give 0.5.
                        value = d <= soft ? 1f : d >= radius ? 0f : (float) ((radius - d) / (radius - soft));
                    }
                    // The maximum, not a sum, so the pixel where two segments meet is not laid
                    // twice.
                    if (value > mask[at]) mask[at] = value;
                }
            }
        }
        return (mask, x, y, width, height);
    }

    /// `value` laid over `under` by how covered the pixel is.
    public static byte Mix (byte under, byte value, float covered) =>
        covered >= 1f ? value : (byte) Math.Round(value * covered + under * (1f - covered));
}
