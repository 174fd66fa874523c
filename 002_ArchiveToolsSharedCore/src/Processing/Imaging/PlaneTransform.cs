namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>
/// An affine transform of the plane: the four numbers of its matrix and its offset.
/// </summary>
public readonly record struct PlaneTransform(
        double M11, double M12, double M21, double M22, double OffsetX, double OffsetY)
{
    /// <summary>Nothing is moved: what is drawn stays exactly where it was to start with.</summary>
    public static readonly PlaneTransform Identity = new(1, 0, 0, 1, 0, 0);

    /// <summary>A straight slide along both axes, with nothing magnified or turned.</summary>
    public static PlaneTransform Move(double x, double y) => new(1, 0, 0, 1, x, y);

    /// <summary>Where this matrix puts a point.</summary>
    public (double X, double Y) Apply(double x, double y) =>
        (x * M11 + y * M21 + OffsetX, x * M12 + y * M22 + OffsetY);

    /// <summary>
    /// The transform that does first what this one does and then what <paramref name="next"/>
    /// does – the product of the two matrices.
    /// </summary>
    public PlaneTransform Then(PlaneTransform next) => new(
        M11 * next.M11 + M12 * next.M21,
        M11 * next.M12 + M12 * next.M22,
        M21 * next.M11 + M22 * next.M21,
        M21 * next.M12 + M22 * next.M22,
        OffsetX * next.M11 + OffsetY * next.M21 + next.OffsetX,
        OffsetX * next.M12 + OffsetY * next.M22 + next.OffsetY);

    /// <summary>The undoing of this transform.</summary>
    public PlaneTransform Inverted()
    {
        var det = M11 * M22 - M12 * M21;
        // Only a determinant of zero or within 1e-300 of it is refused, so a nearly flat transform
        // still inverts, into very large numbers.
        if (Math.Abs(det) < 1e-300)
        {
            throw new InvalidOperationException("The transform cannot be undone.");
        }
        // The new offset is the old one negated and sent through the inverted matrix; Move(3, 4)
        // gives det 1 and offsets (-3, -4).
        return new(
            M22 / det,
            -M12 / det,
            -M21 / det,
            M11 / det,
            (M21 * OffsetY - M22 * OffsetX) / det,
            (M12 * OffsetX - M11 * OffsetY) / det);
    }
}
