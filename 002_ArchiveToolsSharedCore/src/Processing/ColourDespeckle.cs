namespace ArchiveTools.Shared.Processing;

using ArchiveTools.Shared.Processing.Imaging;

/// <summary>
/// Removes tiny speckles of saved colour the quantiser left behind — a pixel or two
/// of a stray colour inside an area that is otherwise something else entirely,
/// which are invisible as colour but show at once against the greys around them.
/// </summary>
public static class ColourDespeckle
{
    /// <summary>
    /// The largest run of one colour it will remove, in pixels — set by how far the
    /// slider goes and, like every size the presentation owns, by the resolution.
    /// </summary>
    public static int Largest(double strength, double dpi)
        => (int)Math.Round((5 * strength + 2) * (dpi > 0 ? dpi : 300) / 300, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Returns the number of speckles removed. <paramref name="shows"/> is the
    /// same-sized mask of pixels actually painted; pixels outside it are neither
    /// changed nor counted as neighbours.
    /// </summary>
    public static int Apply(Raster image, double strength, double dpi, bool[]? shows = null)
    {
        // Strength zero or below turns the step off, and an image under two pixels in either
        // direction has no speckle with surroundings, so nothing is scanned.
        if (strength <= 0 || image.Width < 2 || image.Height < 2) return 0;

        int width = image.Width, height = image.Height;
        int channels = image.Channels;
        var px = image.Pixels;
        // One patch id, one stack slot and at most one member entry per pixel, so every buffer is
        // sized by this.
        int total = width * height;
        // Strength 1 at 600 dpi gives (5 + 2) × 600 / 300 = 14 pixels; strength 0.5 at an unknown
        // dpi (taken as 300) gives 4.5, rounded away from zero to 5.
        int largest = Largest(strength, dpi);

        // A mask of the wrong size is no mask: everything counts then.
        if (shows != null && shows.Length != total) shows = null;

        // Ids start at 1 through ++patches, so 0 never names a found patch.
        var patchOf = new int[total];            // 0 = unvisited; found patches, numbered after.
        var stack = new int[total];
        var members = new List<int>(largest + 1);
        var ring = new Dictionary<int, int>();   // colour surrounding the patch → its weight.

        // One colour per pixel; the pixel is the unit, every channel its own.
        int Key(int i) => channels == 1
            ? px[i]
            : px[i * channels] | px[i * channels + 1] << 8 | px[i * channels + 2] << 16;

        // A pixel nothing was painted on is none of this: a deliberate shape is not a
        // speckle, and the blank around it isn't a colour to be joined.
        bool Shown(int i) => shows == null || shows[i];

        int patches = 0, removed = 0;
        for (int start = 0; start < total; start++)
        {
            if (patchOf[start] != 0 || !Shown(start)) continue;

            // Each shown pixel left unvisited starts a new patch, so every shown pixel belongs to
            // exactly one patch.
            int id = ++patches, key = Key(start), size = 0, top = 0;
            void Join(int i)
            {
                // A pixel is marked when it is pushed, not when it is popped, so it enters the
                // stack at most once and the stack never outgrows the pixel count.
                if (patchOf[i] != 0 || !Shown(i) || Key(i) != key) return;
                patchOf[i] = id;
                stack[top++] = i;
            }
            void Count(int i)
            {
                // Pixels of earlier patches are counted too. Their colour is read live, so a
                // speckle already repainted counts here as its new colour.
                if (patchOf[i] == id || !Shown(i)) return;
                int c = Key(i);
                // The weight is the number of shared edges, so a neighbour touching two members
                // counts twice.
                ring[c] = ring.GetValueOrDefault(c) + 1;
            }

            // The whole patch is filled and counted; only its first pixels are kept.
            members.Clear();
            patchOf[start] = id;
            stack[top++] = start;
            while (top > 0)
            {
                int index = stack[--top];
                // The fill goes on past the limit so the whole patch is marked. Otherwise its
                // other pixels would start fresh, smaller patches and be taken for speckles.
                if (++size <= largest) members.Add(index);
                int x = index % width, y = index / width;
                if (x > 0) Join(index - 1);
                if (x < width - 1) Join(index + 1);
                if (y > 0) Join(index - width);
                if (y < height - 1) Join(index + width);
            }
            // An oversized patch stays marked and is never revisited.
            if (size > largest) continue;

            // The colour standing next to it; the one most neighbours have wins.
            ring.Clear();
            foreach (int index in members)
            {
                int x = index % width, y = index / width;
                if (x > 0) Count(index - 1);
                if (x < width - 1) Count(index + 1);
                if (y > 0) Count(index - width);
                if (y < height - 1) Count(index + width);
            }
            // No counted neighbour means the patch is bounded only by unshown pixels or the image
            // edge, so there is no colour to take.
            if (ring.Count == 0) continue;
            int best = 0, bestCount = -1;
            // Ties go to the lowest colour key, so the result does not depend on dictionary order.
            foreach (var (c, n) in ring)
                if (n > bestCount || n == bestCount && c < best) { best = c; bestCount = n; }

            // The speckle takes the colour around it.
            foreach (int index in members)
            {
                if (channels == 1)
                {
                    px[index] = (byte)best;
                    continue;
                }
                // The key is unpacked in the order Key packed it: channel 0 in the low byte,
                // channel 2 in the high.
                int p = index * channels;
                px[p] = (byte)best;
                px[p + 1] = (byte)(best >> 8);
                px[p + 2] = (byte)(best >> 16);
            }
            removed++;
        }

        return removed;
    }
}
