using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace ArchiveTools.Shared.Scanning;

/// <summary>
/// A file name split around a counter – the auto-name used while scanning. The last run of digits is the counter, the rest is a fixed prefix and
/// suffix; <c>Name</c> renders it, and the suffix lets a counter keep the extension inside its own value so the name still sorts into its sequence 
/// (<c>Page</c>, <c>0002</c>, <c>.jpg</c> reads a file <c>Page0002.jpg</c>). With no digits at all, the counter is <see cref="BigInteger.One"/> and the base is the prefix, 
/// so <c>Of("Page")</c> is <c>Page1</c> and its <see cref="Next"/> is <c>Page2</c>.
/// 
/// The counter is arbitrary-precision, so a run can never overflow.
/// </summary>
public sealed partial record NameCounter(string Before, BigInteger Number, int Width, string After)
{
    /// <summary>
    /// The last run of digits is the counter; everything either side of it is kept verbatim.
    /// </summary>
    public static NameCounter Of(string baseName)
    {
        MatchCollection digits = Digits().Matches(baseName);
        if (digits.Count is 0)
            return new NameCounter(baseName, BigInteger.One, 0, "");

        // Only the last run counts: "Vol2_p015" counts from 15 and keeps "Vol2_p" as the prefix.
        Match counter = digits[^1];
        // Width is the run's length, so Name restores leading zeros: "Scan007b" gives "Scan", 7,
        // width 3, "b".
        return new NameCounter(baseName[..counter.Index], BigInteger.Parse(counter.Value, CultureInfo.InvariantCulture), counter.Length, baseName[(counter.Index + counter.Length)..]);
    }

    /// <summary>
    /// The name itself – the counter padded back to its original width and between its prefix and suffix
    /// </summary>
    public string Name => Before + Number.ToString(CultureInfo.InvariantCulture).PadLeft(Width, '0') + After;

    /// <summary>
    /// Width stays fixed and PadLeft never trims, so "Page99" is followed by "Page100".
    /// </summary>
    public NameCounter Next => this with { Number = Number + 1 };

    /// <summary>
    /// The counters starting here and counting up, leaving out any whose name plus the extension already exists as a file in the folder
    /// </summary>
    public IEnumerable<NameCounter> Free(string folder, string extension)
    {
        // Read once, when enumeration starts, so files created later go unseen; names match
        // ignoring case, and a missing folder leaves every name free.
        HashSet<string> taken = Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder).Select(Path.GetFileName).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase)
            : [];

        // Never ends on its own; callers must stop it, for instance with First or Take.
        for (NameCounter name = this;; name = name.Next)
            if (!taken.Contains(name.Name + extension))
                yield return name;
    }

    /// <summary>
    /// Any run of digits at all – <c>.Count == 0</c> says the name has none, which <see cref="Of"/> treats separately.
    /// </summary>
    [GeneratedRegex(@"[0-9]+")]
    private static partial Regex Digits();
}
