using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// <summary>
/// A picture-retouch adjustment: a black point, a white point and a gamma between the two — a human
/// "Levels" control (1.0 is straight-line contrast). The two points are percentages of full scale; the neutral default changes nothing.
/// </summary>
public sealed record PictureLevels(double BlackPoint = 0, double WhitePoint = 100, double Gamma = 1.0)
{
    /// <summary>No adjustment at all — <see cref="Levelled"/> and <see cref="Unlevelled"/> then leave a pixel as it was.</summary>
    public bool IsNone => BlackPoint <= 0 && WhitePoint >= 100 && Math.Abs(Gamma - 1.0) < 1e-9;

    /// <summary>The 256-entry grey-to-grey table these adjustments describe.</summary>
    public byte[] Table() => Raster.LevelTable(BlackPoint, WhitePoint, Gamma);

    /// <summary>The colour a pixel takes once this adjustment has been applied to each of its channels.</summary>
    public Bgr Levelled(Bgr colour)
    {
        // One table serves all three channels, so each channel is levelled the same way rather
        // than by overall brightness.
        var table = Table();
        return new Bgr(table[colour.B], table[colour.G], table[colour.R]);
    }

    /// <summary>The nearest colour the adjustment could have produced the one seen from — an eye-dropper pick is
    /// read back through the curve before it reaches the palette. Not an exact inverse, since levelling is a quantisation.</summary>
    public Bgr Unlevelled(Bgr colour)
    {
        var table = Table();
        byte Back(byte seen)
        {
            // Of the 256 greys, the one the curve maps closest to what was seen — nearest rather than exact, since
            // the curve need not reach every value.
            var best = 0;
            // Strict less-than keeps the lowest grey on a tie, so when several greys map to the
            // same value, the darkest input is read back. The scan starts at 1 because grey 0 is
            // already the first candidate.
            for (var i = 1; i < 256; i++) if (Math.Abs(table[i] - seen) < Math.Abs(table[best] - seen)) best = i;
            return (byte)best;
        }
        return new Bgr(Back(colour.B), Back(colour.G), Back(colour.R));
    }
}
