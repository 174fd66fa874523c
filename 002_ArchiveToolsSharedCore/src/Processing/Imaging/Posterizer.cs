namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>
/// Collapses a noisy scan's many near-identical colours down to a handful, optionally
/// stretching the page's tones and forcing near-black and near-white colours to pure ones.
/// </summary>
/// <remarks>
/// Colours are grouped by their levelled channels, and every colour of a group takes the most
/// frequent colour of that group.
/// </remarks>
public static class Posterizer
{
    /// <summary>Posterize and normalize <paramref name="image"/>'s colours in place.</summary>
    public static void Apply(
        Raster image, int level, bool normalize, bool forceBlackAndWhite,
        int normalizeBlackLevel = 0, int normalizeWhiteLevel = 255) => Apply(
        image, Plan(image, level, normalize, forceBlackAndWhite, normalizeBlackLevel, normalizeWhiteLevel));

    /// <summary>
    /// The colour every colour on <paramref name="image"/> is to be replaced with, worked out
    /// before a pixel is touched; <c>null</c> where nothing is to change.
    /// </summary>
    public static IReadOnlyDictionary<int, int>? Plan(
        Raster image, int level, bool normalize, bool forceBlackAndWhite,
        int normalizeBlackLevel = 0, int normalizeWhiteLevel = 255)
    {
        // The level is held to 2..255. Level 255 with neither option set is the no-op, and null
        // tells Apply to leave the page untouched.
        level = Math.Clamp(level, 2, 255);
        if (level == 255 && !normalize && !forceBlackAndWhite)
        {
            return null;
        }

        var wide = image.Width * image.Height;
        var frequency = new Dictionary<int, int>();
        for (var i = 0; i < wide; i++)
        {
            var key = Key(image, i);
            frequency[key] = frequency.GetValueOrDefault(key) + 1;
        }

        var normalized = NormalizePalette(frequency, wide, normalizeBlackLevel, normalizeWhiteLevel);

        // With level 4 the step is 63.75, so a channel value of 100 falls in bucket 1 and 200 in
        // bucket 3.
        var step = 255.0 / level;
        var groups = new Dictionary<int, List<int>>();
        // Walking the keys in order makes members[0] the lowest key, so equally frequent colours
        // always resolve the same way.
        foreach (var colour in frequency.Keys.Order())
        {
            var original = normalized[colour];
            var blue = (int)(((original >> 16) & 255) / step);
            var green = (int)(((original >> 8) & 255) / step);
            var red = (int)((original & 255) / step);
            var key = (blue << 16) | (red << 8) | green;
            if (!groups.TryGetValue(key, out var members))
            {
                groups[key] = members = [];
            }
            members.Add(colour);
        }

        var map = new Dictionary<int, int>();
        foreach (var members in groups.Values)
        {
            var chosen = members[0];
            foreach (var colour in members.Skip(1))
            {
                // The comparison is strict, so on a tie the lower key stays chosen.
                if (frequency[colour] > frequency[chosen])
                {
                    chosen = colour;
                }
            }
            if (forceBlackAndWhite)
            {
                if (normalize)
                {
                    // This puts pure black and white into the map as themselves even when the page
                    // never held them, so the lookups below return them unchanged.
                    normalized[0x000000] = 0x000000;
                    normalized[0xffffff] = 0xffffff;
                }
                chosen = BlackOrWhite(chosen, normalized.GetValueOrDefault(chosen, chosen));
            }

            // When forcing black and white, chosen may now be 0 or 0xffffff, and both map to
            // themselves.
            var target = normalize ? normalized.GetValueOrDefault(chosen, chosen) : chosen;
            foreach (var colour in members)
            {
                map[colour] = target;
            }
        }
        return map;
    }

    /// <summary>Repaint <paramref name="image"/>'s colours from <paramref name="map"/>, as planned.</summary>
    /// <param name="leaveOut">
    /// Pixels this map is not to touch, one entry per pixel; ignored where its length does not
    /// match the page.
    /// </param>
    public static void Apply(Raster image, IReadOnlyDictionary<int, int>? map, bool[]? leaveOut = null)
    {
        if (map is null)
        {
            return;
        }
        var channels = image.Channels;
        var pixels = image.Pixels;
        var wide = image.Width * image.Height;
        // A mask of the wrong length is dropped rather than rejected, and every pixel is then
        // repainted.
        if (leaveOut is not null && leaveOut.Length != wide)
        {
            leaveOut = null;
        }
        var colours = new HashSet<int>();
        for (var i = 0; i < wide; i++)
        {
            var key = Key(image, i);
            if ((leaveOut is not null && leaveOut[i])
                || !map.TryGetValue(key, out var replacement))
            {
                // Colours left alone still count toward the distinct total that decides the page's
                // kind.
                colours.Add(key);
                continue;
            }

            colours.Add(replacement);
            if (channels == 1)
            {
                // A gray key carries its value in all three bytes, so the low byte is enough.
                pixels[i] = (byte)(replacement & 0xff);
            }
            else
            {
                pixels[i * 3] = (byte)(replacement & 0xff);
                pixels[i * 3 + 1] = (byte)((replacement >> 8) & 0xff);
                pixels[i * 3 + 2] = (byte)((replacement >> 16) & 0xff);
            }
        }
        // A one-channel page is always Gray. A colour page with at most 256 distinct colours after
        // repainting becomes Palette.
        image.Kind = channels == 1 ? PixelKind.Gray
            : colours.Count <= 256 ? PixelKind.Palette
            : PixelKind.Colour;
    }

