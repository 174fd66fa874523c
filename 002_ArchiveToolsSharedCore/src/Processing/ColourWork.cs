namespace ArchiveTools.Shared.Processing;

using ArchiveTools.Shared.Processing.Imaging;

/// <summary>
/// Applies one page's colour settings to a page image — black and white or multiple
/// colours — so that what is previewed is what is saved.
/// </summary>
public static class ColourWork
{
    /// <summary>
    /// Applies <paramref name="settings"/> to <paramref name="image"/>.
    /// <paramref name="shows"/> names the pixels actually painted (one flag per pixel);
    /// everything outside them is first painted the dominant colour of the painted
    /// pixels, and the coloured despeckle leaves it alone.
    /// </summary>
    public static void Apply(Raster image, ColourSettings settings, bool[]? shows = null)
    {
        // With nothing configured even the shows mask is not applied; the image is left exactly as
        // given.
        if (settings.IsNone || image.Width == 0 || image.Height == 0) return;

        // Hiding comes first so every later step, black and white included, sees the shows colour
        // instead of hard edges.
        if (shows is not null) Hide(image, shows);

        // Black and white returns here, so the coloured despeckle never runs on it.
        if (settings.Mode == ColourMode.BlackAndWhite)
        {
            BlackAndWhite(image, settings);
            return;
        }

        if (settings.EqualizeIlluminationColor)
            Illumination.Equalize(image);

        // When normalizing, the paper's own lightness is used as the white point instead of 255.
        if (settings.Posterize)
            Posterizer.Apply(image, settings.PosterizeLevel, settings.PosterizeNormalize, settings.PosterizeForceBw,
                whitePoint: settings.PosterizeNormalize ? PaperLightness(image) : 255);

        // A posterized page is reduced further only through an imported palette.
        if (!settings.Posterize || settings.HasPalette) Reduce(image, settings);

        // After the reduction, which is what leaves speckles of saved colour behind.
        if (settings.ColoursReduced && settings.ColourDespeckleStrength > 0)
            ColourDespeckle.Apply(image, settings.ColourDespeckleStrength, image.Dpi, shows);
    }

    private static void BlackAndWhite(Raster image, ColourSettings settings)
    {
        if (settings.EqualizeIlluminationBw)
            Illumination.Equalize(image);

        // Segmentation reads its colours from the page as it was before smoothing and
        // binarizing.
        Raster? source = settings.ColorSegmentation ? image.Clone() : null;

        // The clone was taken before this point, so segmentation sees unsmoothed colour.
        if (settings.SavitzkyGolaySmoothing)
            Smoothing.SavitzkyGolay(image, image.Dpi);

        Binarizer.Apply(image, settings.Binarization);

        if (settings.MorphologicalSmoothing)
            Smoothing.Morphological(image);

        // Marked bilevel before the despeckler runs and before the mask below reads it.
        image.Kind = PixelKind.Bilevel;

        if (settings.DespeckleStrength > 0)
            Despeckler.Apply(image, settings.DespeckleStrength, image.Dpi);

        if (source is null) return;

        // The binarized image becomes the mask: its black pixels (below 128) are the text.
        var mask = new BinaryImage(image.Width, image.Height);
        // The mask is built after despeckling, so removed specks are not painted.
        for (int i = 0; i < image.Pixels.Length; i++) mask.Bits[i] = image.Pixels[i] < 128 ? (byte)1 : (byte)0;
        var painted = ColorSegmenter.Segment(mask, source, image.Dpi, settings.SegmentNoise,
            settings.SegmentRed, settings.SegmentGreen, settings.SegmentBlue);
        painted.Kind = painted.IsGray ? PixelKind.Gray : PixelKind.Colour;

        if (settings.Posterize)
            Posterizer.Apply(painted, settings.PosterizeLevel, settings.PosterizeNormalize,
                settings.PosterizeForceBw, whitePoint: 255);

        if (settings.HasPalette)
            Quantizer.ApplyPalette(painted, settings.PaletteColours!, settings.Dither);

        // The painted result replaces the binarized page.
        image.Assign(painted);
    }

    private static void Reduce(Raster image, ColourSettings settings)
    {
        if (!settings.ReduceColours) return;

        if (settings.ReduceTo == ReduceTarget.Palette)
        {
            // Reducing to a palette with none imported leaves the image unchanged.
            if (settings.HasPalette) Quantizer.ApplyPalette(image, settings.PaletteColours!, settings.Dither);
            return;
        }

        if (settings.ReduceTo == ReduceTarget.BlackAndWhite)
        {
            // Quantising to two grey levels leaves at most two values; ToBlackAndWhite then forces
            // them to 0 and 255.
            image.ToGray();
            Quantizer.Apply(image, 2, settings.Dither);
            ToBlackAndWhite(image);
            return;
        }

        ReduceIndexed(image, settings.ReduceTo == ReduceTarget.Grey, settings.Colours,
            settings.Dither, settings.Locked, settings.LockedAt, settings.Edits);
    }

