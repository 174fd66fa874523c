namespace ArchiveTools.Shared.Processing.Imaging.Codecs;

/// <summary>How a picture file stores its samples.</summary>
public enum StoredKind
{
    Bilevel,
    Gray,
    Palette,
    Rgb,
    Cmyk,
}

/// <summary>How the pixels handed to a writer are laid out. A bilevel row is packed eight pixels a byte, high bit first, 1 = white.</summary>
public enum PixelLayout
{
    Bilevel,
    Indexed,
    Gray8,
    Gray16,
    Bgr24,
    Bgr48,
    Bgra32,
}

/// <summary>What a codec reads of a picture without decoding its pixels.</summary>
public sealed record PictureHeader
{
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>
    /// Zero when the file gives no resolution. The JPEG writer then writes only an aspect ratio.
    /// </summary>
    public double DpiX { get; init; }
    public double DpiY { get; init; }
    public StoredKind Kind { get; init; }
    public int BitsPerSample { get; init; }
    public bool HasAlpha { get; init; }
    /// <summary>
    /// Null when the file has no palette. A Palette kind with no palette then does not count as
    /// grey.
    /// </summary>
    public Bgr[]? Palette { get; init; }
    /// <summary>The orientation tag's number: 1 unless the file says otherwise.</summary>
    public int Orientation { get; init; } = 1;

    /// <summary>Grey or bilevel, or a palette whose entries are all grey.</summary>
    public bool IsGray => Kind is StoredKind.Gray or StoredKind.Bilevel
        || Kind == StoredKind.Palette && Palette is not null && Array.TrueForAll(Palette, c => c.R == c.G && c.G == c.B);
}

/// <summary>A picture as a codec decoded it: 1, 3 (BGR) or 4 (BGRA) channels of 8 bits, and the 16-bit samples where the file held them.</summary>
public sealed class DecodedPicture
{
    public required PictureHeader Header { get; init; }
    public required int Channels { get; init; }
    public required byte[] Pixels { get; init; }
    /// <summary>
    /// Null unless the file held 16-bit samples.
    /// </summary>
    public ushort[]? Deep { get; init; }
    public int Width => Header.Width;
    public int Height => Header.Height;

    /// <summary>The picture as a raster, laid against white where it is transparent when asked.</summary>
    public Raster ToRaster(bool deep) => PictureFile.ToRaster(this, deep);
}

/// <summary>What a codec throws on a picture it cannot read; the message is why.</summary>
public sealed class PictureRefusedException(string why) : Exception(why)
{
    /// <summary>
    /// Holds the same text as the exception's message.
    /// </summary>
    public string Why { get; } = why;
}
