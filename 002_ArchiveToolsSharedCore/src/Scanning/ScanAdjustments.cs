namespace ArchiveTools.Shared.Scanning;

using System.Text.Json.Serialization;
using ArchiveTools.Shared.Processing.Imaging;

/// <summary>Image adjustments and a threshold cut, applied right after each scan.</summary>
public sealed record ScanAdjustments
{
    public static ScanAdjustments None { get; } = new();
    /// <summary>
    /// Maps each byte v to 255 − v. It is used alone when only inversion applies.
    /// </summary>
    private static readonly byte[] Inverse = Enumerable.Range(0, 256).Select(v => (byte)(255 - v)).ToArray();

    public int Brightness { get; init; } //  -100 … 100
    public int Contrast { get; init; } //    -100 … 100
    public int Black { get; init; } //       at or below this, full black
    public int White { get; init; } = 255; // at or above this, pure white
    public double Gamma { get; init; } = 1.0;
    public int Threshold { get; init; } = 128; // the cut a thresholded scan uses
    public bool Invert { get; init; }
    public bool Descreen { get; init; }

    /// <summary>The point-by-point half of the adjustments, baked into a lookup table.</summary>
    public byte[] Table()
    {
        var levels = Raster.LevelTableOfLevels(Black, White, Gamma);
        // Brightness becomes −0.5 … 0.5. Negative values scale towards black; positive values pull
        // towards white. For example, 50 takes 0.4 to 0.55.
        var brightness = Math.Clamp(Brightness, -100, 100) / 200.0;
        // Contrast 0 gives a slope of tan(π/4) = 1. The factor 0.999 keeps ±100 short of a flat
        // line or a vertical one.
        var slope = Math.Tan((Math.Clamp(Contrast, -100, 100) / 100.0 * 0.999 + 1) * Math.PI / 4);
        var table = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            var v = (Invert ? 255 - i : i) / 255.0;
            v = brightness < 0 ? v * (1 + brightness) : v + (1 - v) * brightness;
            v = (v - 0.5) * slope + 0.5;
            // Levels run last, on the value already adjusted and clamped.
            table[i] = levels[(int)Math.Round(Math.Clamp(v, 0, 1) * 255)];
        }
        return table;
    }

    /// <summary>The same point-by-point adjustments as a lookup table for sixteen-bit samples.</summary>
    public ushort[] Table16()
    {
        var brightness = Math.Clamp(Brightness, -100, 100) / 200.0;
        var slope = Math.Tan((Math.Clamp(Contrast, -100, 100) / 100.0 * 0.999 + 1) * Math.PI / 4);
        // Keeps the division finite when White equals Black.
        var span = Math.Max(1e-9, White - Black);
        var table = new ushort[ushort.MaxValue + 1];
        for (var i = 0; i <= ushort.MaxValue; i++)
        {
            var v = (Invert ? ushort.MaxValue - i : i) / (double)ushort.MaxValue;
            v = brightness < 0 ? v * (1 + brightness) : v + (1 - v) * brightness;
            v = Math.Clamp((v - 0.5) * slope + 0.5, 0, 1);
            // Black and White are on the 0 … 255 scale, so the sample is scaled to it first.
            var level = Math.Clamp((v * 255 - Black) / span, 0, 1);
            // Gamma bends the levels by 1 / Gamma. For example, with Gamma 2 a level of 0.25
            // becomes 0.5.
            table[i] = (ushort)Math.Clamp(Math.Round(ushort.MaxValue * Math.Pow(level, 1 / Gamma)), 0, ushort.MaxValue);
        }
        return table;
    }

    /// <summary>True when every table is the identity, so the adjustments cost nothing.</summary>
    public bool KeepsValues
        => !Invert && Brightness == 0 && Contrast == 0 && Black <= 0 && White >= 255
           && Math.Abs(Gamma - 1) < 1e-9;

    /// <summary>Adjusts the scan in place, and descreens it when asked; a picture of nothing but black
    /// and white scanned as Auto is only inverted, if at all.</summary>
    public void Apply(Raster picture, ScanKind kind)
    {
        // A pure black-and-white Auto scan skips descreening and the table, so it keeps only its
        // two values.
        if (kind == ScanKind.Auto && BlackAndWhite(picture))
        {
            if (Invert) Map(picture, Inverse);
            return;
        }

        // Descreening runs before the table, and never on Colour8.
        if (Descreen && kind != ScanKind.Colour8)
            Descreening.Apply(picture, picture.Dpi);
        if (!KeepsValues)
            Map(picture, Table());
    }

    /// <summary>Adjusts a deep picture in place, descreening it first when asked.</summary>
    public void Apply(DeepRaster picture)
    {
        // A deep picture is descreened whatever its kind.
        if (Descreen)
            Descreening.Apply(picture, picture.Dpi);
        if (KeepsValues)
            return;
        var table = Table16();
        var pixels = picture.Pixels;
        Parallel.For(0, picture.Height, y =>
        {
            foreach (ref var sample in pixels.AsSpan(y * picture.Stride, picture.Stride))
                sample = table[sample];
        });
    }

    private static void Map(Raster picture, byte[] table)
    {
        var pixels = picture.Pixels;
        Parallel.For(0, picture.Height, y =>
        {
            foreach (ref var v in pixels.AsSpan(y * picture.Stride, picture.Stride))
                v = table[v];
        });
    }

    /// <summary>True when a grey picture holds nothing but black and white samples.</summary>
    public static bool BlackAndWhite(Raster picture)
        => picture.IsGray && !picture.Pixels.AsSpan().ContainsAnyExcept((byte)0, (byte)255);

    /// <summary>The picture's tone histogram after the adjustments — the graph under the sliders,
    /// so the user sees what each change does.</summary>
    public long[] Histogram(Raster picture)
    {
        // Levels are reset to neutral, so the graph reflects brightness, contrast and inversion
        // only.
        var table = (this with { Black = 0, White = 255, Gamma = 1 }).Table();
        var counts = new long[256];
        var pixels = picture.Pixels;
        if (picture.IsGray)
            foreach (var v in pixels) counts[table[v]]++;
        else
            for (var i = 0; i < pixels.Length; i += 3)
                counts[table[new Bgr(pixels[i], pixels[i + 1], pixels[i + 2]).Gray]]++;
        return counts;
    }
}
