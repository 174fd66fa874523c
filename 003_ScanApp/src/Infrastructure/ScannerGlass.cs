namespace ScanApp.Infrastructure;

/// <summary>
/// The size a scanner's glass says it is, and the size typed instead. Millimetres always underneath; zero is no size of its own, so the scanner's word is taken.
/// </summary>
public sealed class ScannerGlass
{
    /// <summary>What the scanner said.</summary>
    public double SaidWidth { get; set; }
    /// <summary>
    /// Millimetres, the same as SaidWidth.
    /// </summary>
    public double SaidHeight { get; set; }

    /// <summary>What was typed instead; zero when nothing was, which is to take what the scanner said.</summary>
    public double Width { get; set; }
    /// <summary>
    /// Zero here likewise means nothing was typed, so SaidHeight stands.
    /// </summary>
    public double Height { get; set; }

    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public string Name { get; set; } = "";
}
