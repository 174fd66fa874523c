namespace ArchiveTools.Shared.Processing;

/// <summary>
/// Size, firmness and strength of one tool's pen.
/// </summary>
public sealed class RetouchPen
{
    /// The pen's diameter in pixels.
    public double Size { get; set; } = 12;

    /// Of the pen that is firm ink, the hard middle's share of the diameter: 1 a firm dab, 0 a brush that falls off all the way to its edge.
    public double Hardness { get; set; } = 1;

    /// How strongly the pen lays, 0 to 1.
    public double Opacity { get; set; } = 1;
}
