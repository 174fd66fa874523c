namespace ArchiveTools.Shared.Processing.Stitching;

/// Places the pieces other than the first all at once instead of one at a time, the first being
/// held still.
public static class GlobalFit
{
    /// Re-fits every one of them against all of the matches at once rather than one at a time, so
    /// each placement has to agree with every other rather than with whichever of its neighbours
    /// had already been settled.
    public static Dictionary<int, Similarity> Solve(
        IReadOnlyList<int> parts,
        IReadOnlyDictionary<(int, int), List<Match>> matches,
        IReadOnlyDictionary<int, Similarity> start)
    {
        // parts[0] is held still, and every other part gets four unknowns (A, B, Tx, Ty) at index
        // times four; parts must not be empty, and start must hold every part.
        List<int> others = parts.Skip(1).ToList();
        var index = others.Select((p, n) => (p, n)).ToDictionary(t => t.p, t => t.n);
        int fixedPart = parts[0];
        int unknowns = others.Count * 4;
        var placed = parts.ToDictionary(p => p, p => start[p]);
        // With a single part there is nothing to solve.
        if (unknowns == 0)
        {
            return placed;
        }
        // The unknowns enter linearly, so passes after the first differ only in weights re-derived
        // from the previous placements.
        for (int pass = 0; pass < 4; pass++)
        {
            var normal = new double[unknowns, unknowns];
            var rhs = new double[unknowns];
            // Built once per pass and reused for every match rather than allocated for each.
            var row = new double[8];
            var at = new int[8];
            foreach (var ((i, j), pairs) in matches)
            {
                if (!placed.ContainsKey(i) || !placed.ContainsKey(j))
                {
                    continue;
                }
                foreach (var match in pairs)
                {
                    // Matches that only constrain along a normal are left out of this fit.
                    if (match.OnLine)
                        continue;
                    // How far the current placements land the two points of the match apart.
                    PointD apart = placed[i].Apply(match.P) - placed[j].Apply(match.Q);
                    double gap = apart.Length;
                    // After the first pass, a match more than two pixels apart is weighted down by
                    // how far apart it is.
                    double weight = match.Weight * (pass == 0 || gap <= 2 ? 1 : 2 / gap);
                    // Side 0 is the x equation and side 1 the y; each fills at most eight
                    // coefficients, or four when one piece is the fixed one.
                    for (int side = 0; side < 2; side++)
                    {
                        int used = 0;
                        double constant = 0;
                        Accumulate(i, match.P, 1, side, ref used, ref constant);
                        Accumulate(j, match.Q, -1, side, ref used, ref constant);
                        for (int x = 0; x < used; x++)
                        {
                            // The fixed piece's share moves to the known side, giving the normal
                            // equations sum of w·rowᵀ·row against −w·row·constant.
                            rhs[at[x]] -= weight * row[x] * constant;
                            for (int y = 0; y < used; y++)
                            {
                                normal[at[x], at[y]] += weight * row[x] * row[y];
                            }
                        }
                    }
                }
            }
            // Each unknown is held towards where its piece already is: firmly for the rotation and
            // scale, barely for the shift.
            for (int k = 0; k < unknowns; k++)
            {
                Similarity current = placed[others[k / 4]];
                double value = (k % 4) switch
                {
                    0 => current.A,
                    1 => current.B,
                    2 => current.Tx,
                    _ => current.Ty,
                };
                // The tiny hold on the shifts keeps the system solvable for a piece no match
                // reaches, without noticeably pulling it.
                double hold = k % 4 < 2 ? 1000 : 1e-6;
                normal[k, k] += hold;
                rhs[k] += hold * value;
            }
            var solution = Solve(normal, rhs);
            foreach (int p in others)
            {
                int column = index[p] * 4;
                placed[p] = new(solution[column], solution[column + 1], solution[column + 2], solution[column + 3]);
            }

            // One axis of one point of a match: the coefficients it puts on the unknowns of its
            // piece, or, for the piece being held still, what it adds to the known side.
            void Accumulate(int part, PointD point, double sign, int axis, ref int used, ref double constant)
            {
                // These are the coefficients of (A, B, Tx, Ty) in x = A·X − B·Y + Tx and y = B·X +
                // A·Y + Ty.
                Span<double> coefficients = axis == 0
                    ? [point.X, -point.Y, 1, 0]
                    : [point.Y, point.X, 0, 1];
                if (part == fixedPart)
                {
                    var a = placed[part];
                    constant += sign * (coefficients[0] * a.A + coefficients[1] * a.B + coefficients[2] * a.Tx + coefficients[3] * a.Ty);
                    return;
                }
                for (int k = 0; k < 4; k++)
                {
                    row[used] = sign * coefficients[k];
                    at[used] = index[part] * 4 + k;
                    used++;
                }
            }
        }
        return placed;
    }

    /// Gaussian elimination with partial pivoting.
    private static double[] Solve(double[,] a, double[] b)
    {
        int n = b.Length;
        var m = (double[,])a.Clone();
        var x = (double[])b.Clone();
        for (int column = 0; column < n; column++)
        {
            int pivot = column;
            for (int row = column + 1; row < n; row++)
            {
                if (Math.Abs(m[row, column]) > Math.Abs(m[pivot, column]))
                {
                    pivot = row;
                }
            }
            if (pivot != column)
            {
                for (int j = 0; j < n; j++)
                {
                    (m[column, j], m[pivot, j]) = (m[pivot, j], m[column, j]);
                }
                (x[column], x[pivot]) = (x[pivot], x[column]);
            }
            double diagonal = m[column, column];
            // A near-zero pivot leaves the column uneliminated, and back substitution then sets
            // that unknown to 0 instead of dividing.
            if (Math.Abs(diagonal) < 1e-12)
            {
                continue;
            }
            for (int row = column + 1; row < n; row++)
            {
                double factor = m[row, column] / diagonal;
                if (factor == 0)
                {
                    continue;
                }
                for (int j = column; j < n; j++)
                {
                    m[row, j] -= factor * m[column, j];
                }
                x[row] -= factor * x[column];
            }
        }
        for (int row = n - 1; row >= 0; row--)
        {
            double sum = x[row];
            for (int j = row + 1; j < n; j++)
            {
                sum -= m[row, j] * x[j];
            }
            x[row] = Math.Abs(m[row, row]) < 1e-12 ? 0 : sum / m[row, row];
        }
        return x;
    }
}
