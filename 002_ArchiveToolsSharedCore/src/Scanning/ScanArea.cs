namespace ArchiveTools.Shared.Scanning;

/// <summary>
/// A rectangle in millimetres, origin top-left.
/// Use <c>0,0,<see cref="SourceAbilities.WidthMm"/>,<see cref="SourceAbilities.HeightMm"/></c> for the whole glass.
/// </summary>
public sealed record ScanArea(double X, double Y, double Width, double Height);
