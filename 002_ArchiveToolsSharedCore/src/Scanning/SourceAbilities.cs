namespace ArchiveTools.Shared.Scanning;

/// <summary>What one source - the flatbed or the feeder - can do.</summary>
public sealed record SourceAbilities(bool Colour, bool Grey, bool BlackWhite, double WidthMm, double HeightMm,
                                    bool AutoSize, IReadOnlyList<int> Resolutions, int OpticalDpi,
                                    IReadOnlyList<ScanFormat> Formats,
                                    // The paper sizes the scanner offers as presets.
                                    IReadOnlyList<ScanFormat> Native)
{
    /// <summary>
    /// These init-only flags default to false, so Gives reports a mode unsupported unless an
    /// initializer sets it. Any mode Gives does not list falls back to Colour.
    /// </summary>
    public bool ColourThreshold { get; init; }
    public bool Auto { get; init; }
    public bool Colour48 { get; init; }
    public bool Grey16 { get; init; }

    /// <summary>Whether the source gives <paramref name="mode"/> natively.</summary>
    public bool Gives(ScanColour mode) => mode switch
    {
        ScanColour.Grey => Grey,
        ScanColour.Colour48 => Colour48,
        ScanColour.Grey16 => Grey16,
        ScanColour.BlackWhite => BlackWhite,
        ScanColour.ColourThreshold => ColourThreshold,
        ScanColour.Auto => Auto,
        _ => Colour,
    };
}
