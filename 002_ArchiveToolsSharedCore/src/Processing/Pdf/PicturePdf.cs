/*
 * Builds a one-page PDF holding a single picture, with the page sized in points from the picture's
 * resolution so it shows at its scanned size. Both public overloads turn the picture into an image
 * stream and pass it to the private Write. That method reserves the catalog and page-tree objects
 * first, so the page and catalog can refer to them before they are filled in, then adds the
 * content stream, page, image and info, and saves. Image picks the encoding from the kind
 * PictureOutput chooses: Group 4 or deflate for bilevel, an indexed colour space for palettes, and
 * JPEG or deflate for grey and colour.
 */
using System.Text;
using ArchiveTools.Shared.Processing.Imaging;
using Codecs = ArchiveTools.Shared.Processing.Imaging.Codecs;

namespace ArchiveTools.Shared.Processing.Pdf;

/// <summary>Puts one picture on one page, the picture shown full size where that size is known.</summary>
public static class PicturePdf
{
    public static void Write(Raster picture, Stream to, int? jpegQuality, string producer, DateTime made)
    {
        var (dpiX, dpiY) = PictureOutput.Resolution(picture);
        // A point is 1/72 inch, so the page size is pixels times 72 over dpi; for example, 2480
        // pixels at 300 dpi gives 595.2 points.
        Write(Image(picture, jpegQuality), picture.Width * 72.0 / dpiX, picture.Height * 72.0 / dpiY, to, producer, made);
    }

    public static void Write(DeepRaster picture, Stream to, string producer, DateTime made)
    {
        // A resolution of 0 or 1 counts as unknown: 600 dpi is assumed horizontally, and an
        // unknown vertical resolution follows the horizontal one.
        var dpiX = picture.DpiX > 1 ? picture.DpiX : 600;
        var dpiY = picture.DpiY > 1 ? picture.DpiY : dpiX;
        var samples = new byte[picture.Pixels.Length * 2];
        var values = picture.Pixels;
        // Each 16-bit sample is split into two bytes, high byte first, as PDF reads 16-bit
        // components; 0x1234 becomes 0x12 then 0x34. Rows touch separate ranges, so they can run
        // in parallel.
        Parallel.For(0, picture.Height, y =>
        {
            var from = y * picture.Stride;
            for (var stop = from + picture.Stride; from < stop; from++)
            {
                samples[from * 2] = (byte)(values[from] >> 8);
                samples[from * 2 + 1] = (byte)(values[from] & 0xff);
            }
        });

        var image = Header(PdfStream.Deflated(samples), picture.Width, picture.Height,
            new PdfName(picture.IsGray ? "DeviceGray" : "DeviceRGB"), 16);
        Write(image, picture.Width * 72.0 / dpiX, picture.Height * 72.0 / dpiY, to, producer, made);
    }

    private static void Write(PdfStream image, double width, double height, Stream to, string producer,
        DateTime made)
    {
        var file = new PdfWriter();
        // This reserved object becomes the catalog and is saved as the root.
        var count = file.Reserve();
        var pages = file.Reserve();
        {
            // the image, drawn to fill the page - the unit square the cm puts there
            var picture = file.Add(PdfStream.Deflated(Encoding.ASCII.GetBytes(
                $"q {PdfNumber.Format(width)} 0 0 {PdfNumber.Format(height)} 0 0 cm /Im0 Do Q\n")));
            var page = file.Add(new PdfDictionary()
                .Set("Type", "Page")
                .Set("Parent", pages)
                .Set("MediaBox", PdfArray.Numbers(0, 0, width, height))
                .Set("Resources", new PdfDictionary().Set("XObject", new PdfDictionary().Set("Im0", file.Add(image))))
                .Set("Contents", picture));
            file.Set(pages, new PdfDictionary().Set("Type", "Pages").Set("Kids", new PdfArray(page)).Set("Count", 1));
            file.Set(count, new PdfDictionary().Set("Type", "Catalog").Set("Pages", pages));
        }

        // One stamp serves as both the creation and the modification date.
        var stamp = PdfDate(made);
        var info = file.Add(new PdfDictionary()
            .Set("Creator", PdfString.Text(producer))
            .Set("Producer", PdfString.Text(producer))
            .Set("CreationDate", PdfString.Text(stamp))
            .Set("ModDate", PdfString.Text(stamp)));
        file.Save(to, root: count, info);
    }

