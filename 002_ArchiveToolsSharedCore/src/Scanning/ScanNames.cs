/*
 * Chooses the next free four-digit name in an originals folder and writes scanned picture bytes
 * there without overwriting anything. Next starts one above the highest number found in image
 * names and skips any stem already used by any file. Write calls Next in a loop until it claims a
 * path.
 */
using System.Text.RegularExpressions;
using ArchiveTools.Shared.Processing;

namespace ArchiveTools.Shared.Scanning;

public static partial class ScanNames
{
    public static string Next(string originals)
    {
        var stems = Directory.Exists(originals)
            ? Directory.EnumerateFiles(originals).Select(Path.GetFileNameWithoutExtension).OfType<string>().ToList()
            : [];
        // For example, images "scan12.jpg" and "0007.png" give 12, so the first candidate is
        // "0013".
        var max = Directory.Exists(originals)
            ? Directory.EnumerateFiles(originals).Where(Originals.IsImage).Select(Number).DefaultIfEmpty(0).Max()
            : 0;
        var taken = stems.ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var value = max + 1; ; value++)
        {
            // D4 pads to at least four digits, so 5 gives "0005" while 12345 keeps all five
            // digits.
            var name = value.ToString("D4");
            if (!taken.Contains(name))
                return name;
        }
    }

    public static string Write(string originals, ScannedPicture picture)
    {
        Directory.CreateDirectory(originals);
        while (true)
        {
            var name = Next(originals) + picture.Extension;
            var path = Path.Combine(originals, name);
            // The flag stays false until CreateNew opens the file. The loop retries only when
            // creation failed because the path now exists, and errors during the write itself
            // propagate.
            var created = false;
            try
            {
                using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                created = true;
                file.Write(picture.Data);
                return path;
            }
            catch (IOException) when (!created && File.Exists(path))
            {
            }
        }
    }

    private static int Number(string path)
    {
        var numbers = Digits().Matches(Path.GetFileNameWithoutExtension(path));
        // Only the last digit run counts. A run too large for int fails TryParse and counts as 0.
        return numbers.Count > 0 && int.TryParse(numbers[^1].Value, out var value) ? value : 0;
    }

    [GeneratedRegex(@"\d+")]
    private static partial Regex Digits();
}
