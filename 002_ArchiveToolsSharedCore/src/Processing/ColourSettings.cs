namespace ArchiveTools.Shared.Processing;

using System.Text.Json.Serialization;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Processing.Imaging;

/// <summary>
/// The colour work a workflow applies to each page — the serialisable settings.
/// </summary>
public sealed class ColourSettings : IJsonOnDeserialized
{
    public ColourMode Mode { get; set; }
    public bool EqualizeIlluminationBw { get; set; } = true;
    public bool EqualizeIlluminationColor { get; set; }
    public bool SavitzkyGolaySmoothing { get; set; } = true;
    public bool MorphologicalSmoothing { get; set; } = true;
    public BinarizationOptions Binarization { get; set; } = new();
    public bool ColorSegmentation { get; set; }
    public int SegmentNoise { get; set; } = 7;
    public int SegmentRed { get; set; }
    public int SegmentGreen { get; set; }
    public int SegmentBlue { get; set; }
    public bool Posterize { get; set; }
    public int PosterizeLevel { get; set; } = 4;
    public bool PosterizeNormalize { get; set; }
    public bool PosterizeForceBw { get; set; } = true;
    public bool ReduceColours { get; set; }
    public ReduceTarget ReduceTo { get; set; } = ReduceTarget.Colours;
    public int Colours { get; set; } = 256;
    public bool Dither { get; set; }
    public string? Palette { get; set; }

    public double DespeckleStrength { get; set; }

    /// <summary>
    /// How far the coloured speckle despeckle reaches; independent of the black and
    /// white one because the amounts that are right for each aren't the same.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double ColourDespeckleStrength { get; set; }

    /// <summary>
    /// Whether the page is kept in colour and its colours are reduced or posterized,
    /// which is where the coloured despeckle applies.
    /// </summary>
    [JsonIgnore]
    public bool ColoursReduced => Mode == ColourMode.Colour && (ReduceColours || Posterize);

    /// <summary>
    /// Recolourings done after quantising, kept as editable steps rather than baked
    /// into the page's corrected image: changing colours recomputes from the recorded
    /// steps. Written only when present.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ColourEdit>? Edits { get; set; }

    /// <summary>
    /// The colours locked in before reduction, which the quantiser keeps. Written only
    /// when present, like <see cref="Edits"/> beside it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<Bgr>? Locked { get; set; }

    /// <summary>
    /// How each locked colour is reduced — its step count and whether it is dithered,
    /// in step with <see cref="Locked"/>; where absent the book's reduction steps them.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ColourLock>? LockedAt { get; set; }

    /// <summary>The lock for the colour at <paramref name="index"/> of <see cref="Locked"/>; pre-existing corrections fall back to the reduction's own step count and dither.</summary>
    public ColourLock LockOf(int index) => ColourLocks.At(LockedAt, index, Colours, Dither);

    /// <summary>
    /// After loading, the locks are rebuilt to the length of Locked. Settings saved without them
    /// get the reduction's own steps, and entries beyond Locked are dropped.
    /// </summary>
    void IJsonOnDeserialized.OnDeserialized()
        => LockedAt = ColourLocks.All(Locked, LockedAt, Colours, Dither);

    /// <summary>
    /// An imported palette at work; not part of the saved settings.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<PaletteColour>? PaletteColours { get; set; }

    /// <summary>Whether indexed colour goes through an imported palette rather than colours left as matched.</summary>
    [JsonIgnore]
    public bool HasPalette
        => ReduceColours && ReduceTo == ReduceTarget.Palette && PaletteColours is { Count: > 0 };

    /// <summary>True when nothing is configured: colour mode with no equalisation, posterizing or reduction.</summary>
    [JsonIgnore]
    public bool IsNone
        => Mode == ColourMode.Colour
           && !EqualizeIlluminationColor
           && !Posterize
           && !ReduceColours;

    /// <summary>
    /// A copy of these settings; the edits, the locks and the binarization options
    /// are copied, the imported palette is shared.
    /// </summary>
    public ColourSettings Copy()
    {
        // MemberwiseClone would leave the copy sharing these lists and options with the original,
        // so each is replaced with a copy of its own.
        var copy = (ColourSettings)MemberwiseClone();
        copy.Edits = Edits is null ? null : [.. Edits];
        copy.Locked = Locked is null ? null : [.. Locked];
        copy.LockedAt = LockedAt is null ? null : [.. LockedAt];
        // Copied property by property: a property added to BinarizationOptions must be added here,
        // or the copy gets its default.
        copy.Binarization = new BinarizationOptions
        {
            Method = Binarization.Method,
            WindowSize = Binarization.WindowSize,
            SauvolaCoefficient = Binarization.SauvolaCoefficient,
            WolfCoefficient = Binarization.WolfCoefficient,
            WolfLowerBound = Binarization.WolfLowerBound,
            WolfUpperBound = Binarization.WolfUpperBound,
            ThresholdAdjustment = Binarization.ThresholdAdjustment,
        };
        return copy;
    }