    /// <summary>A pixel's colour as a key: <c>r &lt;&lt; 16 | g &lt;&lt; 8 | b</c>, a gray one as its value in all three.</summary>
    private static int Key(Raster image, int i) => image.Channels == 1
        ? (image.Pixels[i] * 0x010101)
        : (image.Pixels[i * 3 + 2] << 16) | (image.Pixels[i * 3 + 1] << 8) | image.Pixels[i * 3];

    /// <summary>
    /// Stretch each channel so the tones that actually occur in the page span 0..255. Pure black
    /// is counted at <paramref name="blackLevel"/> and pure white at
    /// <paramref name="whiteLevel"/> when the range is being taken; the pure white and pure black
    /// the page already holds are left alone.
    /// </summary>
    private static Dictionary<int, int> NormalizePalette(
        Dictionary<int, int> stats, int pixelCount, int blackLevel, int whiteLevel)
    {
        var ccplus = new int[256];
        var cdplus = new int[256];
        var ceplus = new int[256];
        foreach (var (colour, count) in stats)
        {
            int b;
            int d;
            int f;
            if (colour == 0)
            {
                // Pure black and white are counted at the given levels instead of 0 and 255. With
                // the defaults, once frequent enough, they stretch the range to the full scale and
                // nothing moves.
                b = d = f = blackLevel;
            }
            else if (colour == 0xffffff)
            {
                b = d = f = whiteLevel;
            }
            else
            {
                b = (colour >> 16) & 255;
                d = (colour >> 8) & 255;
                f = colour & 255;
            }
            ccplus[b] += count;
            cdplus[d] += count;
            ceplus[f] += count;
        }

        const double threshold = 0.0005;
        var min = 255;
        var max = 0;
        void Count(int[] counts)
        {
            for (var i = 0; i < 256; i++)
            {
                // A shade counts only if at least 0.05% of pixels carry it, about 1 in 2000. All
                // three channels share one min and max.
                if (counts[i] / (double)pixelCount >= threshold)
                {
                    min = Math.Min(min, i);
                    max = Math.Max(max, i);
                }
            }
        }
        Count(ccplus);
        Count(cdplus);
        Count(ceplus);

        // With min 20 and max 230, a value of 125 gives 105 / 210 * 255 = 127.5, which rounds away
        // from zero to 128.
        int Stretch(int value) => Math.Clamp(
            (int)Math.Round((value - min) / (double)(max - min) * 255, MidpointRounding.AwayFromZero),
            0, 255);

        var map = new Dictionary<int, int>();
        foreach (var colour in stats.Keys)
        {
            // When no shade, or only one, passes the threshold, max <= min, and every colour keeps
            // its value.
            if (colour == 0 || colour == 0xffffff || max <= min)
            {
                map[colour] = colour;
                continue;
            }
            map[colour] = (Stretch((colour >> 16) & 255) << 16)
                | (Stretch((colour >> 8) & 255) << 8)
                | Stretch(colour & 255);
        }
        return map;
    }

    /// <summary>
    /// Swap a colour to black, white or itself. A colour whose stretched value is saturated
    /// enough stays what it was; otherwise a dark one becomes black, a light one white, and one
    /// in between stays.
    /// </summary>
    private static int BlackOrWhite(int colour, int normalized)
    {
        var r1 = (normalized >> 16) & 255;
        var g1 = (normalized >> 8) & 255;
        var b1 = normalized & 255;
        var max = Math.Max(r1, Math.Max(g1, b1));
        var min = Math.Min(r1, Math.Min(g1, b1));
        var gray = max / 255.0;
        var saturation = max == 0 ? 0 : (max - min) / (double)max;
        // The factor is 1 until the larger of saturation and brightness passes 0.28, then rises
        // linearly to 2 at 1.0.
        var factor = Math.Max(0, (Math.Max(saturation, gray) - 0.28) / 0.72) + 1.0;
        // Pure red has saturation 1, gray 1 and factor 2, so 1 >= 0.2 and it is kept. A dull
        // colour falls through to the luma test.
        if (saturation * gray >= 0.1 * factor)
        {
            return colour;
        }
        // The weights 11, 16 and 5 sum to 32. The shift binds looser than the additions, so the
        // whole sum is divided by 32, giving 0..255 before scaling to 0..1.
        var luma = ((r1 * 11) + (g1 * 16) + (b1 * 5) >> 5) / 255.0;
        if (luma <= 0.5)
        {
            return 0x000000;
        }
        return luma >= 0.8 ? 0xffffff : colour;
    }
}
