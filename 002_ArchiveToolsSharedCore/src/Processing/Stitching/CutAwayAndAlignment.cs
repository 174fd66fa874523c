namespace ArchiveTools.Shared.Processing.Stitching;

using ArchiveTools.Shared.Processing.Imaging;

/// <remarks>One piece to stitch: the picture, its place if known, and what of it is not to be used.</remarks>
public sealed class StitchInput
{
    /// <summary>The picture.</summary>
    public required Raster Image { get; init; }
    /// <summary>Where it goes, if told.</summary>
    public Similarity? Placed { get; init; }
    /// <summary>
    /// Pixels of the picture not to be matched on, laid out as the picture's own pixels; absent, all are usable.
    /// </summary>
    public bool[]? Unused { get; init; }
    /// <summary>
    /// Parts of the picture to leave out, each a closed polygon in the picture's own coordinates.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<PointD>> CutAways { get; init; } = Array.Empty<IReadOnlyList<PointD>>();
}

/// <summary>
/// Where each piece lies on the sheet, with the warps found for them, the matches between pairs, and the pieces
/// that could not be matched.
/// </summary>
public sealed class Alignment
{
    /// <summary>The side of a cell of the usable masks, in pixels.</summary>
    public const int Cell = 4;

    /// <summary>Each piece's place on the sheet.</summary>
    public Dictionary<int, Similarity> Places { get; } = new();

    /// <summary>The warp found for a piece, where one was found.</summary>
    public Dictionary<int, WarpField> Warps { get; } = new();

    /// <summary>The matches between pairs of pieces.</summary>
    public Dictionary<(int From, int To), List<Match>> Matches { get; } = new();

    /// <summary>The pieces to which nothing could be matched.</summary>
    public List<int> Unmatched { get; } = new();

    /// <summary>The pieces taken only where they were put.</summary>
    public List<int> AsPut { get; } = new();

    /// <summary>
    /// Usable holds one mask per piece, one byte per Cell-by-Cell block of pixels, with
    /// UsableWidth[part] cells to a row.
    /// </summary>
    internal Alignment(IReadOnlyList<StitchInput> parts, byte[][] usable, int[] usableWidth)
    {
        Parts = parts;
        Usable = usable;
        UsableWidth = usableWidth;
    }

    public IReadOnlyList<StitchInput> Parts { get; }
    public byte[][] Usable { get; }
    internal int[] UsableWidth { get; }

    /// <summary>
    /// True only when no piece carries an Unused mask, and also when there are no pieces at all.
    /// </summary>
    public bool Scans => Parts.All(p => p.Unused is null);

    /// <summary>The sheet's width.</summary>
    public int Width { get; internal set; }

    /// <summary>The sheet's height.</summary>
    public int Height { get; internal set; }

    /// <summary>Whether a point of a piece lies inside it, is not marked unused, and falls in a usable cell.</summary>
    public bool IsUsable(int part, PointD p)
    {
        Raster image = Parts[part].Image;
        if (p.X < 0 || p.Y < 0 || p.X >= image.Width || p.Y >= image.Height)
            return false;
        bool[]? unused = Parts[part].Unused;
        // Unused is laid out row by row at the picture's width; a null mask lets every pixel
        // through.
        if (unused?[(int)p.Y * image.Width + (int)p.X] == true)
            return false;
        int w = UsableWidth[part];
        // A point (9.5, 13) falls in cell column 2, row 3, so it reads byte 3 * w + 2.
        return Usable[part][(int)(p.Y / Cell) * w + (int)(p.X / Cell)] != 0;
    }

    /// <summary>
    /// Whether a point of a piece lies inside it and outside all of its cut-aways.
    /// </summary>
    public bool IsKept(int part, PointD p)
    {
        Raster image = Parts[part].Image;
        if (p.X < 0 || p.Y < 0 || p.X >= image.Width || p.Y >= image.Height)
            return false;
        foreach (IReadOnlyList<PointD> cutAway in Parts[part].CutAways)
            if (Inside(cutAway, p))
                return false;
        return true;
    }

    /// <summary>Whether a point is in a closed polygon: odd numbers of edges crossed towards infinity from it.</summary>
    private static bool Inside(IReadOnlyList<PointD> polygon, PointD p)
    {
        bool inside = false;
        // j trails i, so the first edge joins the last vertex to the first and the polygon needs
        // no repeated closing point. With fewer than two vertices nothing is ever inside.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            PointD a = polygon[i], b = polygon[j];
            // Crossed if the edge straddles the point's height and the point is to the left of it.
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>Where a point of the sheet lies on a piece.</summary>
    public PointD ToPart(int part, PointD c)
    {
        // A piece with no warp is moved by its place alone.
        PointD warped = Warps.TryGetValue(part, out WarpField? field) ? field.At(c) : default;
        // Every piece asked about must already have a place, or the lookup throws.
        Similarity place = Places[part];
        // ToSheet adds the warp at the sheet point after placing, so here it is taken off first
        // and only then is the place undone.
        return place.Inverse().Apply(c - warped);
    }

    /// <summary>Where a point of a piece lies on the sheet.</summary>
    public PointD ToSheet(int part, PointD p)
    {
        PointD sheet = Places[part].Apply(p);
        if (!Warps.TryGetValue(part, out WarpField? field))
            return sheet;
        // The warp is read at the sheet point being sought, so sheet = place(p) + warp(sheet) is
        // solved by repeating it. Six rounds is a fixed count, with no check that the result has
        // settled.
        for (int i = 0; i < 6; i++)
            sheet = Places[part].Apply(p) + field.At(sheet);
        return sheet;
    }
}
