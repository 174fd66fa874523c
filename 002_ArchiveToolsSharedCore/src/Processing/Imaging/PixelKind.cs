namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>What a picture's pixels are, whatever channels hold them: black and white, grey, a palette, or colour.</summary>
public enum PixelKind
{
    /// <summary>
    /// Written one bit per pixel; see PictureOutput.BilevelBits for the packing.
    /// </summary>
    Bilevel,
    Gray,
    Palette,
    Colour,
}

/// <summary>A colour of a palette, and the colour that the picture's pixels are matched against to take it.</summary>
public readonly record struct PaletteColour(Bgr Colour, Bgr Match);
