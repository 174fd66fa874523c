using System.Collections.Concurrent;
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// <summary>
/// The mapping between the colours a settings block makes on a bitmap and the colours it
/// shows once its colour edits are applied. It is either two colour lists in the same order,
/// matched by nearest colour, or, for grey pictures reduced over the full grey range, a pair
/// of functions.
///
/// For more than <see cref="Most"/> colours no snap exists and nothing is recoloured.
/// </summary>
public sealed class ColourSnap
{
    public const int Most = 256;

    private readonly Bgr[] _made, _shown;
    private readonly Func<Bgr, Bgr>? _shows, _keeps;
    /// <summary>
    /// Nearest-index caches keyed by colour packed as 0xRRGGBB. Of and Keep share the first because
    /// both search the shown list.
    /// </summary>
    private readonly ConcurrentDictionary<int, int> _nearestShown = new(), _nearestMade = new();

    private ColourSnap(Bgr[] made, Bgr[] shown, Func<Bgr, Bgr>? shows = null, Func<Bgr, Bgr>? keeps = null)
    { _made = made; _shown = shown; _shows = shows; _keeps = keeps; }

    /// <summary>The colours the block leaves, in the order the form's colours come from.</summary>
    public IReadOnlyList<Bgr> Colours => _shown;

    /// <summary>The colour a displayed pixel was painted, brought back to the colour it was made.</summary>
    public Bgr Of(Bgr painted) => _shows is { } f ? f(painted) : _shown[Index(_nearestShown, _shown, painted)];

    /// <summary>The colour a made pixel is painted when it is displayed.</summary>
    public Bgr Paint(Bgr kept) => _shows is { } f ? f(kept) : _shown[Index(_nearestMade, _made, kept)];

    /// <summary>The colour a chosen colour takes when it is recorded.</summary>
    public Bgr Keep(Bgr chosen) => _keeps is { } f ? f(chosen) : _made[Index(_nearestShown, _shown, chosen)];

    /// <summary>
    /// Paints every pixel of a three-byte-per-pixel buffer with the colour it is displayed as.
    /// Does nothing when the made and shown colours are the same.
    /// </summary>
    public void Recolour(byte[] pixels)
    {
        // Returns when the mapping is the identity, so an unchanged picture is not walked.
        if (_shows is null && _made.SequenceEqual(_shown)) return;
        // No predicate: recolour spans the whole picture rather than a selection or a mask.
        for (int i = 0; i + 2 < pixels.Length; i += 3)
        {
            // The loop needs i + 2 inside the buffer, so a trailing part of a pixel is left as it
            // is.
            var c = Paint(new Bgr(pixels[i], pixels[i + 1], pixels[i + 2]));
            (pixels[i], pixels[i + 1], pixels[i + 2]) = (c.B, c.G, c.R);
        }
    }

    /// <summary>
    /// E.g. R=1, G=2, B=3 gives the key 0x010203.
    /// </summary>
    private static int Index(ConcurrentDictionary<int, int> cache, Bgr[] colours, Bgr colour) => cache.GetOrAdd(
        (colour.R << 16) | (colour.G << 8) | colour.B, _ => Nearest(colours, colour));

    private static int Nearest(Bgr[] colours, Bgr colour)
    {
        int found = 0;
        long best = long.MaxValue;
        for (int i = 0; i < colours.Length; i++)
        {
            var c = colours[i];
            // Squared distance keeps the same order as true distance without a root. On a tie the
            // first colour wins, and an exact match stops the search.
            long r = c.R - colour.R, g = c.G - colour.G, b = c.B - colour.B;
            long d = r * r + g * g + b * b;
            if (d < best) { best = d; found = i; if (d == 0) break; }
        }
        return found;
    }