    /// <summary>
    /// The indexed-colour reductions — greyscale or full colour indexing down to
    /// <paramref name="colours"/> entries, with the locked colours kept and the
    /// recorded recolourings applied after.
    /// </summary>
    public static void ReduceIndexed(Raster image, bool grey, int colours, bool dither,
        IReadOnlyList<Bgr>? locked, IReadOnlyList<ColourLock>? lockedAt,
        IReadOnlyList<ColourEdit>? edits)
    {
        // Reduction thinks in powers of two end to end.
        colours = ColourSettings.PowerOfTwo(colours);
        // The locks, each stepped as chosen.
        var steps = ColourLocks.All(locked, lockedAt, colours, dither);
        // Colours are rounded before the locks are built, so a lock with no steps of its own gets
        // the same power of two the quantiser uses.
        if (grey)
        {
            image.ToGray();
            image.Kind = PixelKind.Gray;
            // A full greyscale with no locked colours is already as reduced as it gets.
            if (colours < 256 || locked is { Count: > 0 })
                Quantizer.Apply(image, colours, dither, locked, steps);
        }
        else
            Quantizer.Apply(image, colours, dither, locked, steps);

        Recolour(image, edits);
    }

    /// <summary>
    /// Repaints the recorded swaps over an already-quantised image: each removed colour
    /// becomes its replacement wherever the image holds exactly that colour.
    /// </summary>
    public static void Recolour(Raster image, IReadOnlyList<ColourEdit>? edits)
    {
        if (edits is not { Count: > 0 }) return;

        // A greyscale page repaints in grey, turning to colour only where a swap
        // actually asks for a colour.
        if (image.IsGray)
        {
            // Any swap whose target is not grey turns the whole page to colour before repainting.
            if (edits.Any(e => e.To.R != e.To.G || e.To.G != e.To.B))
            {
                image.ToColour();
                image.Kind = PixelKind.Colour;
            }
        }

        var px = image.Pixels;

        if (image.IsGray)
        {
            // Each value maps from its original, so swaps never chain: A→B and B→C sends A to B. A
            // later swap of the same colour replaces an earlier one.
            var lut = new int[256];
            for (int i = 0; i < 256; i++) lut[i] = i;
            // A swap from a non-grey colour cannot occur on a grey page, so it is skipped.
            foreach (var edit in edits)
                if (edit.From.R == edit.From.G && edit.From.G == edit.From.B)
                    lut[edit.From.R] = edit.To.R;
            for (int i = 0; i < px.Length; i++) px[i] = (byte)lut[px[i]];
            return;
        }

        var map = new Dictionary<Bgr, Bgr>();
        // As in the grey table, the last swap for a colour wins and swaps do not chain.
        foreach (var edit in edits) map[edit.From] = edit.To;

        // Three bytes per pixel, in B, G, R order.
        for (int i = 0; i + 2 < px.Length; i += 3)
        {
            var colour = new Bgr(px[i], px[i + 1], px[i + 2]);
            if (map.TryGetValue(colour, out var to))
            {
                px[i] = to.B;
                px[i + 1] = to.G;
                px[i + 2] = to.R;
            }
        }
    }

    private static void ToBlackAndWhite(Raster image)
    {
        var px = image.Pixels;
        // An image of one value is split at 128. Otherwise the darkest value becomes black and
        // every other value white.
        byte min = px.Length == 0 ? (byte)0 : px.Min();
        byte max = px.Length == 0 ? (byte)255 : px.Max();
        for (int i = 0; i < px.Length; i++)
            px[i] = min == max ? (px[i] < 128 ? (byte)0 : (byte)255) : (px[i] == min ? (byte)0 : (byte)255);
        image.Kind = PixelKind.Bilevel;
    }

    /// <summary>
    /// The paper's own lightness: the lightness of the image's dominant background
    /// colour, halfway between its brightest and its darkest channel.
    /// </summary>
    private static int PaperLightness(Raster image)
    {
        var background = BackgroundColour.Dominant(image, 0, 0, image.Width, image.Height);
        byte chroma = Math.Max(background.R, Math.Max(background.G, background.B));
        byte shade = Math.Min(background.R, Math.Min(background.G, background.B));
        // R 200, G 180, B 160 gives (200 + 160 + 1) / 2 = 180.
        return (chroma + shade + 1) / 2;
    }

    /// <summary>
    /// Paints everything outside the shown pixels the dominant colour of the shown
    /// ones: nothing past them is visible, and without this a further conversion
    /// would see a wall of artificial edges around it and dither it up.
    /// </summary>
    private static void Hide(Raster image, bool[] shows)
    {
        // A mask of the wrong size, or one that shows every pixel, hides nothing.
        if (shows.Length != image.Width * image.Height || shows.All(s => s)) return;
        // With no pixel shown there is nothing to read a dominant colour from, so the image is
        // left as is.
        if (!shows.Any(s => s)) return;

        int width = image.Width;

        // The dominant colour is read from the shown pixels only.
        var background = BackgroundColour.Dominant(image, (x, y) => shows[y * width + x], seed: false);

        int channels = image.Channels;
        for (int i = 0; i < shows.Length; i++)
        {
            if (shows[i]) continue;
            // A single-channel image takes the grey of the dominant colour.
            if (channels == 1)
                image.Pixels[i] = background.Gray;
            else
            {
                int o = i * channels;
                image.Pixels[o] = background.B;
                image.Pixels[o + 1] = background.G;
                image.Pixels[o + 2] = background.R;
            }
        }
    }
}
