using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ArchiveTools.Shared.Processing.Imaging;

public static partial class Quantizer
{
    /// <summary>
    /// Five bits per channel gives 2^15 = 32768 histogram cells.
    /// </summary>
    private const int Bits = 5;

    // reduces the image to at most the given number of colours, dithering if asked
    public static void Apply(Raster image, int colours, bool dither)
    {
        // The count is held to 2..256, so a palette fits an 8-bit index.
        colours = Math.Clamp(colours, 2, 256);
        Bgr[] palette = image.IsGray ? GrayPalette(image, colours) : ColourPalette(image, colours);
        Map(image, palette, dither);
        image.Kind = PixelKind.Palette;
    }

    // the locked colours a picture can keep: each once, and on a grey picture only the greys
    private static List<Bgr> Keepable(Raster image, IReadOnlyList<Bgr>? locked) =>
        locked is null ? [] : locked.Where(c => !image.IsGray || (c.R == c.G && c.G == c.B)).Distinct().ToList();

    /// <summary>Quantises with some colours forced into the palette first.</summary>
    public static void Apply(Raster image, int colours, bool dither, IReadOnlyList<Bgr> locked)
    {
        var keep = Keepable(image, locked);
        if (keep.Count == 0)
        {
            Apply(image, colours, dither);
            return;
        }

        colours = Math.Clamp(colours, 2, 256);
        // With at least as many locked colours as slots, only the most used locked colours survive
        // and nothing else is derived.
        Bgr[] palette = keep.Count >= colours ? MostUsedOf(image, keep, colours) : WithLocked(image, colours, keep);

        Map(image, palette, dither);
        image.Kind = PixelKind.Palette;
    }

    // each locked colour comes with its own settings: the pixels its layer claims keep that
    // colour while the rest of the picture is reduced
    public static void Apply(Raster image, int colours, bool dither, IReadOnlyList<Bgr> locked,
                             IReadOnlyList<ColourLock> lockedAt)
    {
        if (lockedAt is null)
        {
            Apply(image, colours, dither, locked);
            return;
        }

        // pairs each locked colour with its settings, skipping repeats and, on a grey
        // image, anything that is not grey
        var pairs = new List<(Bgr Colour, ColourLock At)>();
        for (int i = 0; i < (locked?.Count ?? 0); i++)
        {
            var colour = locked![i];
            if ((!image.IsGray || (colour.R == colour.G && colour.G == colour.B))
                && pairs.All(l => l.Colour != colour))
            {
                // A lock without its own settings takes the overall colour count and dither flag.
                pairs.Add((colour, i < lockedAt.Count ? lockedAt[i] : new ColourLock(colours, dither)));
            }
        }
        if (pairs.Count == 0)
        {
            Apply(image, colours, dither);
            return;
        }

        int[] owner = Owners(image, pairs);
        // active = pairs.Count, so every layer counts as locked in the final reduction.
        Reduce(image, Math.Clamp(colours, 2, 256), dither, pairs, pairs.Count, owner);
        image.Kind = PixelKind.Palette;
    }

    // which layer's colour each pixel of the image belongs to, or -1 if none.
    // the owners of the last three images are kept, because saving one image writes several,
    // and each of them would otherwise pay for the same analysis all over again
    private static readonly List<(ulong Pixels, int Width, int Height, int Channels, string Key, sbyte[] Owners)> LastOwners = [];
    private static readonly object OwnersLock = new();

    private static int[] Owners(Raster image, List<(Bgr Colour, ColourLock At)> locks)
    {
        // The key covers every lock's colour and settings, so a cached map is reused only for an
        // identical lock list.
        string key = string.Join(";", locks.Select(l => $"{l.Colour.B},{l.Colour.G},{l.Colour.R},{l.At.Colours},{l.At.Dither}"));
        ulong hash = HashOf(image.Pixels);

        int[] owner = new int[image.Width * image.Height];
        lock (OwnersLock)
        {
            int cached = LastOwners.FindIndex(l => l.Pixels == hash && l.Width == image.Width
                && l.Height == image.Height && l.Channels == image.Channels && l.Key == key);
            if (cached >= 0)
            {
                var found = LastOwners[cached];
                // Moving the hit to the front keeps the list in most-recently-used order, so the
                // oldest entry is the one evicted.
                LastOwners.RemoveAt(cached);
                LastOwners.Insert(0, found);
                // The result is copied into a fresh array, so a caller changing it cannot alter
                // the cached map.
                for (int n = 0; n < owner.Length; n++)
                {
                    owner[n] = found.Owners[n];
                }
                return owner;
            }
        }

        Array.Fill(owner, -1);
        // Layers are handled in order. Each reduction sees only the earlier layers as locked
        // (active = k), and a pixel already owned is never taken by a later layer.
        for (int k = 0; k < locks.Count; k++)
        {
            var layer = image.Clone();
            var reduced = Reduce(layer, Math.Clamp(locks[k].At.Colours, 2, 256), locks[k].At.Dither, locks, k, owner);
            if (reduced.Length == 0)
            {
                continue;
            }
            // Pixels that show the reduced colour nearest this lock's colour become this layer's.
            var chosen = reduced.MinBy(s => Distance(s, locks[k].Colour));
            for (int index = 0; index < owner.Length; index++)
            {
                if (owner[index] < 0 && At(layer, index) == chosen)
                {
                    owner[index] = k;
                }
            }
        }
        // sbyte holds -1..127, so a larger lock list is computed but never cached.
        if (locks.Count <= 127)
        {
            var sbytes = new sbyte[owner.Length];
            for (int n = 0; n < owner.Length; n++)
            {
                sbytes[n] = (sbyte)owner[n];
            }
            lock (OwnersLock)
            {
                LastOwners.Insert(0, (hash, image.Width, image.Height, image.Channels, key, sbytes));
                // At most three entries are kept.
                if (LastOwners.Count > 3)
                {
                    LastOwners.RemoveAt(LastOwners.Count - 1);
                }
            }
        }
        return owner;
    }

