/*
 * Carries a stitch's output: the assembled raster, seam and break points, hole rectangles as X, Y,
 * W, H, and a Similarity for each integer key.
 */
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing.Stitching;

public sealed class StitchResult
{
    public required Raster Sheet { get; init; }
    public required List<PointD> Seams { get; init; }
    public required List<PointD> Breaks { get; init; }
    public required List<(int X, int Y, int W, int H)> Holes { get; init; }
    public required Dictionary<int, Similarity> Places { get; init; }
    /// <summary>
    /// Unlike the other members this is not required, so an initializer may leave it null.
    /// </summary>
    public bool[] Covered { get; init; }
}
