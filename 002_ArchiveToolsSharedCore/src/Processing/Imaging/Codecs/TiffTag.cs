/*
 * Gives names to the 16-bit tag numbers of TIFF directory entries, so code that reads or writes a
 * directory can refer to tags by name.
 */
namespace ArchiveTools.Shared.Processing.Imaging.Codecs;

/// <summary>The numbers of the TIFF 6.0 tags the TIFF codec reads and writes.</summary>
internal static class TiffTag
{
    /// <summary>
    /// The numbers run in ascending order, the order TIFF 6.0 requires within a directory, so a new
    /// tag belongs at its numeric place.
    /// </summary>
    public const ushort ImageWidth = 256;
    public const ushort ImageLength = 257;
    public const ushort BitsPerSample = 258;
    public const ushort Compression = 259;
    public const ushort PhotometricInterpretation = 262;
    public const ushort FillOrder = 266;
    public const ushort StripOffsets = 273;
    public const ushort Orientation = 274;
    public const ushort SamplesPerPixel = 277;
    public const ushort RowsPerStrip = 278;
    public const ushort StripByteCounts = 279;
    public const ushort XResolution = 282;
    public const ushort YResolution = 283;
    public const ushort PlanarConfiguration = 284;
    /// <summary>
    /// A bit field: bit 0 set means two-dimensional Group 3 coding, bit 2 fill bits before each
    /// EOL, so 5 asks for both.
    /// </summary>
    public const ushort T4Options = 292;
    public const ushort ResolutionUnit = 296;
    public const ushort Predictor = 317;
    public const ushort ColorMap = 320;
    public const ushort TileWidth = 322;
    public const ushort TileLength = 323;
    public const ushort TileOffsets = 324;
    public const ushort TileByteCounts = 325;
    public const ushort InkSet = 332;
    public const ushort NumberOfInks = 334;
    public const ushort ExtraSamples = 338;
    public const ushort SampleFormat = 339;
    public const ushort JpegTables = 347;
    public const ushort YCbCrSubsampling = 530;
    public const ushort ReferenceBlackWhite = 532;
}