    // an FNV-style hash of the pixels, read eight bytes at a time, with the leftover bytes
    // and the length folded in at the end
    private static ulong HashOf(byte[] pixels)
    {
        ulong hash = 14695981039346656037UL;
        // The pixels are read as whole 8-byte words in platform byte order, and the loop below
        // folds in the 0 to 7 bytes left over. For example, 30 bytes give 3 words and 6 tail
        // bytes.
        var words = MemoryMarshal.Cast<byte, ulong>(pixels.AsSpan());
        foreach (var word in words)
        {
            hash = (hash ^ word) * 1099511628211UL;
        }
        for (int i = words.Length * 8; i < pixels.Length; i++)
        {
            hash = (hash ^ pixels[i]) * 1099511628211UL;
        }
        return hash ^ (ulong)pixels.Length;
    }

    /// <summary>The colour at one pixel.</summary>
    private static Bgr At(Raster image, int index)
    {
        byte[] pixels = image.Pixels;
        return image.Channels != 1
            ? new Bgr(pixels[index * 3], pixels[index * 3 + 1], pixels[index * 3 + 2])
            : new Bgr(pixels[index], pixels[index], pixels[index]);
    }

    private static Bgr[] Reduce(Raster image, int colours, bool dither, List<(Bgr Colour, ColourLock At)> locks,
                                int active, int[] owner)
    {
        // Pixels per active layer. Owner values at or beyond active are treated as unowned here.
        var size = new long[active];
        foreach (int o in owner)
        {
            if (o >= 0 && o < active)
            {
                size[o]++;
            }
        }
        var present = Enumerable.Range(0, active).Where(k => size[k] > 0).ToList();
        var colourOf = locks.Select(l => l.Colour).ToArray();

        // no pixel belongs to any of these, which means they sit where the rest of the
        // picture won - or nowhere at all - and a colour nothing shows must not get in the
        // way of the ones that are
        if (present.Count == 0)
        {
            var unowned = new int[owner.Length];
            Array.Fill(unowned, -1);
            var quantised = image.IsGray ? GrayPalette(image, colours) : ColourPalette(image, colours);
            bool[] used = MapLocked(image, quantised, dither, unowned, colourOf);
            // Only palette entries some pixel actually took are returned.
            return quantised.Where((_, i) => used[i]).ToArray();
        }

        List<int> keep;
        Bgr[] others;
        if (present.Count >= colours)
        {
            // With more layers present than slots, the biggest layers by pixel count win, ties
            // going to the earlier layer, and no other colours are derived.
            keep = present.OrderByDescending(k => size[k]).ThenBy(k => k).Take(colours).ToList();
            others = keep.Select(k => locks[k].Colour).ToArray();
        }
        else
        {
            keep = present;
            others = Others(image, colours, dither, locks, active, owner, size);
            // there are no pixels left to reduce, and at most the locked ones, so keep them
            if (others.Length == 0)
            {
                others = present.Select(k => locks[k].Colour).ToArray();
            }
        }

        // colours whose own layer is not being shown end up as other layers' pixels, and
        // must not be treated as locked there, or they would barge back in front of them
        var stillLocked = new bool[active];
        foreach (int k in keep)
        {
            stillLocked[k] = true;
        }

        var kept = new int[owner.Length];
        for (int n = 0; n < kept.Length; n++)
        {
            // Pixels of layers dropped above become free, and are matched against the palette like
            // any other.
            kept[n] = owner[n] >= 0 && owner[n] < active && stillLocked[owner[n]] ? owner[n] : -1;
        }

        bool[] took = MapLocked(image, others, dither, kept, colourOf);
        // entries never actually used are dropped, so a colour the picture does not
        // reach cannot sit in the palette as a spare slot
        return others.Where((_, i) => took[i]).ToArray();
    }

