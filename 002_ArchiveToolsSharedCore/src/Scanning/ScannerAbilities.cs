namespace ArchiveTools.Shared.Scanning;

/// <summary>What a scanner can do.</summary>
public sealed record ScannerAbilities(SourceAbilities? Flatbed, SourceAbilities? Feeder, bool Duplex,
                                      IReadOnlyList<int> Resolutions, int OpticalDpi, IReadOnlyList<ScanFormat> Formats)
{
    // Brightness and contrast ranges - null where the scanner does not report them.
    public ScannerLevel? Brightness { get; init; }
    /// <summary>
    /// Init-only and outside the positional constructor, so it stays null unless set in an object
    /// initializer.
    /// </summary>
    public ScannerLevel? Contrast { get; init; }
}
