namespace ArchiveTools.Shared.Processing.Stitching;

/// <summary>Whether a square tile of one plane is found in another where a placement puts it.</summary>
public static class AgreementTiles
{
    /// <summary>The correlation at which a tile agrees.</summary>
    public const double Threshold = 0.7;

    /// <summary>
    /// The tile of <paramref name="a"/>, <paramref name="size"/> a side and centred on (x, y), against
    /// <paramref name="b"/> where <paramref name="iToJ"/> puts it. Null where the tile holds too little to
    /// tell by, or b does not cover it; else a match from the tile's place in b, refined to a fraction of a
    /// pixel where it agrees, to its centre in a, weighed by their correlation.
    /// </summary>
    public static Match? CoverAt(int x, int y, Plane a, Plane b, Similarity iToJ, int size)
    {
        // The whole tile has to lie inside a; its centre is left + size / 2.0.
        int half = size / 2, left = x - half, top = y - half;
        if (left < 0 || top < 0 || left + size > a.Width || top + size > a.Height) return null;

        var mine = new float[size * size];
        double sum = 0, squares = 0;
        int known = 0;
        for (int j = 0; j < size; j++)
            for (int i = 0; i < size; i++)
            {
                float v = a[left + i, top + j];
                mine[j * size + i] = v;
                // Unknown pixels are kept as NaN in the tile but left out of the statistics.
                if (float.IsNaN(v)) continue;
                sum += v;
                squares += v * v;
                known++;
            }
        // A tile of plain paper, or mostly unknown, says nothing either way.
        if (known < mine.Length * 3 / 4 || squares / known - Math.Pow(sum / known, 2) < 9) return null;

        double Score(double dx, double dy)
        {
            double sa = 0, sb = 0, saa = 0, sbb = 0, sab = 0;
            int count = 0;
            for (int j = 0; j < size; j++)
                for (int i = 0; i < size; i++)
                {
                    float va = mine[j * size + i];
                    if (float.IsNaN(va)) continue;
                    // The tile is read in b at each pixel's centre.
                    var at = iToJ.Apply(left + i + .5, top + j + .5);
                    float vb = b.At(at.X + dx, at.Y + dy);
                    if (float.IsNaN(vb)) continue;
                    sa += va; sb += vb; saa += va * va; sbb += vb * vb; sab += va * vb;
                    count++;
                }
            // Three quarters of the known pixels must also be found in b, else the caller gets
            // null.
            if (count < known * 3 / 4) return double.NaN;
            // Pearson correlation over the pixels both planes know; a flat tile in either scores
            // 0.
            double spread = Math.Sqrt(Math.Max(0, saa - sa * sa / count) * Math.Max(0, sbb - sb * sb / count));
            return spread > 1e-9 ? (sab - sa * sb / count) / spread : 0;
        }

        double agreement = Score(0, 0);
        if (double.IsNaN(agreement)) return null;
        var centre = new PointD(left + size / 2.0, top + size / 2.0);
        var there = iToJ.Apply(centre);
        // A tile below the threshold is returned unrefined, carrying its low weight.
        if (agreement < Threshold) return new Match(there, centre, agreement);

        // Refined between the neighbouring shifts, a pixel either way.
        double l = Score(-1, 0), r = Score(1, 0), u = Score(0, -1), d = Score(0, 1);
        // An axis with an unknown neighbour score is not shifted.
        var off = new PointD(double.IsNaN(l + r) ? 0 : PatchMatcher.PeakOffset(l, agreement, r),
            double.IsNaN(u + d) ? 0 : PatchMatcher.PeakOffset(u, agreement, d));
        return new Match(there + off, centre, agreement);
    }
}
