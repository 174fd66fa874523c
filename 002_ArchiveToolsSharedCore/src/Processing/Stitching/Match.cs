namespace ArchiveTools.Shared.Processing.Stitching;

/// One point in one piece, and the point in another piece that must land on it.
public readonly record struct Match(PointD P, PointD Q, double Weight, PointD Normal = default)
{
    /// Whether this point only constrains a placement along one direction.
    public bool OnLine => Normal.X != 0 || Normal.Y != 0;
}