    private static PdfStream Image(Raster picture, int? jpegQuality)
    {
        var width = picture.Width;
        var height = picture.Height;
        switch (PictureOutput.KindToWrite(picture, false))
        {
            case PixelKind.Bilevel:
            {
                // In these packed bits a clear bit is black, so they can go out as 1-bit
                // DeviceGray, where 0 is black.
                var bits = PictureOutput.BilevelBits(picture);
                var image = G4(bits, width, height);
                // When Group 4 does not round-trip, the same packed bits are deflated instead.
                if (image != null)
                {
                    var packed = Header(new PdfStream(image), width, height, new PdfName("DeviceGray"), 1);
                    packed.Set("Filter", "CCITTFaxDecode");
                    // K -1 is Group 4
                    packed.Set("DecodeParms", new PdfDictionary()
                        .Set("K", -1)
                        .Set("Columns", width)
                        .Set("Rows", height));
                    return packed;
                }

                return Header(PdfStream.Deflated(bits), width, height, new PdfName("DeviceGray"), 1);
            }
            case PixelKind.Palette:
            {
                var (indices, bits, palette) = PictureOutput.Indexed(picture);
                // The palette is flattened into R, G, B triples, which become the lookup string of
                // the Indexed colour space.
                var values = new byte[palette.Count * 3];
                for (var i = 0; i < palette.Count; i++)
                {
                    values[i * 3] = palette[i].R;
                    values[i * 3 + 1] = palette[i].G;
                    values[i * 3 + 2] = palette[i].B;
                }

                // the highest index is one less than the number of colours
                var space = new PdfArray(new PdfName("Indexed"), new PdfName("DeviceRGB"), new PdfNumber(palette.Count - 1),
                    new PdfString(values, hex: true));
                return Header(PdfStream.Deflated(indices), width, height, space, bits);
            }
            case PixelKind.Gray:
                // Grey pictures pass their own pixels; anything else is reduced to grey first.
                return Flat(picture.IsGray ? picture.Pixels : picture.GrayPixels(), width, height, "DeviceGray",
                    Codecs.PixelLayout.Gray8, jpegQuality, picture);
            default:
            {
                // the colour layout is BGR and the PDF wants RGB, so it is asked for as that
                var colour = picture.Clone();
                colour.ToColour();
                return Flat(colour.Pixels, width, height, "DeviceRGB", Codecs.PixelLayout.Bgr24, jpegQuality, picture);
            }
        }
    }

    private static PdfStream Flat(byte[] pixels, int width, int height, string space, Codecs.PixelLayout layout,
        int? jpegQuality, Raster picture)
    {
        // The JPEG file goes into the stream unchanged under DCTDecode, with the quality clamped
        // to 1 to 100.
        if (jpegQuality is { } quality)
        {
            var (dpiX, dpiY) = PictureOutput.Resolution(picture);
            using var output = new MemoryStream();
            Codecs.Jpeg.Write(output, width, height, layout, pixels, Math.Clamp(quality, 1, 100), dpiX, dpiY);
            var image = Header(new PdfStream(output.ToArray()), width, height, new PdfName(space), 8);
            image.Set("Filter", "DCTDecode");
            return image;
        }

        // Grey samples are already in the order the PDF wants and are only deflated.
        if (layout == Codecs.PixelLayout.Gray8)
            return Header(PdfStream.Deflated(pixels), width, height, new PdfName(space), 8);

        // raw samples are RGB
        var rgb = new byte[pixels.Length];
        // The first and third byte of each triple swap places, so B 10, G 20, R 30 is written as
        // 30, 20, 10.
        for (var i = 0; i < pixels.Length; i += 3)
        {
            rgb[i] = pixels[i + 2];
            rgb[i + 1] = pixels[i + 1];
            rgb[i + 2] = pixels[i];
        }

        return Header(PdfStream.Deflated(rgb), width, height, new PdfName(space), 8);
    }

    private static PdfStream Header(PdfStream image, int width, int height, PdfObject space, int bits)
    {
        image.Set("Type", "XObject").Set("Subtype", "Image").Set("Width", width).Set("Height", height)
            .Set("ColorSpace", space).Set("BitsPerComponent", bits);
        return image;
    }

    /// <summary>The packed bits encoded as Group 4, or <c>null</c> when that does not decode back to the same pixels.</summary>
    private static byte[]? G4(byte[] bits, int width, int height)
    {
        // Each packed row is rounded up to whole bytes, and pixel x is bit x & 7 counted from the
        // high bit; a width of 10 takes 2 bytes per row.
        var packed = (width + 7) / 8;
        var ink = new byte[width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                ink[y * width + x] = (byte)((bits[y * packed + (x >> 3)] & (0x80 >> (x & 7))) == 0 ? 1 : 0);

        // The encoder takes one byte per pixel, 1 for ink, so the packed bits are unpacked into
        // that form first.
        var image = CcittG4.Encode(ink, width, height);
        try
        {
            var read = Codecs.CcittDecoder.Decode(image, width, height, Codecs.CcittDecoder.Mode.Group4, false, false, false);
            return read.AsSpan().SequenceEqual(ink) ? image : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string PdfDate(DateTime when)
    {
        // The offset is that of the local zone at the given time; an offset of minus 5:30 gives
        // both parts negative, so their absolute values are written after a "-" sign as 05'30'.
        var offset = TimeZoneInfo.Local.GetUtcOffset(when);
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        return $"D:{when:yyyyMMddHHmmss}{sign}{Math.Abs(offset.Hours):D2}'{Math.Abs(offset.Minutes):D2}'";
    }
}
