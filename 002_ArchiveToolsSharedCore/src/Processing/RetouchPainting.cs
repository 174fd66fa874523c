using System;
using System.Collections.Generic;
using System.Linq;
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// The painting every tool makes, shared by the live page and the preview, so that replaying the strokes lays down what the page itself did.
public static class RetouchPainting
{
    /// Lays down `strokes`, in the order they were made, confined to `within` where that is known.
    public static void Paint (Raster image, IReadOnlyList<RetouchStroke> strokes, bool bilevel = false, bool[]? pictures = null, bool smooth = true, bool[]? within = null, bool gray = false, bool inverted = false, byte[]? alpha = null, ColourSnap? snap = null, bool[]? painted = null)
    {
        // No strokes means the image is left as it is.
        if (strokes == null || strokes.Count <= 0) return;

        int w = image.Width, h = image.Height, channels = image.Channels;
        var pixels = image.Pixels;
        foreach (var stroke in strokes)
        {
            // The fill is a click rather than a drag: its region is flooded instead.
            if (stroke.Tool == RetouchTool.Fill) { PaintFill (image, stroke, bilevel, pictures, smooth, within, gray, inverted, snap, painted, alpha); continue; }

            if (stroke.Points.Count == 0 || stroke.Opacity <= 0) continue;

            bool clearing = stroke.Clearing;
            if (clearing && alpha == null) continue; // clearing needs an alpha channel

            // A showing stroke on a page with alpha also makes what it paints opaque; a clearing
            // stroke never does.
            bool hidden = stroke.Shows && alpha != null && !clearing;
            // Sizes are recorded at the stroke's DPI. A stroke made at 150 on a 300 DPI image is
            // drawn twice as big.
            double scale = stroke.Dpi > 0 && image.Dpi > 0 ? image.Dpi / stroke.Dpi : 1;
            // Never under half a pixel, so the smallest pen still covers one.
            double radius = Math.Max (.5, stroke.Size * scale / 2);

            // Every pixel the pen touches is worked out in one pass before anything is moved: overlapping
            // dabs of a translucent or soft-edged pen share pixels, and laying each dab straight off would lay the overlaps over themselves.
            var path = stroke.Points.Select (p => (p.X * w, p.Y * h)).ToList();
            (var cover, int cx, int cy, int cw, int ch) = PenCoverage.Of (path, radius, Math.Clamp (stroke.Hardness, 0, 1), w, h);
            // The pen lies wholly off the image.
            if (cw == 0 || ch == 0) continue;

            // A stroke with a region only lays where that region covers.
            if (stroke.Region is { Count: > 0 } confinement)
            {
                (float[] reach, int rx, int ry, int rw, int rh) = RegionCoverage.Of (confinement, w, h, scale);
                for (int y = 0; y < ch; y++) for (int x = 0; x < cw; x++)
                {
                    // The region's mask has its own origin; pen pixels outside it get no coverage.
                    int tx = cx + x - rx, ty = cy + y - ry;
                    cover[y * cw + x] *= tx >= 0 && ty >= 0 && tx < rw && ty < rh ? reach[ty * rw + tx] : 0;
                }
            }

            // With a snap, coverage is all or nothing.
            if (snap != null) { for (int at = 0; at < cover.Length; at++) cover[at] = cover[at] >= .5f ? 1f : 0f; }

            bool transplanted = stroke.Tool is RetouchTool.Clone or RetouchTool.Heal;
            // Clone or Heal without a source does nothing.
            if (transplanted && stroke.Source == null) continue;
            var source = stroke.Source.GetValueOrDefault();

            // Clone and Heal copy from the image as it was before this stroke, offset from the stroke's start to its source.
            int dx = transplanted ? (int) Math.Round (source.X * w - path[0].Item1) : 0;
            int dy = transplanted ? (int) Math.Round (source.Y * h - path[0].Item2) : 0;
            // The copy is the source, so pixels this stroke has already changed are never read
            // back when source and target overlap.
            byte[]? before = transplanted ? (byte[]) pixels.Clone() : null;
            // The alpha is copied only when the stroke also lays alpha.
            byte[]? beforeAlpha = transplanted && hidden ? (byte[]) alpha!.Clone() : null;

            if (stroke.Tool == RetouchTool.Heal)
            {
                // The row stride is w * channels bytes.
                Healing.Apply (pixels, before!, w, h, w * channels, channels, cover, cx, cy, cw, ch, dx, dy,
                    (float) Math.Clamp (stroke.Opacity, 0, 1), within, bilevel, pictures, smooth);

                if (beforeAlpha != null)
                    for (int y = 0; y < ch; y++) for (int x = 0; x < cw; x++)
                    {
                        float covered = cover[y * cw + x] * (float) Math.Clamp (stroke.Opacity, 0, 1);
                        int tx = cx + x, ty = cy + y;
                        int sx = tx + dx, sy = ty + dy;
                        // A pixel whose source falls off the image is left unchanged.
                        if (covered > 0 && sx >= 0 && sy >= 0 && sx < w && sy < h)
                        {
                            if (within == null || within[ty * w + tx]) alpha![ty * w + tx] = PenCoverage.Mix (alpha[ty * w + tx], beforeAlpha[sy * w + sx], covered);
                        }
                    }

                // The healed pixels are settled on the snap's colours afterwards.
                if (snap != null)
                    for (int y = 0; y < ch; y++) for (int x = 0; x < cw; x++) if (cover[y * cw + x] > 0 && (within == null || within[(cy + y) * w + cx + x])) Snap (pixels, ((cy + y) * w + cx + x) * channels, channels, snap);
            }
            else
            {
                var colour = gray ? new Bgr (stroke.Colour.Gray, stroke.Colour.Gray, stroke.Colour.Gray) : stroke.Colour;
                if (snap != null) colour = snap.Paint (colour);
                byte shade = (byte) (colour.Gray < 128 ? 0 : 255);
                for (int y = 0; y < ch; y++) for (int x = 0; x < cw; x++)
                {
                    float covered = cover[y * cw + x] * (float) Math.Clamp (stroke.Opacity, 0, 1);
                    if (covered <= 0) continue;

                    int tx = cx + x, ty = cy + y, at = ty * w + tx;
                    if (within != null && !within[at]) continue;

                    // On a bilevel page and outside picture areas the pen lays solid black or white rather than grey.
                    bool hard = bilevel || pictures != null && !pictures[at];
                    // Coverage of 0.5 or more lays fully, and less lays nothing.
                    if (hard || !smooth) { if (covered < .5f) continue; covered = 1; }

                    // Clearing lowers only the alpha toward transparent; the colour stays.
                    if (clearing) { alpha![at] = PenCoverage.Mix (alpha[at], 0, covered); continue; }

                    if (before != null)
                    {
                        int sx = tx + dx, sy = ty + dy;
                        // The source is off the image, so this pixel is skipped.
                        if (sx < 0 || sy < 0 || sx >= w || sy >= h) continue;

                        int from = (sy * w + sx) * channels;
                        for (int c = 0; c < channels; c++) pixels[at * channels + c] = PenCoverage.Mix (pixels[at * channels + c], before[from + c], covered);
                        if (beforeAlpha != null) alpha![at] = PenCoverage.Mix (alpha[at], beforeAlpha[sy * w + sx], covered);
                        if (snap != null) Snap (pixels, at * channels, channels, snap);
                    }
                    else
                    {
                        Set (pixels, channels, at, hard ? new Bgr(shade, shade, shade) : colour, covered, inverted);
                        if (hidden) alpha![at] = PenCoverage.Mix (alpha[at], 255, covered);
                        // Only grey-capable pixels are marked as painted.
                        if (!hard && painted != null) painted[at] = true;
                        if (snap != null) Snap (pixels, at * channels, channels, snap);
                    }
                }
            }
        }
    }

