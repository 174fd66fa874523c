using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// How a working region is cut out: whether it feathers its edge or is as crisp as the detection can make it.
public sealed class SelectOptions
{
    /// Whether the shape's edge is feathered, over `FeatherRadius` pixels.
    public bool Feather { get; set; }
    public bool Antialias { get; set; } = true;
    /// <summary>
    /// This is used only while Feather is on; FeatherNow is 0 otherwise.
    /// </summary>
    public double FeatherRadius { get; set; } = 10;

    /// The feathering asked for on a shape's edge, `0` when the edge is held crisp instead.
    public double FeatherNow => Feather ? FeatherRadius : 0;
}
