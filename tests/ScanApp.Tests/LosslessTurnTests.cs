/*
 * Writes small drawn pictures into a temporary folder, rotates or edits them on disk with
 * LosslessTurn and EditedSave, and compares what is read back with the same change made in memory
 * by Raster.Turn or Area. The JPEG test allows a small rounding gap, then turns the file back and
 * demands identical pixels. The TIFF and PNG tests demand exact pixels and also inspect raw bytes:
 * the TIFF compression tag, and a text chunk placed after the PNG header. The last test checks
 * that a file in a compression that cannot be written is refused and left byte for byte unchanged.
 */
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;

namespace ScanApp.Tests;

public sealed class LosslessTurnTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own fresh folder, so files from different tests never meet.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("turns").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    string Written(Raster picture, string name, OutputFile file)
    {
        var path = Path.Combine(_folder, name);
        PictureFile.Write(picture, path, file);
        return path;
    }

    /// <summary>
    /// The same compression fills all three slots, so the written TIFF uses it whatever kind of
    /// picture is saved.
    /// </summary>
    static OutputFile Tiff(TiffCompression compression) => new(OutputFormat.Tiff, compression, compression, compression, KeepsColour: true);

    static Raster Turned(Raster picture, int quarters)
    {
        var turned = picture.Clone();
        turned.Turn(90 * quarters);
        return turned;
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void A_jpg_turns_without_new_loss(int quarters)
    {
        var picture = PictureFileTests.Drawn(64, 48, 3);
        picture.DpiY = 300;
        var path = Written(picture, "photo.jpg", new OutputFile(OutputFormat.Jpeg, TiffCompression.Lzw, TiffCompression.Lzw, TiffCompression.Lzw, 85));
        var before = PictureFile.Read(path);

        // A null result means the turn succeeded; the refusal test shows that a refused file
        // throws instead.
        Assert.Null(LosslessTurn.Turn(path, quarters));

        // The blocks are moved, not coded again: turned, it decodes to within the rounding of the decoder,
        // and turned back it decodes to the very same pixels.
        var after = PictureFile.Read(path);
        // Odd quarter-turns swap both the size and the resolution. The expected pairs imply that
        // the drawn picture reads back with DpiX 150 next to the DpiY 300 set above.
        Assert.Equal(quarters % 2 == 1 ? (48, 64, 300.0, 150.0) : (64, 48, 150.0, 300.0), (after.Width, after.Height, after.DpiX, after.DpiY));
        // A tolerance of 3 per sample absorbs the decoder's rounding after the blocks move.
        Assert.True(Turned(before, quarters).Pixels.Zip(after.Pixels, (a, b) => Math.Abs(a - b)).Max() <= 3);
        // Turning by the rest of a full circle (1 then 3, 2 then 2, 3 then 1) returns the file to
        // its original orientation.
        LosslessTurn.Turn(path, 4 - quarters);
        Assert.Equal(before.Pixels, PictureFile.Read(path).Pixels);
    }

    [Theory]
    [InlineData(TiffCompression.Lzw, false)]
    [InlineData(TiffCompression.CcittG4, true)]
    public void A_tiff_turns_and_keeps_its_compression(TiffCompression compression, bool bilevel)
    {
        var picture = bilevel ? PictureFileTests.Bilevel(61, 37) : PictureFileTests.Drawn(61, 37, 3);
        var path = Written(picture, "page.tif", Tiff(compression));
        // The compression tag is read from the bytes before the turn, so the test can check that
        // the rewritten file keeps it.
        var kept = CompressionTag(File.ReadAllBytes(path));

        LosslessTurn.Turn(path, 1);

        var after = PictureFile.Read(path);
        Assert.Equal(Turned(picture, 1).Pixels, after.Pixels);
        Assert.Equal(kept, CompressionTag(File.ReadAllBytes(path)));
    }

    [Fact]
    public void A_png_turns_and_keeps_its_other_chunks()
    {
        var path = Written(PictureFileTests.Drawn(30, 20, 3), "page.png", new OutputFile(OutputFormat.Png, TiffCompression.Lzw, TiffCompression.Lzw, TiffCompression.Lzw, KeepsColour: true));
        // a text chunk, put in after the header
        var bytes = File.ReadAllBytes(path).ToList();
        // The chunk data is the keyword "Author", a NUL separator and the text "test". text.Length
        // − 4 leaves the four type bytes out of the length field.
        var text = "tEXt"u8.ToArray().Concat("Author\0test"u8.ToArray()).ToArray();
        // ReverseEndianness turns BitConverter's little-endian bytes into the big-endian length
        // and CRC that PNG requires, on a little-endian machine. The CRC covers the type and data.
        var chunk = BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(text.Length - 4)).Concat(text)
            .Concat(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(Crc(text)))).ToArray();
        // The offset 33 is the 8-byte PNG signature plus the 25-byte IHDR chunk (4 length, 4 type,
        // 13 data, 4 CRC), so the text chunk lands right after the header.
        bytes.InsertRange(8 + 25, chunk);
        File.WriteAllBytes(path, [.. bytes]);
        var before = PictureFile.Read(path);

        LosslessTurn.Turn(path, 1);

        Assert.Equal(Turned(before, 1).Pixels, PictureFile.Read(path).Pixels);
        // Latin-1 maps every byte to one character, so the chunk's bytes can be searched for as a
        // string.
        Assert.Contains("Author\0test", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(path)));
    }

    // Where the first page's compression tag is, in a little-endian TIFF.
    static int CompressionEntry(byte[] tiff)
    {
        // Bytes 4–7 of a TIFF header hold the offset of the first IFD.
        int ifd = BitConverter.ToInt32(tiff, 4);
        // The IFD starts with a 2-byte entry count, followed by 12-byte entries of tag (2), type
        // (2), count (4) and value (4). Tag 259 is Compression.
        for (int at = ifd + 2; ; at += 12)
            if (BitConverter.ToUInt16(tiff, at) == 259) return at;
    }

    /// <summary>
    /// At offset 8 in the entry is the value field, where a SHORT sits in its first two bytes.
    /// </summary>
    static int CompressionTag(byte[] tiff) => BitConverter.ToUInt16(tiff, CompressionEntry(tiff) + 8);

    static uint Crc(byte[] data)
    {
        // This is the CRC-32 PNG uses: it starts at all ones, uses the reflected polynomial
        // 0xEDB88320 for each bit, and complements the result at the end.
        uint crc = 0xFFFFFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }

    [Fact]
    public void An_edit_saves_its_crop_its_straightening_or_only_its_turns()
    {
        var picture = PictureFileTests.Drawn(60, 40, 3);
        var file = Tiff(TiffCompression.Lzw);
        var path = Written(picture, "edit.tif", file);

        EditedSave.Save(path, PictureEdit.For(60, 40).Crop(10, 5, 20, 15));
        // A crop must give exactly the pixels of the same area cut in memory.
        Assert.Equal(picture.Area(10, 5, 20, 15).Pixels, PictureFile.Read(path).Pixels);

        path = Written(picture, "straight.tif", file);
        var straightened = PictureEdit.For(60, 40).Straighten(10);
        EditedSave.Save(path, straightened);
        var read = PictureFile.Read(path);
        // Straightening resamples the picture, so only the size is compared, against the size the
        // edit reports.
        Assert.Equal(straightened.Size, (read.Width, read.Height));

        path = Written(picture, "turn.tif", file);
        EditedSave.Save(path, PictureEdit.For(60, 40).Turn(1));
        Assert.Equal(Turned(picture, 1).Pixels, PictureFile.Read(path).Pixels);
    }

    [Fact]
    public void A_file_that_cannot_be_written_again_is_refused_and_left_alone()
    {
        // The picture is written uncompressed so that only the compression value needs changing
        // afterwards.
        var path = Written(PictureFileTests.Bilevel(40, 30), "fax.tif", Tiff(TiffCompression.None));
        // say the page is CCITT 1D, which is read but not written
        var bytes = File.ReadAllBytes(path);
        bytes[CompressionEntry(bytes) + 8] = 2;
        File.WriteAllBytes(path, bytes);

        // Refusal reports the reason without touching the file, and Turn then throws rather than
        // rewriting it.
        Assert.Contains("cannot be written again", LosslessTurn.Refusal(path));
        Assert.Throws<InvalidOperationException>(() => LosslessTurn.Turn(path, 1));
        // The bytes read back must equal those written before the refused turn.
        Assert.Equal(bytes, File.ReadAllBytes(path));
    }
}