    /// The bucket: the stroke's region laid with how covered each point is.
    static void PaintFill (Raster image, RetouchStroke stroke, bool bilevel, bool[]? pictures, bool smooth, bool[]? within, bool gray, bool inverted, ColourSnap? snap, bool[]? painted, byte[]? alpha)
    {
        var region = stroke.Region;
        if (region == null || region.Count <= 0 || stroke.Opacity <= 0) return;

        // Clearing needs an alpha channel.
        if (stroke.Clearing && alpha == null) return;

        int w = image.Width, channels = image.Channels;
        var pixels = image.Pixels;
        double scale = stroke.Dpi > 0 && image.Dpi > 0 ? image.Dpi / stroke.Dpi : 1;
        (float[] cover, int x, int y, int rw, int rh) = RegionCoverage.Of (region, w, image.Height, scale);

        var colour = gray ? new Bgr (stroke.Colour.Gray, stroke.Colour.Gray, stroke.Colour.Gray) : stroke.Colour;
        if (snap != null) colour = snap.Paint (colour);
        byte shade = (byte) (colour.Gray < 128 ? 0 : 255);

        float opacity = (float) Math.Clamp (stroke.Opacity, 0, 1);
        for (int ty = 0; ty < rh; ty++) for (int tx = 0; tx < rw; tx++)
        {
            float covered = cover[ty * rw + tx];
            // The snap comes before opacity, as in Paint, so a snapped fill can still be
            // translucent.
            if (snap != null) covered = covered >= .5f ? 1f : 0f;
            covered *= opacity;
            if (covered <= 0) continue;

            // The region's origin is added back to give the image index.
            int at = (y + ty) * w + (x + tx);
            if (within != null && !within[at]) continue;

            bool hard = bilevel || pictures != null && !pictures[at];
            if (hard || !smooth) { if (covered < .5f) continue; covered = 1; }

            if (stroke.Clearing) { alpha![at] = PenCoverage.Mix (alpha[at], 0, covered); continue; }

            Set (pixels, channels, at, hard ? new Bgr(shade, shade, shade) : colour, covered, inverted);
            // The stroke is never clearing here, because that case continued above.
            if (stroke.Shows && alpha != null) alpha[at] = PenCoverage.Mix (alpha[at], 255, covered);
            if (!hard && painted != null) painted[at] = true;
            if (snap != null) Snap (pixels, at * channels, channels, snap);
        }
    }