    /// <summary>
    /// These settings with <paramref name="group"/> taken from <paramref name="from"/>.
    /// </summary>
    public ColourSettings WithGroup(ColourGroup group, ColourSettings from)
    {
        var settings = Copy();
        // The source is copied too, so lists and binarization options taken from it are never
        // shared with the other page.
        var source = from.Copy();
        switch (group)
        {
            // Posterizing travels with the mode group.
            case ColourGroup.Mode:
                settings.Mode = source.Mode;
                settings.EqualizeIlluminationBw = source.EqualizeIlluminationBw;
                settings.EqualizeIlluminationColor = source.EqualizeIlluminationColor;
                settings.SavitzkyGolaySmoothing = source.SavitzkyGolaySmoothing;
                settings.MorphologicalSmoothing = source.MorphologicalSmoothing;
                settings.Binarization = source.Binarization;
                settings.ColorSegmentation = source.ColorSegmentation;
                settings.SegmentNoise = source.SegmentNoise;
                settings.SegmentRed = source.SegmentRed;
                settings.SegmentGreen = source.SegmentGreen;
                settings.SegmentBlue = source.SegmentBlue;
                settings.Posterize = source.Posterize;
                settings.PosterizeLevel = source.PosterizeLevel;
                settings.PosterizeNormalize = source.PosterizeNormalize;
                settings.PosterizeForceBw = source.PosterizeForceBw;
                break;
            // Only the reduction travels here; this page keeps its own locks and recolourings,
            // which stay keyed to its own colours.
            case ColourGroup.Colours:
                settings.ReduceColours = source.ReduceColours;
                settings.ReduceTo = source.ReduceTo;
                settings.Colours = source.Colours;
                settings.Dither = source.Dither;
                settings.Palette = source.Palette;
                break;
            case ColourGroup.Despeckling:
                settings.DespeckleStrength = source.DespeckleStrength;
                settings.ColourDespeckleStrength = source.ColourDespeckleStrength;
                break;
        }
        return settings;
    }

    /// <summary>
    /// True when a colour step — segmentation or posterize — actually runs on the page.
    /// </summary>
    [JsonIgnore]
    // In black and white, posterizing only works on a segmented page.
    public bool PaletteOnly
    {
        get
        {
            // In colour mode this is Posterize. In black and white it is ColorSegmentation alone,
            // since that term is already true whenever the posterize term could be.
            bool bwMode = Mode == ColourMode.BlackAndWhite;
            bool posterize = !bwMode || ColorSegmentation;
            return (bwMode && ColorSegmentation) || (Posterize && posterize);
        }
    }

    /// <summary>
    /// A key for these settings as one page's colour work — every setting,
    /// snapshotted, so pages running the same colour treatment share one render;
    /// the imported palette (not part of the settings record) is keyed beside it.
    /// Empty when there is nothing to key.
    /// </summary>
    public static string KeyOf(ColourSettings? settings)
    {
        // Settings that do nothing share the empty key.
        if (settings is null || settings.IsNone) return "";
        // The imported palette is ignored by JSON, so it is added by hand: each entry is twelve
        // hex digits (colour then match), with commas between entries.
        string palette = settings.PaletteColours is { } colours
            ? string.Join(",", colours.Select(c =>
                $"{c.Colour.R:x2}{c.Colour.G:x2}{c.Colour.B:x2}{c.Match.R:x2}{c.Match.G:x2}{c.Match.B:x2}"))
            : "";
        return System.Text.Json.JsonSerializer.Serialize(settings, CoreJson.Default.ColourSettings) + "|" + palette;
    }

    /// <summary>Rounds a step count, kept between 2 and 256, to the nearest power of two the quantiser works in.</summary>
    public static int PowerOfTwo(int colours)
    {
        // 3 gives log2 ≈ 1.58, rounded to 2, so 4; 5 gives 4; 6 gives 8; 0 is clamped to 2; 300 is
        // clamped to 256.
        int clamped = Math.Clamp(colours, 2, 256);
        return 1 << (int)Math.Round(Math.Log2(clamped));
    }
}

/// <summary>Which setting groups a "synchronise this group" takes from another page.</summary>
public enum ColourGroup
{
    /// <summary>The mode and everything inside it.</summary>
    Mode,

    /// <summary>The indexed colours and their dither.</summary>
    Colours,

    /// <summary>The speckle removal.</summary>
    Despeckling,
}
