namespace ArchiveTools.Shared.Scanning;

/// <summary>
/// A standard paper size, in millimetres – for figuring out whether a piece of glass is that size
/// </summary>
public sealed record PaperSize(string Name, double WidthMm, double HeightMm)
{
    /// <summary>
    /// The tolerance is half a millimetre either way, on each side separately. Width is compared
    /// only with width, so a size measured turned on its side does not match.
    /// </summary>
    private const double Tolerance = 0.5;

    /// <summary>
    /// Whether a scanned piece of glass measures this, to within a small margin – scans are never quite millimetre-exact
    /// </summary>
    public bool Matches(double width, double height) =>
        Math.Abs(width - WidthMm) <= Tolerance && Math.Abs(height - HeightMm) <= Tolerance;

    /// <summary>
    /// Whether this sheet would fit on a piece of glass measuring the given size – within the tolerance so a sheet a hair's breadth from filling the glass still counts
    /// </summary>
    public bool Fits(double glassWidth, double glassHeight) =>
        WidthMm <= glassWidth + Tolerance && HeightMm <= glassHeight + Tolerance;
}