    /// Settles the pixel at `at` on the colours `snap` allows, for a one-channel grey or a three-channel BGR image.
    public static void Snap (byte[] pixels, int at, int channels, ColourSnap snap)
    {
        if (channels == 1) { pixels[at] = snap.Of (new Bgr (pixels[at], pixels[at], pixels[at])).Gray; return; }
        var v = snap.Of (new Bgr (pixels[at], pixels[at + 1], pixels[at + 2]));
        pixels[at] = v.B; pixels[at + 1] = v.G; pixels[at + 2] = v.R;
    }

    /// `colour` laid over a pixel's channels, at `channels` of them, by how covered it is.
    public static void Set (byte[] pixels, int channels, int i, Bgr colour, float covered, bool inverted)
    {
        // Here i is a pixel index, not a byte offset, unlike at in Snap. Any count other than 1 is
        // taken as three channels.
        if (channels == 1)
        {
            pixels[i] = Blend (pixels[i], colour.Gray, covered, inverted);
            return;
        }
        pixels[i * 3] = Blend (pixels[i * 3], colour.B, covered, inverted);
        pixels[i * 3 + 1] = Blend (pixels[i * 3 + 1], colour.G, covered, inverted);
        pixels[i * 3 + 2] = Blend (pixels[i * 3 + 2], colour.R, covered, inverted);
    }

    static byte Blend (byte under, byte value, float covered, bool inverted)
    {
        var laid = Turned (value, inverted);
        // For example, laid 200 over 100 at 0.25 gives 125.
        return covered >= 1 ? laid : (byte) Math.Round (laid * covered + under * (1 - covered));
    }

    /// <summary>
    /// The inverted value is what is laid, so a page stored inverted shows the colour asked for.
    /// </summary>
    static byte Turned (byte value, bool inverted) => inverted ? (byte) (255 - value) : value;
}