    private static Bgr[] Others(Raster image, int colours, bool dither, List<(Bgr Colour, ColourLock At)> locks,
                                int active, int[] owner, long[] size)
    {
        // Distinct removes repeated entries before any of them are replaced.
        var others = (image.IsGray ? GrayPalette(image, colours) : ColourPalette(image, colours)).Distinct().ToArray();
        int channels = image.Channels;

        // each locked colour that owns pixels takes the place of the palette entry nearest
        // to it, and the remaining pixels are quantised again with what is left
        var colourOf = locks.Select(l => l.Colour).ToArray();
        int replaced = 0;
        // k is one-based here. owner < k tests the layers up to k - 1, and colourOf[..k] includes
        // layer k - 1.
        for (int k = 1; k <= active; k++)
        {
            if (size[k - 1] == 0)
            {
                continue;
            }
            replaced++;
            var colour = locks[k - 1].Colour;
            // The entry nearest the locked colour is given up, since the locked colour now stands
            // for those pixels.
            var nearest = Enumerable.Range(0, others.Length).MinBy(i => Distance(others[i], colour));
            var candidates = others.Where((_, i) => i != nearest).ToArray();

            // a later layer may already have been granted the pixel its colour asked for,
            // and must keep it rather than every layer competing for all of them at once
            int free = 0;
            foreach (int o in owner)
            {
                // Free pixels are the unowned ones and those of layer k - 1 or any later layer.
                if (o < 0 || o >= k)
                {
                    free++;
                }
            }
            if (free == 0)
            {
                // An empty result makes Reduce fall back to the present layers' own colours.
                return [];
            }

            var pixels = new byte[free * channels];
            var whole = image.Pixels;
            {
                int j = 0;
                for (int index = 0; index < owner.Length; index++)
                {
                    if (owner[index] < 0 || owner[index] >= k)
                    {
                        for (int c = 0; c < channels; c++)
                        {
                            pixels[j++] = whole[index * channels + c];
                        }
                    }
                }
            }

            // The free pixels are laid out as a single row, width = free.
            var rest = new Raster(free, 1, channels, pixels);
            // dithering divides left-over error out, so a candidate it has pushed almost
            // out of use on this very slice would be handed over blind and then nearly
            // vanish; the colours that still turn up get the error, and the others are then
            // distributed over what is missing
            HashSet<Bgr>? used = null;
            if (dither && candidates.Length > 0)
            {
                int[] kept = new int[owner.Length];
                for (int index = 0; index < kept.Length; index++)
                {
                    kept[index] = owner[index] >= 0 && owner[index] < k ? owner[index] : -1;
                }
                // This maps a clone, so the picture itself is unchanged. It only learns which
                // candidates survive dithering.
                bool[] found = MapLocked(image.Clone(), candidates, true, kept, colourOf);
                used = new HashSet<Bgr>();
                foreach (var colours2 in candidates.Where((_, i) => found[i]))
                {
                    used.Add(colours2);
                }
            }
            // Each present layer takes one slot. With 8 colours and two layers present, 7 and then
            // 6 slots are left for the rest.
            others = Apart(candidates.Length > 0
                    ? PaletteFrom(rest, candidates, colours - replaced, used)
                    : image.IsGray ? GrayPalette(rest, colours - replaced) : ColourPalette(rest, colours - replaced),
                colourOf[..k], image.IsGray);
        }
        return others;
    }

    // palette colours that coincide with a locked colour are nudged to the nearest free
    // value, so they stay distinct from the locked ones instead of merging into them
    private static Bgr[] Apart(Bgr[] others, Bgr[] locked, bool gray)
    {
        var taken = new HashSet<Bgr>(locked);
        var result = new List<Bgr>();
        foreach (var colour in others)
        {
            var chosen = colour;
            // This tries +1, -1, +2, -2 and so on across all channels at once, clamped to 0..255.
            // It stops after 255 steps and keeps the colour as it was.
            for (int n = 1; n < 256 && taken.Contains(chosen); n++)
            {
                foreach (int sign in new[] { n, -n })
                {
                    var candidate = new Bgr(
                        (byte)Math.Clamp(colour.B + sign, 0, 255),
                        (byte)Math.Clamp(colour.G + sign, 0, 255),
                        (byte)Math.Clamp(colour.R + sign, 0, 255));
                    if (gray)
                    {
                        candidate = new Bgr(candidate.G, candidate.G, candidate.G);
                    }
                    if (!taken.Contains(candidate))
                    {
                        chosen = candidate;
                        break;
                    }
                }
            }
            // A repeat, or a colour that could not be moved off a locked one, is dropped. If
            // everything is dropped, the original list comes back.
            if (taken.Add(chosen))
            {
                result.Add(chosen);
            }
        }
        return result.Count > 0 ? result.ToArray() : others;
    }

    // pixels a layer owns take that layer's colour, the rest the nearest palette entry;
    // reports which palette entries were used
    private static bool[] MapLocked(Raster image, Bgr[] palette, bool dither, int[] own, Bgr[] lockColour)
    {
        bool[] used = new bool[palette.Length];
        int width = image.Width, height = image.Height, channels = image.Channels;
        byte[] pixels = image.Pixels;
        var nearest = new Dictionary<int, int>();

        // Dithering keeps two rows of error, each width + 2 cells with one guard cell at either
        // end, so x - 1 and x + 1 never leave the row. The rows alternate by y parity.
        var error = dither ? new float[(width + 2) * 2 * channels] : [];
        var sample = new int[3];
        var present = new bool[lockColour.Length];
        foreach (int o in own)
        {
            if (o >= 0)
            {
                present[o] = true;
            }
        }
        // for each locked colour, the colours of the later layers that own pixels
        var higher = Enumerable.Range(0, lockColour.Length)
            .Select(j => lockColour.Where((_, k) => k > j && present[k]).ToArray()).ToArray();

        for (int y = 0; y < height; y++)
        {
            int current = (y & 1) * (width + 2) * channels, next = ((y + 1) & 1) * (width + 2) * channels;
            if (dither)
            {
                // The row below is cleared before this row spreads into it, since it still holds
                // the error from two rows up.
                Array.Clear(error, next, (width + 2) * channels);
            }
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x, at = index * channels;
                for (int c = 0; c < channels; c++)
                {
                    // Pixel x reads its error from cell x + 1 because of the leading guard cell.
                    // The sum is clamped to 0..255 before matching.
                    sample[c] = dither ? Math.Clamp((int)Math.Round(pixels[at + c] + error[current + (x + 1) * channels + c]), 0, 255) : pixels[at + c];
                }
                // most of a picture shares one colour with the pixels around it, and the
                // nearest search costs a pass over the whole palette - so the answer for
                // each colour is kept, and a repeat costs nothing
                int nearestIndex = channels == 1 ? Nearest(sample[0], sample[0], sample[0]) : Nearest(sample[0], sample[1], sample[2]);

                bool spreads = dither;
                Bgr theirs;
                if (own[index] >= 0)
                {
                    theirs = lockColour[own[index]];
                    // a locked pixel passes its error on only where its colour is at least as
                    // near as the palette's choice and as every colour a later layer asked for
                    if (dither)
                    {
                        var sampled = channels == 1 ? new Bgr((byte)sample[0], (byte)sample[0], (byte)sample[0]) : new Bgr((byte)sample[0], (byte)sample[1], (byte)sample[2]);
                        long mine = Distance(sampled, theirs);
                        spreads = mine <= Distance(sampled, palette[nearestIndex])
                            && higher[own[index]].All(r => mine <= Distance(sampled, r));
                    }
                }
                else
                {
                    theirs = palette[nearestIndex];
                    // Only pixels that take a palette colour mark an entry used; locked pixels
                    // never do.
                    used[nearestIndex] = true;
                }
                for (int c = 0; c < channels; c++)
                {
                    byte chosen = channels == 1 ? theirs.G : (c == 0 ? theirs.B : c == 1 ? theirs.G : theirs.R);
                    pixels[at + c] = chosen;
                    if (spreads)
                    {
                        int mistake = sample[c] - chosen;
                        // The Floyd–Steinberg weights are 7/16 right, 3/16 below left, 5/16 below
                        // and 1/16 below right, adding up to the whole error.
                        error[current + (x + 2) * channels + c] += mistake * 7 / 16f;
                        error[next + x * channels + c] += mistake * 3 / 16f;
                        error[next + (x + 1) * channels + c] += mistake * 5 / 16f;
                        error[next + (x + 2) * channels + c] += mistake / 16f;
                    }
                }
            }
        }
        return used;

