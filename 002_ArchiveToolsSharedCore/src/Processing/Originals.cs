using System.Text.RegularExpressions;

namespace ArchiveTools.Shared.Processing;

/// <summary>Deriving an item's page list from its ORIGINAL images, and judging how a set has been numbered.</summary>
public static partial class Originals
{
    /// <summary>Lower-cased extensions the pipeline reads as a page — TIFF, plus PNG.</summary>
    public static readonly string[] Extensions = { ".tif", ".tiff", ".png" };

    /// <summary>The directory's images, sorted as a person would sort them — <c>page_2</c> before <c>page_10</c>.</summary>
    public static IReadOnlyList<string> Enumerate(string directory) =>
        !Directory.Exists(directory)
            ? Array.Empty<string>()
            : Directory.EnumerateFiles(directory).Where(IsImage).OrderBy(Path.GetFileName, NaturalComparer.Instance).ToList();

    /// <summary>Whether <paramref name="path"/> is one of the pipeline's image types.</summary>
    public static bool IsImage(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the names' numeric suffixes do not all pad to the same width — the upload's pages are not numbered alike.</summary>
    public static bool HasInconsistentPadding(IEnumerable<string> paths) =>
        paths.Select(path => TrailingDigits().Match(Path.GetFileNameWithoutExtension(path) ?? "")).Where(m => m.Success).Select(m => m.Value.Length).Distinct().Count() > 1;

    /// <summary>
    /// Only digits that end the name count, so "p1" and "p10" give widths 1 and 2 and are judged
    /// inconsistent, while "p01" and "p10" agree. Names without trailing digits are skipped, and
    /// fewer than two distinct widths yields false.
    /// </summary>
    [GeneratedRegex(@"\d+$")]
    private static partial Regex TrailingDigits();
}
