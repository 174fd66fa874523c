namespace ArchiveTools.Shared.Processing;

/// <summary>The formats a picture is written in.</summary>
public enum OutputFormat
{
    Tiff,
    Png,
    Jpeg,
}

/// <summary>How the samples of a TIFF are compressed.</summary>
public enum TiffCompression
{
    None,
    Lzw,
    Deflate,
    Packbits,
    CcittG4,
    Jpeg,
}

/// <summary>Orders names as a person reads them: the numbers in them by their value, so "page_2" comes before "page_10".</summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        // Null sorts before any string; two nulls are equal.
        if (x is null || y is null) return x is null ? y is null ? 0 : -1 : 1;
        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
            {
                int si = i, sj = j;
                while (i < x.Length && char.IsAsciiDigit(x[i])) i++;
                while (j < y.Length && char.IsAsciiDigit(y[j])) j++;
                // Without leading zeros, runs compare by length, then digit by digit. No number is
                // parsed, so a run of any length works, and runs differing only in leading zeros
                // compare equal.
                var a = x.AsSpan(si, i - si).TrimStart('0');
                var b = y.AsSpan(sj, j - sj).TrimStart('0');
                int order = a.Length != b.Length ? a.Length.CompareTo(b.Length) : a.CompareTo(b, StringComparison.Ordinal);
                if (order != 0) return order;
                continue;
            }
            // Other characters compare one at a time, ignoring case.
            int c = string.Compare(x, i, y, j, 1, StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
            i++;
            j++;
        }
        // When one name is a prefix of the other, the shorter comes first.
        return (x.Length - i).CompareTo(y.Length - j);
    }
}