        int Nearest(int b, int g, int r)
        {
            // The cache key is b | g << 8 | r << 16, so each distinct sampled colour searches the
            // palette once.
            int key = b | g << 8 | r << 16;
            if (nearest.TryGetValue(key, out int found))
            {
                return found;
            }
            long best = long.MaxValue;
            for (int i = 0; i < palette.Length; i++)
            {
                long db = b - palette[i].B;
                long dg = g - palette[i].G;
                long dr = r - palette[i].R;
                long distance = db * db + dg * dg + dr * dr;
                // The comparison is strict, so of two entries equally near, the lower index wins.
                if (distance < best)
                {
                    best = distance;
                    found = i;
                }
            }
            nearest[key] = found;
            return found;
        }
    }

    /// <summary>Quantises the remaining pixels with what is still free, taking the colours given.</summary>
    private static Bgr[] PaletteFrom(Raster rest, Bgr[] start, int colours, IReadOnlySet<Bgr>? used) =>
        rest.IsGray
            ? GrayPaletteFrom(rest, start, colours, used)
            : ColourPaletteFrom(rest, start, colours, used);

    private static Bgr[] GrayPaletteFrom(Raster rest, Bgr[] given, int colours, IReadOnlySet<Bgr>? used)
    {
        // without a set of used colours every given colour is a candidate
        var candidates = used is null ? given : [.. given.Where(used.Contains)];
        if (candidates.Length == 0)
        {
            return GrayPalette(rest, colours);
        }

        var histogram = new long[256];
        foreach (byte pixel in rest.Pixels)
        {
            histogram[pixel]++;
        }

        // pixels go to their nearest candidate, the range that belongs to its closest one
        var low = new int[candidates.Length];
        var high = new int[candidates.Length];
        Array.Fill(low, int.MaxValue);
        Array.Fill(high, -1);
        for (int value = 0; value < 256; value++)
        {
            if (histogram[value] == 0)
            {
                continue;
            }
            int nearest = 0;
            for (int i = 1; i < candidates.Length; i++)
            {
                // The comparison is strict, so a value halfway between two candidates goes to the
                // earlier one.
                if (Math.Abs(value - candidates[i].G) < Math.Abs(value - candidates[nearest].G))
                {
                    nearest = i;
                }
            }
            low[nearest] = Math.Min(low[nearest], value);
            high[nearest] = Math.Max(high[nearest], value);
        }

        // A range with Hi < Lo is empty: it weighs 0, is never split, and survives only through
        // its fixed colour.
        var ranges = new List<(Bgr? Fixed, int Lo, int Hi)>();
        for (int i = 0; i < candidates.Length; i++)
        {
            if (high[i] >= 0)
            {
                ranges.Add((candidates[i], low[i], high[i]));
            }
            else if (used is not null)
            {
                // still owned as colours by the picture, just not present here: nothing
                // reduces to them, but the greys around them must not merge back in
                ranges.Add((candidates[i], 0, -1));
            }
        }

        while (ranges.Count < colours)
        {
            int widest = -1;
            for (int i = 0; i < ranges.Count; i++)
            {
                if (ranges[i].Hi > ranges[i].Lo)
                {
                    // A range is scored by pixel count times width, and a single shade is never
                    // split.
                    if (widest < 0 || Weight(histogram, (ranges[i].Lo, ranges[i].Hi)) * (ranges[i].Hi - ranges[i].Lo)
                        > Weight(histogram, (ranges[widest].Lo, ranges[widest].Hi)) * (ranges[widest].Hi - ranges[widest].Lo))
                    {
                        widest = i;
                    }
                }
            }
            if (widest < 0)
            {
                break;
            }

            var (kept, lo, hi) = ranges[widest];
            double half = Weight(histogram, (lo, hi)) / 2;
            long seen = 0;
            int cut = lo;
            // The cut stops before hi, so the upper half always keeps at least the value hi.
            for (int value = lo; value < hi; value++)
            {
                seen += histogram[value];
                cut = value;
                if (seen >= half)
                {
                    break;
                }
            }
            var (fillLow, fillHigh) = Bounds(histogram, lo, cut);
            var (fillHigh2, fillHigh3) = Bounds(histogram, cut + 1, hi);
            // a given grey stays, with the half it lies in
            ranges[widest] = (kept?.G <= cut ? kept : null, fillLow, fillHigh);
            ranges.Add((kept?.G > cut ? kept : null, fillHigh2, fillHigh3));
        }

        return ranges.Where(r => r.Fixed is not null || Weight(histogram, (r.Lo, r.Hi)) > 0).Select(r =>
        {
            if (r.Fixed is { } colour)
            {
                return colour;
            }
            double weight = 0, sum = 0;
            for (int value = r.Lo; value <= r.Hi; value++)
            {
                weight += value * (double)histogram[value];
                sum += histogram[value];
            }
            // Only ranges with pixels reach here unless fixed, so sum is never 0.
            byte centre = (byte)Math.Round(weight / sum);
            return new Bgr(centre, centre, centre);
        }).ToArray();
    }

    private static Bgr[] ColourPaletteFrom(Raster rest, Bgr[] start, int colours, IReadOnlySet<Bgr>? mapped)
    {
        long[] histogram = new long[32768];
        double[] sums = new double[histogram.Length * 3];
        byte[] pixels = rest.Pixels;
        // which given colours the remaining pixels actually reach, decided per pixel as
        // it is histogrammed
        var taken = new bool[start.Length];
        var cache = new Dictionary<int, int>();
        for (int index = 0; index < pixels.Length; index += 3)
        {
            int key = Key(pixels[index], pixels[index + 1], pixels[index + 2]);
            histogram[key]++;
            sums[key * 3] += pixels[index];
            sums[key * 3 + 1] += pixels[index + 1];
            sums[key * 3 + 2] += pixels[index + 2];
            // Without a used set, a given colour counts as reached when it is the nearest given
            // colour to some remaining pixel.
            if (mapped is null)
            {
                int colour = pixels[index] | pixels[index + 1] << 8 | pixels[index + 2] << 16;
                if (!cache.TryGetValue(colour, out int nearest))
                {
                    nearest = NearestGiven(new Bgr(pixels[index], pixels[index + 1], pixels[index + 2]));
                    cache[colour] = nearest;
                }
                taken[nearest] = true;
            }
        }
        if (mapped is not null)
        {
            for (int i = 0; i < start.Length; i++)
            {
                taken[i] = mapped.Contains(start[i]);
            }
        }

        // each given colour that is reached gathers the histogram cells nearest to it
        var members = Enumerable.Range(0, start.Length).Select(_ => new List<int>()).ToArray();
        for (int key = 0; key < histogram.Length; key++)
        {
            if (histogram[key] == 0)
            {
                continue;
            }
            long n = histogram[key];
            // Each cell is compared by the mean of the pixels in it, not by its corner.
            var colour = new Bgr(
                (byte)Math.Round(sums[key * 3] / n),
                (byte)Math.Round(sums[key * 3 + 1] / n),
                (byte)Math.Round(sums[key * 3 + 2] / n));
            int nearest = -1;
            long nearestDistance = long.MaxValue;
            for (int i = 0; i < start.Length; i++)
            {
                if (!taken[i])
                {
                    continue;
                }
                long distance = Distance(start[i], colour);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = i;
                }
            }
            if (nearest >= 0)
            {
                members[nearest].Add(key);
            }
        }

        // the given colours stay, and only what is left over is quantised around them
        var boxes = new List<(Bgr? Fixed, Box? Members)>();
        for (int i = 0; i < start.Length; i++)
        {
            if (taken[i])
            {
                // A reached colour that no cell is nearest to gets no box. It is never split, but
                // it is still returned.
                boxes.Add((start[i], members[i].Count > 0 ? Shrink(members[i].ToArray(), histogram) : null));
            }
        }

        // splits the widest box until there are enough colours
        while (boxes.Count < colours)
        {
            int widest = -1;
            for (int i = 0; i < boxes.Count; i++)
            {
                // A box with fewer than two cells cannot be split.
                if (boxes[i].Members is not { Members.Length: >= 2 } candidate)
                {
                    continue;
                }
                if (widest >= 0 && (Span(candidate) <= Span(boxes[widest].Members!.Value)
                    && (Span(candidate) != Span(boxes[widest].Members!.Value) || candidate.Count <= boxes[widest].Members!.Value.Count)))
                {
                    continue;
                }
                widest = i;
            }
            if (widest < 0)
            {
                break;
            }
            var box = boxes[widest].Members!.Value;
            int axis = new[] { box.Hi0 - box.Lo0, box.Hi1 - box.Lo1, box.Hi2 - box.Lo2 }
                .Select((span, a) => (span, a)).MaxBy(t => t.span).a;
            var ordered = box.Members.OrderBy(k => Channel(k, axis)).ThenBy(k => k).ToArray();

            double half = box.Count / 2.0;
            long seen = 0;
            int cut = 0;
            for (int n = 0; n < ordered.Length - 1; n++)
            {
                seen += histogram[ordered[n]];
                cut = n;
                if (seen >= half)
                {
                    break;
                }
            }
            // The fixed colour always stays with the lower half.
            boxes[widest] = (boxes[widest].Fixed, Shrink(ordered[..(cut + 1)], histogram));   // a given colour stays
            boxes.Add((null, Shrink(ordered[(cut + 1)..], histogram)));
        }

        return boxes.Where(b => b.Fixed is not null || b.Members?.Count > 0).Select(b =>
        {
            if (b.Fixed is { } colour)
            {
                return colour;
            }
            double sumB = 0, sumG = 0, sumR = 0, weight = 0;
            foreach (int key in b.Members!.Value.Members)
            {
                sumB += sums[key * 3];
                sumG += sums[key * 3 + 1];
                sumR += sums[key * 3 + 2];
                weight += histogram[key];
            }
            return new Bgr((byte)Math.Round(sumB / weight), (byte)Math.Round(sumG / weight), (byte)Math.Round(sumR / weight));
        }).ToArray();

        int NearestGiven(Bgr target)
        {
            int found = 0;
            long best = long.MaxValue;
            for (int i = 0; i < start.Length; i++)
            {
                long distance = Distance(start[i], target);
                if (distance < best)
                {
                    best = distance;
                    found = i;
                }
            }
            return found;
        }
    }

    private static Bgr[] WithLocked(Raster image, int colours, List<Bgr> keep)
    {
        var others = (image.IsGray ? GrayPalette(image, colours) : ColourPalette(image, colours)).Distinct().ToList();
        var pairs = new List<(int Keep, int Other, long Distance)>();
        for (int k = 0; k < keep.Count; k++)
        {
            for (int o = 0; o < others.Count; o++)
            {
                pairs.Add((k, o, Distance(keep[k], others[o])));
            }
        }

        var takenKeep = new bool[keep.Count];
        var foundTaken = new bool[others.Count];
        // Closest pairs are matched first, and each locked colour displaces one derived entry. As
        // long as there are at least as many entries as locked colours, the result is no longer
        // than the derived palette.
        foreach (var pair in pairs.OrderBy(p => p.Distance).ThenBy(p => p.Keep).ThenBy(p => p.Other))
        {
            if (takenKeep[pair.Keep] || foundTaken[pair.Other])
            {
                continue;
            }
            takenKeep[pair.Keep] = foundTaken[pair.Other] = true;
        }

        var result = new List<Bgr>();
        result.AddRange(keep);
        result.AddRange(others.Where((_, i) => !foundTaken[i]));
        return result.ToArray();
    }

    // the locked colours that are nearest to the most pixels
    private static Bgr[] MostUsedOf(Raster image, List<Bgr> keep, int count)
    {
        var used = new long[keep.Count];
        var cache = new Dictionary<int, int>();
        int channels = image.Channels;
        byte[] pixels = image.Pixels;
        for (int index = 0; index < pixels.Length; index += channels)
        {
            byte b = pixels[index];
            // A grey picture's single byte stands for all three channels.
            byte g = channels == 1 ? pixels[index] : pixels[index + 1];
            byte r = channels == 1 ? pixels[index] : pixels[index + 2];
            int colour = b | g << 8 | r << 16;
            if (!cache.TryGetValue(colour, out int nearest))
            {
                long best = long.MaxValue;
                for (int k = 0; k < keep.Count; k++)
                {
                    long distance = Distance(keep[k], new Bgr(b, g, r));
                    if (distance < best)
                    {
                        best = distance;
                        // nearest is 0 on a cache miss, and keep is never empty here. The
                        // comparison is strict, so ties go to the earlier locked colour.
                        nearest = k;
                    }
                }
                cache[colour] = nearest;
            }
            used[nearest]++;
        }

        return Enumerable.Range(0, keep.Count).OrderByDescending(k => used[k]).ThenBy(k => k).Take(count)
            .Select(k => keep[k]).ToArray();
    }

    private static long Distance(Bgr a, Bgr b)
    {
        long db = a.B - b.B, dg = a.G - b.G, dr = a.R - b.R;
        return db * db + dg * dg + dr * dr;
    }

    /// <summary>Maps the image onto an existing palette rather than deriving one from it.</summary>
    public static void ApplyPalette(Raster image, IReadOnlyList<PaletteColour> palette, bool dither, bool[]? painted = null)
    {
        if (palette.Count == 0)
        {
            return;
        }
        // A grey picture is widened to colour when any palette colour is not grey, so that colour
        // can be written.
        if (image.IsGray && palette.Any(p => p.Colour.R != p.Colour.G || p.Colour.G != p.Colour.B))
        {
            image.ToColour();
        }
        // the pixels as they were before mapping, so the painted ones can take their
        // nearest colour afterwards
        byte[]? kept = painted is not null && painted.Length == image.Width * image.Height && Array.IndexOf(painted, true) >= 0
            ? (byte[])image.Pixels.Clone() : null;

        // Pixels are matched against each entry's Match and written with its Colour.
        Map(image, palette.Select(p => p.Match).ToArray(), dither, palette.Select(p => p.Colour).ToArray());
        if (kept is not null)
        {
            // Painted pixels are then overwritten with the nearest Colour to their pre-mapping
            // value, without dithering.
            WriteNearest(image, kept, painted!, palette.Select(p => p.Colour).Distinct().ToArray());
        }
        image.Kind = PixelKind.Palette;
    }

    // painted pixels take the nearest of the colours without dithering, each distinct
    // original colour looked up once
    private static void WriteNearest(Raster image, byte[] kept, bool[] painted, Bgr[] colours)
    {
        int channels = image.Channels;
        byte[] pixels = image.Pixels;
        var chosen = new Dictionary<int, Bgr>();
        for (int i = 0; i < painted.Length; i++)
        {
            if (!painted[i])
            {
                continue;
            }
            int at = i * channels;
            byte b = kept[at], g = channels == 1 ? kept[at] : kept[at + 1], r = channels == 1 ? kept[at] : kept[at + 2];
            int key = b | g << 8 | r << 16;
            if (!chosen.TryGetValue(key, out var colour))
            {
                long best = long.MaxValue;
                foreach (var candidate in colours)
                {
                    long db = b - candidate.B, dg = g - candidate.G, dr = r - candidate.R;
                    long distance = db * db + dg * dg + dr * dr;
                    if (distance < best)
                    {
                        best = distance;
                        colour = candidate;
                    }
                }
                chosen[key] = colour;
            }
            if (channels == 1)
            {
                pixels[at] = colour.G;
            }
            else
            {
                pixels[at] = colour.B;
                pixels[at + 1] = colour.G;
                pixels[at + 2] = colour.R;
            }
        }
    }

    /// <summary>The colours a picture is reduced to, without changing the picture itself.</summary>
    public static IReadOnlyList<Bgr> PaletteOf(Raster image, int colours)
    {
        colours = Math.Clamp(colours, 2, 256);
        Bgr[] palette = image.IsGray ? GrayPalette(image, colours) : ColourPalette(image, colours);
        var copy = image.Clone();
        Map(copy, palette, false);
        // The limit of int.MaxValue is never passed, so this is never null, and entries come most
        // used first.
        return MostUsed(copy, int.MaxValue)!;
    }

    /// <summary>The palette that quantising with these settings would use, exact when it can be.</summary>
    public static IReadOnlyList<Bgr> ColoursOf(Raster image, int colours)
    {
        colours = Math.Clamp(colours, 2, 256);
        // The result is exact when the picture has at most the requested number of distinct
        // colours.
        return MostUsed(image, colours) ?? PaletteOf(image, colours);
    }

    /// <summary>If a picture already has few enough colours they are reported exactly, as they are</summary>
    public static IReadOnlyList<Bgr> ColoursOf(Raster image, int colours, IReadOnlyList<Bgr>? locked)
    {
        var keep = Keepable(image, locked);
        if (keep.Count == 0)
        {
            return ColoursOf(image, colours);
        }

        colours = Math.Clamp(colours, 2, 256);
        if (keep.Count >= colours)
        {
            return MostUsedOf(image, keep, colours);
        }
        // The limit leaves room for the locked colours themselves to appear in the picture.
        var exact = MostUsed(image, colours + keep.Count);
        if (exact is not null && exact.Count(c => !keep.Contains(c)) <= colours - keep.Count)
        {
            var result = new List<Bgr>();
            result.AddRange(keep);
            result.AddRange(exact.Where(c => !keep.Contains(c)));
            return result;
        }
        return WithLocked(image, colours, keep);
    }

    /// <summary>The distinct colours, most used first, if there are at most <paramref name="limit"/>, or null if there are more.</summary>
    private static IReadOnlyList<Bgr>? MostUsed(Raster image, int limit)
    {
        var counts = new Dictionary<Bgr, long>();
        for (int index = 0; index < image.Pixels.Length; index += image.Channels)
        {
            var colour = image.Channels == 1
                ? new Bgr(image.Pixels[index], image.Pixels[index], image.Pixels[index])
                : new Bgr(image.Pixels[index], image.Pixels[index + 1], image.Pixels[index + 2]);
            counts[colour] = counts.GetValueOrDefault(colour) + 1;
            // The count stops as soon as the limit is passed, so a many-coloured picture is not
            // read to the end.
            if (counts.Count > limit)
            {
                return null;
            }
        }
        var list = new List<Bgr>();
        // Ties are ordered by R, then G, then B, so equal counts always come out the same way.
        list.AddRange(counts.OrderByDescending(u => u.Value).ThenBy(u => u.Key.R).ThenBy(u => u.Key.G)
            .ThenBy(u => u.Key.B).Select(u => u.Key));
        return list;
    }

    /// <summary>
    /// The greys that best represent a grey image, found by repeatedly splitting its histogram.
    /// </summary>
    private static Bgr[] GrayPalette(Raster image, int colours)
    {
        long[] histogram = new long[256];
        foreach (byte pixel in image.Pixels)
        {
            histogram[pixel]++;
        }

        // An empty picture gives the range (255, 255) with weight 0, which is filtered out,
        // leaving an empty palette.
        var ranges = new List<(int Lo, int Hi)> { Bounds(histogram, 0, 255) };
        while (ranges.Count < colours)
        {
            // splits the range with the most pixels times its width
            int widest = -1;
            for (int i = 0; i < ranges.Count; i++)
            {
                if (ranges[i].Hi <= ranges[i].Lo)
                {
                    continue;
                }
                if (widest < 0 || Weight(histogram, ranges[i]) * (ranges[i].Hi - ranges[i].Lo)
                    > Weight(histogram, ranges[widest]) * (ranges[widest].Hi - ranges[widest].Lo))
                {
                    widest = i;
                }
            }
            if (widest < 0)
            {
                break;
            }
            var (lo, hi) = ranges[widest];
            double half = Weight(histogram, (lo, hi)) / 2;
            long seen = 0;
            int cut = lo;
            // With 10 pixels at 0 and 10 at 255, half is 10 and the cut falls at 0, giving the
            // ranges 0..0 and 255..255.
            for (int value = lo; value < hi; value++)
            {
                seen += histogram[value];
                cut = value;
                if (seen >= half)
                {
                    break;
                }
            }
            ranges[widest] = Bounds(histogram, lo, cut);
            ranges.Add(Bounds(histogram, cut + 1, hi));
        }

        return ranges.Where(b => Weight(histogram, b) > 0).Select(b =>
        {
            // the centre of mass of the shades the range covers
            double weight = 0, sum = 0;
            for (int value = b.Lo; value <= b.Hi; value++)
            {
                weight += value * (double)histogram[value];
                sum += histogram[value];
            }
            byte centre = (byte)Math.Round(weight / sum);
            return new Bgr(centre, centre, centre);
        }).ToArray();
    }

    private static long Weight(long[] histogram, (int Lo, int Hi) box)
    {
        long all = 0;
        for (int value = box.Lo; value <= box.Hi; value++)
        {
            all += histogram[value];
        }
        return all;
    }

    /// <summary>The tightest range covering the shades actually used between two bounds.</summary>
    private static (int Lo, int Hi) Bounds(long[] histogram, int lo, int hi)
    {
        // An all-empty span collapses to (hi, hi).
        while (lo < hi && histogram[lo] == 0)
        {
            lo++;
        }
        while (hi > lo && histogram[hi] == 0)
        {
            hi--;
        }
        return (lo, hi);
    }

    // median cut over 5 bits per channel: the box with the widest side is split, ties
    // going to the one holding more pixels
    private static Bgr[] ColourPalette(Raster image, int colours)
    {
        long[] histogram = new long[32768];
        double[] sums = new double[histogram.Length * 3];
        byte[] pixels = image.Pixels;
        for (int index = 0; index < pixels.Length; index += 3)
        {
            int key = Key(pixels[index], pixels[index + 1], pixels[index + 2]);
            histogram[key]++;
            sums[key * 3] += pixels[index];
            sums[key * 3 + 1] += pixels[index + 1];
            sums[key * 3 + 2] += pixels[index + 2];
        }

        // the first box tightly encloses the cells the picture actually uses
        var seed = Enumerable.Range(0, histogram.Length).Where(k => histogram[k] > 0).ToArray();
        var boxes = new List<Box> { Shrink(seed, histogram) };
        while (boxes.Count < colours)
        {
            int widest = -1;
            for (int i = 0; i < boxes.Count; i++)
            {
                if (boxes[i].Members.Length < 2)
                {
                    continue;
                }
                // strictly wider wins; between equals the one with more pixels
                if (widest >= 0 && (Span(boxes[i]) <= Span(boxes[widest])
                    && (Span(boxes[i]) != Span(boxes[widest]) || boxes[i].Count <= boxes[widest].Count)))
                {
                    continue;
                }
                widest = i;
            }
            if (widest < 0)
            {
                break;
            }
            var box = boxes[widest];

            // MaxBy keeps the first of equal spans, so ties go to axis 0, the blue channel.
            int axis = new[] { box.Hi0 - box.Lo0, box.Hi1 - box.Lo1, box.Hi2 - box.Lo2 }
                .Select((span, a) => (span, a)).MaxBy(t => t.span).a;
            var ordered = box.Members.OrderBy(k => Channel(k, axis)).ThenBy(k => k).ToArray();

            // split where half the pixels sit along the widest axis
            double half = box.Count / 2.0;
            long seen = 0;
            int cut = 0;
            // The cut stops one short of the last cell, so the upper box is never empty.
            for (int i = 0; i < ordered.Length - 1; i++)
            {
                seen += histogram[ordered[i]];
                cut = i;
                if (seen >= half)
                {
                    break;
                }
            }

            boxes[widest] = Shrink(ordered[..(cut + 1)], histogram);
            boxes.Add(Shrink(ordered[(cut + 1)..], histogram));
        }

        return boxes.Where(b => b.Count > 0).Select(b =>
        {
            double sumB = 0, sumG = 0, sumR = 0, weight = 0;
            foreach (int key in b.Members)
            {
                sumB += sums[key * 3];
                sumG += sums[key * 3 + 1];
                sumR += sums[key * 3 + 2];
                weight += histogram[key];
            }
            return new Bgr((byte)Math.Round(sumB / weight), (byte)Math.Round(sumG / weight), (byte)Math.Round(sumR / weight));
        }).ToArray();
    }

    private static int Span(Box box) =>
        Math.Max(Math.Max(box.Hi0 - box.Lo0, box.Hi1 - box.Lo1), box.Hi2 - box.Lo2);

    /// <summary>
    /// The key is b5 &lt;&lt; 10 | g5 &lt;&lt; 5 | r5. For example, B 255, G 0, R 8 gives 31
    /// &lt;&lt; 10 | 1 = 31745.
    /// </summary>
    private static int Key(byte b, byte g, byte r) => (b >> 3 << (Bits * 2)) | (g >> 3 << Bits) | (r >> 3);

    /// <summary>
    /// Axis 0 is blue, 1 green and 2 red, matching the layout of Key.
    /// </summary>
    private static int Channel(int key, int axis) => (key >> ((2 - axis) * Bits)) & ((1 << Bits) - 1);

    /// <summary>
    /// With no members, every Lo stays above its Hi and the count is 0.
    /// </summary>
    private static Box Shrink(int[] members, long[] histogram)
    {
        int lo0 = int.MaxValue, hi0 = 0, lo1 = int.MaxValue, hi1 = 0, lo2 = int.MaxValue, hi2 = 0;
        long count = 0;
        foreach (int key in members)
        {
            int a = Channel(key, 0), b = Channel(key, 1), c = Channel(key, 2);
            lo0 = Math.Min(lo0, a); hi0 = Math.Max(hi0, a);
            lo1 = Math.Min(lo1, b); hi1 = Math.Max(hi1, b);
            lo2 = Math.Min(lo2, c); hi2 = Math.Max(hi2, c);
            count += histogram[key];
        }
        return new Box(members, lo0, hi0, lo1, hi1, lo2, hi2, count);
    }

    private readonly record struct Box(int[] Members, int Lo0, int Hi0, int Lo1, int Hi1, int Lo2, int Hi2, long Count);
}