    /// <summary>
    /// Two or more snaps joined, so that several pictures recolour from one edit. Null when any
    /// of them has none or is function based, when there are no colours, or when the whole has
    /// more than <see cref="Most"/> between them.
    /// </summary>
    public static ColourSnap? Joined(IEnumerable<ColourSnap?> snaps)
    {
        var made = new List<Bgr>();
        var shown = new List<Bgr>();
        // Pairs are de-duplicated across snaps. One made colour with two shown colours keeps both,
        // and Nearest then finds the first.
        var seen = new HashSet<(Bgr, Bgr)>();
        foreach (var snap in snaps)
        {
            if (snap is null || snap._shows is not null) return null;
            for (int i = 0; i < snap._made.Length; i++)
                if (seen.Add((snap._made[i], snap._shown[i])))
                {
                    made.Add(snap._made[i]);
                    shown.Add(snap._shown[i]);
                    // Checked after adding, so the 257th distinct pair gives null.
                    if (made.Count > Most) return null;
                }
        }
        return made.Count == 0 ? null : new ColourSnap(made.ToArray(), shown.ToArray());
    }

    /// <summary>
    /// The pairs a block leaves on a picture, or null when it leaves none or more than
    /// <see cref="Most"/>. <paramref name="shows"/> limits the colours to the pixels it marks.
    /// </summary>
    public static ColourSnap? For(Raster made, ColourSettings settings, bool[]? shows = null)
    {
        if (settings is null || settings.IsNone) return null;

        var edits = settings.Edits ?? new();
        if (settings is { ReduceColours: true, ReduceTo: ReduceTarget.Palette, HasPalette: true }
            && (settings.Mode == ColourMode.BlackAndWhite || settings.ColorSegmentation))
        {
            var palette = settings.PaletteColours.Select(p => p.Colour).Distinct().ToArray();
            // Made and shown are the same list here, so Recolour leaves the picture alone.
            return new ColourSnap(palette, palette);
        }

        bool picker = settings.Mode == ColourMode.BlackAndWhite && !settings.Posterize
            && settings.ReduceColours && settings.ReduceTo == ReduceTarget.Grey
            && ColourSettings.PowerOfTwo(settings.Colours) == Most;
        // The full 256-level grey range: mapping goes through grey levels by function rather than
        // through a list.
        if (picker)
        {
            var changed = new Dictionary<byte, Bgr>();
            foreach (var e in edits)
                if (e.From.R == e.From.G && e.From.G == e.From.B) changed[e.From.R] = e.To;
            // DistinctBy keeps the first level for each target colour, so ToDictionary gets no
            // duplicate key.
            var back = changed.DistinctBy(c => c.Value).ToDictionary(c => c.Value, c => c.Key);
            return new ColourSnap([], [], c => changed.TryGetValue(c.Gray, out var g) ? g : AsGrey(c),
                c => back.TryGetValue(c, out var n) ? new Bgr(n, n, n) : AsGrey(c));
        }

        var distinct = new HashSet<Bgr>();
        var pixels = made.Pixels;
        int ch = made.Channels;
        for (int i = 0; i < made.Width * made.Height; i++)
        {
            // shows is indexed by pixel, so it needs Width × Height entries.
            if (shows is not null && !shows[i]) continue;
            var c = ch == 1 ? new Bgr(pixels[i], pixels[i], pixels[i])
                : new Bgr(pixels[i * ch], pixels[i * ch + 1], pixels[i * ch + 2]);
            // Scanning stops at the 257th distinct colour.
            if (distinct.Add(c) && distinct.Count > Most) return null;
        }
        if (distinct.Count == 0) return null;

        var shown = distinct.ToArray();
        var to = new Dictionary<Bgr, Bgr>();
        foreach (var e in edits) to[e.From] = e.To;
        return new ColourSnap(shown, shown.Select(c => to.TryGetValue(c, out var t) ? t : c).ToArray());
    }

    /// <summary>The grey of a colour, as a colour.</summary>
    internal static Bgr AsGrey(Bgr c) => new(c.Gray, c.Gray, c.Gray);
}
