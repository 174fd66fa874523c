using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// <summary>
/// Removes specks from a page, scaled by the page's resolution, and counts how many were
/// removed.
/// </summary>
public static class Despeckler
{
    /// <summary>Removes specks in place. Returns how many specks were removed (patches of eight way connected pixels).</summary>
    public static int Apply(Raster image, DespeckleLevel level, double dpi)
    {
        // Any level not listed maps to strength 0, so the call below returns 0 and leaves the
        // image untouched.
        double strength = level switch { DespeckleLevel.Cautious => 1, DespeckleLevel.Normal => 2, DespeckleLevel.Aggressive => 3, _ => 0 };
        return Apply(image, strength, dpi);
    }
    public static int Apply(Raster image, double strength, double dpi) => Apply(image, strength, dpi, out _);
    /// <summary>As above, and the pixels that were removed.</summary>
    public static int Apply(Raster image, double strength, double dpi, out BinaryImage? removed)
    {
        removed = null;
        // On this early return the image is not converted to gray and removed stays null.
        if (strength <= 0 || image.Width < 3 || image.Height < 3) return 0;
        image.ToGray();
        var pixels = image.Pixels;

        var ink = new BinaryImage(image.Width, image.Height, false);
        // Pixels darker than 128 count as ink.
        for (int i = 0; i < pixels.Length; i++) ink.Bits[i] = pixels[i] < 128 ? (byte)1 : (byte)0;
        var cleaned = Despeckle.Apply(ink, dpi, strength);

        var speckles = new BinaryImage(image.Width, image.Height, false);
        // Only pixels that were ink and are gone after cleaning are whitened, so pixels the
        // cleaner adds are never written back.
        for (int i = 0; i < pixels.Length; i++)
            if (ink.Bits[i] != 0 && cleaned.Bits[i] == 0) { pixels[i] = 255; speckles.Bits[i] = 1; }
        removed = speckles;
        // Touching removed pixels count as one speck.
        return Components.Count(speckles, Connectivity.Eight);
    }
}
