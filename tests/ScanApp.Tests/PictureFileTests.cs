/*
 * Round-trips pictures through PictureFile and PicturePdf and checks what comes back. Each test
 * draws a raster in memory, writes it into a temp folder of its own, reads or decodes it, and
 * compares size, resolution and pixels. Drawn and Bilevel make the test pictures and are internal,
 * so other tests can reuse them. RoundTrip and SameAs hold the write, read and compare path used
 * by the lossless formats. Hand-built BMP and TIFF bytes test the reader on its own, and a text
 * file named as a PNG tests refusal.
 */
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Processing.Imaging.Codecs;
using ArchiveTools.Shared.Processing.Pdf;

namespace ScanApp.Tests;

public sealed class PictureFileTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test writes into a fresh folder, and
    /// Dispose deletes that folder with all its files.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("pictures").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    // A picture with shapes in it: bands of colour, a diagonal and a frame.
    internal static Raster Drawn(int width, int height, int channels, double dpi = 150)
    {
        var raster = new Raster(width, height, channels, null, dpi, dpi);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // Three bands split at width / 3 and 2 * width / 3 in integer division. For width
                // 61 these are x 0–19, 20–39 and 40–60. With the black added below, a colour
                // picture holds exactly four colours.
                var c = x < width / 3 ? new Bgr(200, 40, 10) : x < 2 * width / 3 ? new Bgr(30, 180, 60) : new Bgr(250, 250, 250);
                // Black goes on a diagonal within two pixels of x == y and on a two-pixel strip
                // along the left and top edges, so pixels differ by place and a flipped or shifted
                // result fails SameAs.
                if (Math.Abs(x - y) < 3 || x < 2 || y < 2) c = new Bgr(0, 0, 0);
                // A one-channel raster gets each colour as a grey with three equal parts, taken
                // from its Gray value.
                raster[x, y] = channels == 1 ? new Bgr(c.Gray, c.Gray, c.Gray) : c;
            }
        return raster;
    }

    internal static Raster Bilevel(int width, int height)
    {
        var raster = new Raster(width, height, 1, null, 300, 300) { Kind = PixelKind.Bilevel };
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                raster.Pixels[y * width + x] = (byte)((x / 7 + y / 5) % 3 == 0 || x == y ? 0 : 255);
        return raster;
    }

    Raster RoundTrip(Raster picture, OutputFile file, string extension)
    {
        // Every call with the same extension writes over the same file name.
        var path = Path.Combine(_folder, "picture" + extension);
        PictureFile.Write(picture, path, file);
        return PictureFile.Read(path);
    }

    static void SameAs(Raster expected, Raster read)
    {
        Assert.Equal((expected.Width, expected.Height), (read.Width, read.Height));
        Assert.Equal(expected.DpiX, read.DpiX, 1);
        Assert.Equal(expected.DpiY, read.DpiY, 1);
        // The read raster is compared in its own form: a clone of the expected picture is turned
        // grey or colour to match, so only the pixel values must agree, byte for byte.
        var wanted = expected.Clone();
        if (read.IsGray) wanted.ToGray(); else wanted.ToColour();
        Assert.Equal(wanted.Pixels, read.Pixels);
    }

    [Theory]
    [InlineData(TiffCompression.None)]
    [InlineData(TiffCompression.Lzw)]
    [InlineData(TiffCompression.Deflate)]
    [InlineData(TiffCompression.Packbits)]
    public void A_tiff_keeps_its_pixels_with_each_compression(TiffCompression compression)
    {
        // The one compression under test fills all three compression places, so it is used
        // whichever place the writer takes.
        var file = new OutputFile(OutputFormat.Tiff, compression, compression, compression, KeepsColour: true);
        // 61 is not a multiple of eight, so rows do not end on a byte boundary when stored at one
        // bit.
        foreach (var picture in new[] { Drawn(61, 47, 3), Drawn(61, 47, 1), Bilevel(61, 47) })
            SameAs(picture, RoundTrip(picture, file, ".tif"));
    }

    [Fact]
    public void A_bilevel_tiff_is_fax_coded_and_read_back()
    {
        var picture = Bilevel(203, 97);
        // Only the first compression is CCITT G4, and StoredDepth reporting Bitonal shows the
        // bilevel picture was stored with it.
        var file = new OutputFile(OutputFormat.Tiff, TiffCompression.CcittG4, TiffCompression.Lzw, TiffCompression.Lzw);
        var path = Path.Combine(_folder, "fax.tif");
        PictureFile.Write(picture, path, file);
        Assert.Equal(PictureFile.Depth.Bitonal, PictureFile.StoredDepth(path));
        SameAs(picture, PictureFile.Read(path));

        var colour = picture.Clone();   // a colour page with only black and white in it
        colour.ToColour();
        PictureFile.Write(colour, path, file);
        // The colour clone has three channels but only 0 and 255 in it, and it is still expected
        // to be stored bitonal.
        Assert.Equal(PictureFile.Depth.Bitonal, PictureFile.StoredDepth(path));
    }

    [Fact]
    public void A_png_keeps_bilevel_grey_palette_and_colour_pixels()
    {
        var file = new OutputFile(OutputFormat.Png, TiffCompression.Deflate, TiffCompression.Deflate, TiffCompression.Deflate, KeepsColour: true);
        var palette = Drawn(40, 30, 3);
        // Its palette is the four colours of the three bands and the black lines.
        palette.Kind = PixelKind.Palette;
        foreach (var picture in new[] { Bilevel(45, 33), Drawn(40, 30, 1), palette, Drawn(40, 30, 3) })
            SameAs(picture, RoundTrip(picture, file, ".png"));
        var path = Path.Combine(_folder, "picture.png");
        PictureFile.Write(palette, path, file);
        // The stored palette has exactly one entry per colour used.
        Assert.Equal(4, PictureFile.StoredPalette(path).Count);
    }

    [Theory]
    [InlineData(OutputFormat.Tiff)]
    [InlineData(OutputFormat.Png)]
    public void Sixteen_bit_samples_are_kept(OutputFormat format)
    {
        // 600 samples make 20 × 10 pixels of three channels. The largest is 599 × 97 = 58103, so
        // no sample wraps.
        var samples = Enumerable.Range(0, 20 * 10 * 3).Select(i => (ushort)(i * 97 % 65536)).ToArray();
        var path = Path.Combine(_folder, "deep" + (format == OutputFormat.Png ? ".png" : ".tif"));
        PictureFile.Write(new DeepRaster(20, 10, 3, samples, 300, 300), path,
            new OutputFile(format, TiffCompression.Lzw, TiffCompression.Lzw, TiffCompression.Lzw));
        using var stream = File.OpenRead(path);
        var decoded = PictureFile.Decode(stream);
        var bgr = (ushort[])samples.Clone();
        // The decoded deep samples come in the opposite channel order to those given, so the first
        // and third sample of each pixel are swapped.
        for (int i = 0; i < bgr.Length; i += 3) (bgr[i], bgr[i + 2]) = (bgr[i + 2], bgr[i]);
        Assert.Equal(bgr, decoded.Deep);
        Assert.Equal(16, decoded.Header.BitsPerSample);
    }

    [Fact]
    public void A_jpg_comes_back_the_same_size_and_close_in_colour()
    {
        var picture = Drawn(64, 48, 3);
        var read = RoundTrip(picture, new OutputFile(OutputFormat.Jpeg, TiffCompression.Lzw, TiffCompression.Lzw, TiffCompression.Lzw, 95, true), ".jpg");
        Assert.Equal((64, 48, 150.0), (read.Width, read.Height, read.DpiX));
        // Mean absolute difference over paired bytes; JPEG is lossy, so only this average is
        // bounded, below 6 of 255.
        var far = picture.Pixels.Zip(read.Pixels, (a, b) => Math.Abs(a - b)).Average();
        Assert.True(far < 6, $"off by {far} on average");
    }

    [Theory]
    [InlineData(null)]
    [InlineData(80)]
    public void A_pdf_holds_one_page_with_the_picture(int? jpegQuality)
    {
        using var pdf = new MemoryStream();
        PicturePdf.Write(Drawn(60, 40, 3), pdf, jpegQuality, "test", new DateTime(2026, 1, 1));
        // Latin-1 maps each byte to one character, so the binary image stream cannot break the
        // text searches.
        var text = System.Text.Encoding.Latin1.GetString(pdf.ToArray());
        Assert.StartsWith("%PDF-", text);
        // The \b keeps "/Type /Pages", the page tree, from matching, so exactly one page object
        // must be found.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(text, @"/Type /Page\b"));
        Assert.Contains("/Subtype /Image", text);
        Assert.Contains(jpegQuality is null ? "/FlateDecode" : "/DCTDecode", text);
        Assert.EndsWith("%%EOF\n", text);
    }

    [Fact]
    public void A_bmp_is_read()
    {
        // 3 x 2, 24 bits, bottom-up rows padded to four bytes
        var rows = new byte[] { 0, 0, 255, 0, 255, 0, 255, 0, 0, 0, 0, 0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 0, 0, 0 };
        var bmp = new List<byte>();
        void Int(int v) => bmp.AddRange(BitConverter.GetBytes(v));
        void Short(short v) => bmp.AddRange(BitConverter.GetBytes(v));
        // BMP file header: "BM", the file size 54 + 24 = 78, a reserved zero, and pixel data at
        // offset 54 (14 header bytes + 40 info bytes).
        bmp.AddRange("BM"u8.ToArray()); Int(54 + rows.Length); Int(0); Int(54);
        // Info header: size 40, width 3, positive height 2 (bottom-up rows), 1 plane, 24 bits, no
        // compression, the data size, and 11811 pixels per metre each way, which is 300 dpi.
        Int(40); Int(3); Int(2); Short(1); Short(24); Int(0); Int(rows.Length); Int(11811); Int(11811); Int(0); Int(0);
        bmp.AddRange(rows);
        var path = Path.Combine(_folder, "picture.bmp");
        File.WriteAllBytes(path, [.. bmp]);
        var read = PictureFile.Read(path);
        Assert.Equal((3, 2), (read.Width, read.Height));
        Assert.Equal(300, read.DpiX, 0);
        // The second stored row is the top one, so (0, 0) is its first pixel, 10, 20, 30 in the
        // file's blue-green-red order. (2, 1) is the last pixel of the first stored row, 255, 0,
        // 0.
        Assert.Equal(new Bgr(10, 20, 30), read[0, 0]);
        Assert.Equal(new Bgr(255, 0, 0), read[2, 1]);
    }

    [Fact]
    public void A_deep_tiff_with_premultiplied_alpha_keeps_its_bright_colours()
    {
        // 1 x 1, RGBA at 16 bits, the colour multiplied by an alpha of 40000
        var tiff = new List<byte>();
        void Int(int v) => tiff.AddRange(BitConverter.GetBytes(v));
        void Short(int v) => tiff.AddRange(BitConverter.GetBytes((ushort)v));
        void Tag(int tag, int type, int count, int value) { Short(tag); Short(type); Int(count); Int(value); }
        // Little-endian TIFF header with magic 42 and the first directory at offset 8. The
        // directory holds 11 entries.
        tiff.AddRange("II"u8.ToArray()); Short(42); Int(8); Short(11);
        // Entries give tag, type, count and value: width and height of 1, four bit depths stored
        // at 146, no compression, RGB, the strip at 154, four samples, one row per strip, 8 strip
        // bytes, chunky order, and extra sample 1, meaning premultiplied alpha.
        Tag(256, 3, 1, 1); Tag(257, 3, 1, 1); Tag(258, 3, 4, 146); Tag(259, 3, 1, 1); Tag(262, 3, 1, 2); Tag(273, 4, 1, 154);
        Tag(277, 3, 1, 4); Tag(278, 3, 1, 1); Tag(279, 4, 1, 8); Tag(284, 3, 1, 1); Tag(338, 3, 1, 1); Int(0);
        // Offset 146 falls just past the directory (8 + 2 + 11 × 12 + 4). Four 16-bit depths come
        // first, then the pixel at 154.
        foreach (var v in new[] { 16, 16, 16, 16, 39000, 39000, 39000, 40000 }) Short(v);
        var path = Path.Combine(_folder, "alpha.tif");
        File.WriteAllBytes(path, [.. tiff]);
        // Un-premultiplied, each colour is 39000 / 40000 = 0.975 of full, about 249 in 8 bits.
        // Read as plain samples it would be about 152.
        Assert.All(PictureFile.Read(path).Pixels, p => Assert.InRange(p, 245, 255));
    }

    [Fact]
    public void A_file_that_is_no_picture_is_refused()
    {
        var path = Path.Combine(_folder, "notes.png");
        // The .png extension alone does not make text readable.
        File.WriteAllText(path, "no picture here");
        Assert.Throws<PictureRefusedException>(() => PictureFile.Read(path));
    }
}
