using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// <summary>
/// How a single-file output is written: the format, and a compression chosen for each of the three classes of page — a <b>bitonal</b> (monochrome) page,
/// a <b>grayscale</b> one, and a <b>colour</b> one. A monochrome scan wants <see cref="TiffCompression.CcittG4"/> (the best there is); a photographed
/// page wants <see cref="TiffCompression.Jpeg"/>; a greyscale line-art page is best served by <see cref="TiffCompression.Deflate"/> (CCITT would blow
/// it up, JPEG leaves ringing on thin strokes); and an engraved or mixed-mode page has to keep its colour. These live together, editable in one panel of
/// the screen, because they are one decision about the file.
/// </summary>
public sealed record OutputFile(
    OutputFormat Format,
    TiffCompression Bitonal,
    TiffCompression Grey,
    TiffCompression Colour,
    int JpegQuality = 90,
    bool KeepsColour = false)
{
    /// <summary>The usual settings: Group-4 for a monochrome page, Deflate for anything else, and the colour deliberately discarded.</summary>
    public static readonly OutputFile Default = new(OutputFormat.Tiff, TiffCompression.CcittG4, TiffCompression.Deflate, TiffCompression.Deflate);

    /// <summary>File extensions the pipeline may write — what a saved toning &amp; crop setting may ask for.</summary>
    public static readonly string[] Extensions = { ".tif", ".tiff", ".png", ".jpg", ".jpeg" };

    /// <summary>The extension a rendered file of this format carries.</summary>
    public string Extension => Format switch
    {
        OutputFormat.Png => ".png",
        OutputFormat.Jpeg => ".jpg",
        _ => ".tif"
    };

    /// <summary>The compression a page of this kind is written with — the class's own choice, falling back where it cannot stand:
    /// CCITT G4 stores 1 bit per pixel and rejects any other depth; lossy JPEG has no bilevel mode.</summary>
    public TiffCompression CompressionFor(PixelKind kind)
    {
        // Each class takes its own setting; the two tests below then replace a choice that class
        // cannot carry.
        var wanted = kind switch
        {
            PixelKind.Gray => Grey,
            PixelKind.Bilevel => Bitonal,
            _ => Colour
        };

        // CCITT G4 holds only 1 bit per pixel, so a grey or colour page set to it is written with
        // Deflate.
        if (wanted == TiffCompression.CcittG4 && kind != PixelKind.Bilevel) wanted = TiffCompression.Deflate;
        // JPEG has no bilevel mode, so a bilevel page set to it gets G4. The G4 test above already
        // lets bilevel through.
        if (wanted == TiffCompression.Jpeg && kind == PixelKind.Bilevel) wanted = TiffCompression.CcittG4;
        return wanted;
    }
}
