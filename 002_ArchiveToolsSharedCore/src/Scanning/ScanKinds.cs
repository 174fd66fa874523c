namespace ArchiveTools.Shared.Scanning;

using System.Runtime.Versioning;
using ArchiveTools.Shared.Processing.Imaging;

/// <summary>Turns a scan's surface into the kind the scan was asked for, and the dialog's names
/// for the kinds.</summary>
public static class ScanKinds
{
    /// <summary>The default cut over which a sample goes white — half way.</summary>
    public const byte Threshold = 128;

    /// <summary>
    /// The names are the dialog's labels. A kind not listed here reads as "Auto".
    /// </summary>
    public static string Name(ScanKind kind) => kind switch
    {
        ScanKind.Colour24 => "24-bit",
        ScanKind.Colour48 => "48-bit",
        ScanKind.Colour8 => "8 colours",
        ScanKind.Colour256 => "256 colours",
        ScanKind.Colour16 => "16 colours",
        ScanKind.Colour4 => "4 colours",
        ScanKind.Colour2 => "2 colours",
        ScanKind.Grey8 => "8-bit",
        ScanKind.Grey16Bit => "16-bit",
        ScanKind.Grey16 => "16 greys",
        ScanKind.Grey4 => "4 greys",
        ScanKind.Threshold => "Threshold",
        ScanKind.Dithered => "Dithered",
        _ => "Auto",
    };

    /// <summary>The kinds a mode offers, finest first.</summary>
    public static IReadOnlyList<ScanKind> Of(ScanMode mode) => mode switch
    {
        ScanMode.Colour => [ScanKind.Colour24, ScanKind.Colour48, ScanKind.Colour256,
            ScanKind.Colour16, ScanKind.Colour4, ScanKind.Colour2, ScanKind.Colour8],
        ScanMode.Grey => [ScanKind.Grey8, ScanKind.Grey16Bit, ScanKind.Grey16, ScanKind.Grey4],
        ScanMode.BlackWhite => [ScanKind.Threshold, ScanKind.Dithered],
        _ => [ScanKind.Auto],
    };

    /// <summary>The colour the scanner is asked for to make a kind.</summary>
    public static ScanColour Asked(ScanKind kind) => kind switch
    {
        ScanKind.Colour24 or ScanKind.Colour256 or ScanKind.Colour16
            or ScanKind.Colour4 or ScanKind.Colour2 => ScanColour.Colour,
        ScanKind.Colour8 => ScanColour.ColourThreshold,
        ScanKind.Colour48 => ScanColour.Colour48,
        ScanKind.Grey16Bit => ScanColour.Grey16,
        ScanKind.Auto => ScanColour.Auto,
        _ => ScanColour.Grey,
    };

    /// <summary>Whether the source can deliver the colour a kind asks for.</summary>
    public static bool Gives(SourceAbilities source, ScanKind kind) => source.Gives(Asked(kind));

    /// <summary>How many distinct levels a kind records, where it records a count.</summary>
    public static int Count(ScanKind kind) => kind switch
    {
        ScanKind.Colour256 => 256,
        ScanKind.Colour16 or ScanKind.Grey16 => 16,
        ScanKind.Colour4 or ScanKind.Grey4 => 4,
        ScanKind.Colour2 => 2,
        _ => 0,
    };

    /// <summary>Whether a kind is a grey one, black-and-white included.</summary>
    public static bool InGrey(ScanKind kind)
        => kind is ScanKind.Grey8 or ScanKind.Grey16 or ScanKind.Grey4 or ScanKind.Threshold
            or ScanKind.Dithered or ScanKind.Grey16Bit;

    /// <summary>Whether a kind keeps sixteen bits a sample.</summary>
    public static bool Deep(ScanKind kind) => kind is ScanKind.Colour48 or ScanKind.Grey16Bit;

    /// <summary>The eight-bit kind a deep one is written as.</summary>
    public static ScanKind Shallow(ScanKind kind) => kind switch
    {
        ScanKind.Colour48 => ScanKind.Colour24,
        ScanKind.Grey16Bit => ScanKind.Grey8,
        _ => kind,
    };

    /// <summary>Adjusts a scan and makes it into the kind it was asked for.</summary>
    public static Raster Written(Raster scanned, ScanKind kind, ScanAdjustments adjustments)
    {
        // A deep kind is adjusted and made as its eight-bit kind, so Colour48 goes through as
        // Colour24.
        kind = Shallow(kind);
        // The adjustments change the raster in place, and so does Made for the reduced kinds.
        // Written therefore alters the raster it is given.
        adjustments.Apply(scanned, kind);
        return Made(scanned, kind, adjustments.Threshold);
    }

    /// <summary>The preview as it would be written: a copy, with the adjustments and the kind at once.</summary>
    public static Raster Previewed(Raster preview, ScanKind kind, ScanAdjustments adjustments)
    {
        // Cloned because Written works in place. Without the copy, each redraw would adjust an
        // already adjusted preview.
        var shown = preview.Clone();
        // For a grey kind the preview is greyed before the adjustments, so they act on grey
        // samples. The pixel kind is set as well as the samples.
        if (InGrey(kind) && !shown.IsGray)
        {
            shown.ToGray();
            shown.Kind = PixelKind.Gray;
        }
        return Written(shown, kind, adjustments);
    }

    /// <summary>Makes a scan into a kind's picture, adjustments left out.</summary>
    public static Raster Made(Raster scanned, ScanKind kind, int threshold = 128)
    {
        switch (kind)
        {
            case ScanKind.Threshold:
                // The threshold is clamped to a byte, so 300 becomes 255 and -5 becomes 0.
                return Bilevel.Threshold(scanned, (byte)Math.Clamp(threshold, 0, 255));
            // The reduced kinds change the raster in place and hand back the same object. Grey
            // kinds are greyed first, so the levels picked are greys rather than colours.
            case ScanKind.Colour256 or ScanKind.Colour16 or ScanKind.Colour4 or ScanKind.Colour2
                or ScanKind.Grey16 or ScanKind.Grey4:
                if (InGrey(kind) && !scanned.IsGray)
                    scanned.ToGray();
                Quantizer.Apply(scanned, Count(kind), false);
                return scanned;
            case ScanKind.Dithered:
                return Bilevel.Dither(scanned);
            case ScanKind.Colour8:
                // The picture is marked as palette only when the colour count, asked with a limit
                // of 256, comes out at 256 or less. Otherwise it stays full colour.
                scanned.Kind = FrameCut.Colours(scanned, 256) <= 256 ? PixelKind.Palette : PixelKind.Colour;
                return scanned;
            default:
                // Auto, Colour24 and Grey8 only have their pixel kind set from whether the samples
                // are grey. A deep kind passed straight to Made also lands here.
                scanned.Kind = scanned.IsGray ? PixelKind.Gray : PixelKind.Colour;
                return scanned;
        }
    }
}
