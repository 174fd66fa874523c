namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>Finds the colour the background of a page is printed in.</summary>
/// <remarks>
/// The ink is sorted out first by how dark it is, with Otsu's cut over the region, and the colour the rest
/// occurs in most is taken as the background.
/// </remarks>
public static class BackgroundColour
{
    /// <summary>The colour the background consists of, in the region given.</summary>
    /// <remarks>The region is clamped to the picture and is at least one pixel.</remarks>
    public static Bgr Dominant(Raster image, int x, int y, int width, int height)
    {
        var left = Math.Clamp(x, 0, image.Width - 1);
        var top = Math.Clamp(y, 0, image.Height - 1);
        // The lower bound of left + 1 keeps at least one column even when width is zero or
        // negative. Bottom does the same for rows.
        var right = Math.Clamp(x + width, left + 1, image.Width);
        var bottom = Math.Clamp(y + height, top + 1, image.Height);
        return Dominant(image, (col, row) => col >= left && col < right && row >= top && row < bottom);
    }

    /// <summary>The colour most of the paper-bright pixels inside the region have.</summary>
    /// <remarks>The whole picture is looked at when nothing is inside the region.</remarks>
    public static Bgr Dominant(Raster image, Func<int, int, bool> inside, bool negative = false)
    {
        var gray = image.GrayPixels();
        // This records which pixels the region holds, so the second pass need not call the
        // predicate again.
        var in_region = new bool[gray.Length];
        var histogram = new int[256];
        var has_region = false;
        for (var y = 0; y < image.Height; y++)
        for (var x = 0; x < image.Width; x++)
            if (inside(x, y))
            {
                var index = y * image.Width + x;
                in_region[index] = true;
                has_region = true;
                // With negative set, every level is flipped. The paper then reads bright either
                // way, and the same Otsu cut applies.
                histogram[Level(gray[index], negative)]++;
            }

        // An empty region falls back to the whole picture, so the histogram is never empty while
        // the picture has pixels.
        if (!has_region)
        {
            Array.Fill(in_region, true);
            foreach (var value in gray)
                histogram[Level(value, negative)]++;
        }

        // the darkest level that still counts as background
        var ink = Binarize.OtsuThreshold(histogram);

        var rs = new int[256];
        var gs = new int[256];
        var bs = new int[256];
        var channels = image.Channels;
        for (var i = 0; i < gray.Length; i++)
        {
            // Only pixels at or above the cut count as paper, compared in the same flipped levels
            // the histogram was built in.
            if (!in_region[i] || Level(gray[i], negative) < ink)
                continue;
            // Pixels are interleaved, with channels bytes to each.
            var p = i * channels;
            if (channels == 1)
                rs[Level(image.Pixels[p], negative)]++;
            else
            {
                rs[Level(image.Pixels[p], negative)]++;
                gs[Level(image.Pixels[p + 1], negative)]++;
                bs[Level(image.Pixels[p + 2], negative)]++;
            }
        }

        if (channels == 1)
        {
            // Level is its own inverse, so this turns the level found back into the picture's own
            // value.
            var level = Level(DominantLevel(rs), negative);
            return new Bgr(level, level, level);
        }

        return new Bgr(Level(DominantLevel(rs), negative), Level(DominantLevel(gs), negative), Level(DominantLevel(bs), negative));
    }

    private static byte Level(byte value, bool negative) => negative ? (byte)(255 - value) : value;

    /// <summary>The level at which the 10-level wide run a histogram is thickest through reaches half its count.</summary>
    public static byte DominantLevel(int[] histogram)
    {
        var cumulative = new int[256];
        cumulative[0] = histogram[0];
        for (var i = 1; i < 256; i++)
            cumulative[i] = histogram[i] + cumulative[i - 1];

        var best = 0;
        var best_value = cumulative[9]; // the sum of the first ten, with nothing read at minus one
        // Windows start at 0 to 246 and cover ten levels each. On a tie the lowest window wins,
        // because the test is strict.
        for (var middle = 1; middle + 9 <= 255; middle++)
        {
            var value = cumulative[middle + 10 - 1] - cumulative[middle - 1];
            if (value > best_value)
            {
                best_value = value;
                best = middle;
            }
        }

        // Example: window 100 to 109 holds 6 at 102, 4 at 103 and 10 further up, 20 in all. The
        // running count reaches 10 at 103, so 103 is returned. An all-zero histogram returns 0.
        var index = 0;
        for (var counted = best; counted < best + 10; counted++)
        {
            index += histogram[counted];
            if (index >= best_value / 2)
                return (byte)counted;
        }

        return (byte)(best + 10 - 1);
    }
}
