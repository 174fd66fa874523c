namespace ArchiveTools.Shared.Scanning;

/// <summary>
/// Every standard size a scan might be
/// </summary>
public static class PaperSizes
{
    /// <summary>
    /// Width then height, in millimetres (Letter's 8.5 in is 215.9); this order is also the order
    /// Fitting returns.
    /// </summary>
    public static readonly IReadOnlyList<PaperSize> All =
    [
        new("A3", 297, 420), new("A4", 210, 297), new("A5", 148, 210), new("A6", 105, 148),
        new("B4", 250, 353), new("B5", 176, 250),
        new("Letter", 215.9, 279.4), new("Legal", 215.9, 355.6),
        new("10 × 15 cm", 100, 150), new("13 × 18 cm", 130, 180),
    ];

    /// <summary>
    /// The sizes that would fit on glass of the given size, in the order of <see cref="All"/>
    /// </summary>
    public static IReadOnlyList<PaperSize> Fitting(double glassWidth, double glassHeight) => [.. All.Where(p => p.Fits(glassWidth, glassHeight))];
}
