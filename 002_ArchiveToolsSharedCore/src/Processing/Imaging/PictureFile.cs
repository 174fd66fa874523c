using ArchiveTools.Shared.Processing.Imaging.Codecs;

namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>
/// Reads a PNG, a TIFF, a JPEG or a BMP into a <see cref="Raster"/>, and writes
/// one back out.
/// </summary>
/// <remarks>
/// The format is not taken from the file's name or extension: it is read off
/// its own bytes, so a picture is read the same way even when the extension
/// has been changed or is wrong.
/// </remarks>
public static class PictureFile
{
    /// <summary>Whether a picture is shown the way its tags say it is shown.</summary>
    /// <remarks>By default it is not: a picture is shown as it is stored, whatever
    /// an orientation tag it carries says.</remarks>
    public static bool FollowsOrientation { get; set; }

    /// <summary>
    /// How a path is opened. It can be set to open a path some other way.
    /// </summary>
    public static Func<string, Func<Stream>> Opener
    {
        // The default opens with FileShare.ReadWrite, so a file another process has open for
        // writing can still be read. Each call of the returned function opens a new stream, which
        // the caller disposes.
        get; set;
    } = FileOpener;

    /// <summary>
    /// How a picture's header is read from a path. It can be set to read it some
    /// other way.
    /// </summary>
    public static Func<string, Func<Func<Stream>, ImageHeader>, ImageHeader> Headers
    {
        // A replacement is given the path and the function that reads a header from an opener.
        get; set;
    } = (path, read) => read(Opener(path));

    private static Func<Stream> FileOpener(string path)
        => () => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

    private enum Format
    {
        Png,
        Tiff,
        Jpeg,
        Bmp,
    }

    // What format a stream holds, told from its first bytes; the stream is put
    // back at its start.
    private static Format FormatOf(Stream stream)
    {
        // Read may return fewer bytes than asked for, so the loop continues until 8 bytes arrive
        // or the stream ends. A shorter file is tested on what it has, and an empty one is
        // refused.
        Span<byte> probe = stackalloc byte[8];
        int got = 0;
        while (got < probe.Length)
        {
            int read = stream.Read(probe[got..]);
            if (read == 0) break;
            got += read;
        }
        // The position is reset to 0 rather than to where it was, so the picture must begin at the
        // stream's start. The stream must also be seekable, which is why callers pass it through
        // Seekable first.
        stream.Position = 0;
        var bytes = probe[..got];
        return Png.Is(bytes) ? Format.Png
            : Tiff.Is(bytes) ? Format.Tiff
            : Jpeg.Is(bytes) ? Format.Jpeg
            : Bmp.Is(bytes) ? Format.Bmp
            : throw new PictureRefusedException("it is not a PNG, TIFF, JPG or BMP");
    }

    // A stream that cannot be sought is read to the end and put in memory,
    // because the readers seek.
    private static Stream Seekable(Stream stream)
    {
        // A stream that cannot seek is copied from its current position to the end.
        if (stream.CanSeek) return stream;
        var buffered = new MemoryStream();
        stream.CopyTo(buffered);
        buffered.Position = 0;
        return buffered;
    }

    /// <summary>
    /// The header of the picture at a stream's start — PNG, TIFF, JPEG or BMP,
    /// told from its own first bytes — read without decoding its pixels; anything
    /// else is refused.
    /// </summary>
    public static PictureHeader HeaderOf(Stream stream)
    {
        var data = Seekable(stream);
        // FormatOf throws for anything unknown, so the last arm is reached only by a JPEG.
        return FormatOf(data) switch
        {
            Format.Png => Png.Header(data),
            Format.Tiff => Tiff.Header(data),
            Format.Bmp => Bmp.Header(data),
            _ => Jpeg.Header(data),
        };
    }

    /// <summary>The picture a stream holds, decoded by the codec its first bytes name: its size, its header and its pixels. What <see cref="Read(string)"/> is based on.</summary>
    public static DecodedPicture Decode(Stream stream)
    {
        var data = Seekable(stream);
        return FormatOf(data) switch
        {
            Format.Png => Png.Read(data),
            Format.Tiff => Tiff.Read(data),
            Format.Bmp => Bmp.Read(data),
            _ => Jpeg.Read(data),
        };
    }

    private static PictureHeader StoredHeader(string path)
    {
        // Goes through Opener, so a replaced opener also applies here.
        using var stream = Opener(path)();
        return HeaderOf(stream);
    }

    /// <summary>How large a picture is, told without decoding it, and how its resolution is recorded.</summary>
    public static ImageHeader Header(string path)
    {
        return Headers(path, ReadHeader);
        static ImageHeader ReadHeader(Func<Stream> open)
        {
            PictureHeader header;
            using (var stream = open()) header = HeaderOf(stream);
            // A picture its tag turns a quarter is seen with its sides swapped.
            return OrientationOf(header) < 5
                ? new(header.Width, header.Height, header.DpiX, header.DpiY)
                : new(header.Height, header.Width, header.DpiY, header.DpiX);
        }
    }

    // The orientation a header's tag gives, or upright when tags are not followed.
    private static int OrientationOf(PictureHeader header) => FollowsOrientation ? header.Orientation : 1;

    /// <summary>The orientation a picture's own tag gives, as the tag's number, or 1 when tags are not followed.</summary>
    public static int Orientation(string path) => FollowsOrientation ? StoredHeader(path).Orientation : 1;

    /// <summary>What each place in a picture on disk is made up of, told from its own header rather than by opening it.</summary>
    public enum Depth
    {
        /// <summary>Each place is only yes or no.</summary>
        Bitonal,
        /// <summary>Each place is how dark it is, on a scale.</summary>
        Grey,
        /// <summary>Each place is a colour.</summary>
        Colour,
    }

    /// <summary>The depth a picture has on disk, found from its header and no more of it.</summary>
    public static Depth StoredDepth(string path)
    {
        var header = StoredHeader(path);
        // A 1-bit palette picture is not bitonal here, and falls through to the grey test.
        var monochrome = header.BitsPerSample == 1 && header.Kind is StoredKind.Bilevel or StoredKind.Gray;
        return monochrome ? Depth.Bitonal : !header.IsGray ? Depth.Colour : Depth.Grey;
    }

    /// <summary>The list of colours a picture on disk is indexed by, found from its header alone.</summary>
    public static IReadOnlyList<Bgr> StoredPalette(string path) => StoredHeader(path).Palette ?? [];

    /// <summary>Reads a picture from disk, with any transparency dropped.</summary>
    public static Raster Read(string path) => Read(path, overWhite: false);

    /// <summary>Reads a picture, with its transparency laid against white when asked for, and turned by its tag when tags are followed.</summary>
    public static Raster Read(string path, bool overWhite)
    {
        DecodedPicture decoded;
        using (var stream = Opener(path)())
            decoded = Decode(stream);
        // The raster is made upright only after conversion, so a mirror or turn works on 1 or 3
        // channels.
        return Upright(ToRaster(decoded, overWhite), OrientationOf(decoded.Header));
    }

    /// <summary>Reads a photograph rather than a page: in full colour, and shrunk to fit the longest side given.</summary>
    public static Raster ReadColour(string path, int longest = int.MaxValue)
    {
        var photograph = Read(path);
        // The picture is made colour before it is shrunk, so shrinking works on the final
        // channels.
        photograph.ToColour();
        photograph.ShrinkToFit(longest);
        return photograph;
    }

    /// <summary>What one of the codecs produced, held as the rows the rest of this program reads.</summary>
    /// <remarks>A place of four bytes is read as three: the fourth, how much of the paper it covers, is dropped, or laid against white when asked for. A grey picture kept as a list of colours stays grey unless it is laid against white.</remarks>
    public static Raster ToRaster(DecodedPicture picture, bool overWhite = false)
    {
        int w = picture.Width, h = picture.Height;
        var stored = picture.Header;
        var source = picture.Pixels;

        // Any other channel count is taken to be 4.
        if (picture.Channels is 1 or 3)
            return new Raster(w, h, picture.Channels, source, stored.DpiX, stored.DpiY);

        if (!overWhite && stored is { Kind: StoredKind.Palette, IsGray: true })
        {
            var pixels = new byte[w * h];
            // A grey palette gives the same value in each of the first three bytes, so the first
            // byte is kept.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = source[i * 4];
            return new Raster(w, h, 1, pixels, stored.DpiX, stored.DpiY);
        }

        var rgb = new byte[w * h * 3];
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                if (!overWhite)
                {
                    rgb[i * 3] = source[i * 4];
                    rgb[i * 3 + 1] = source[i * 4 + 1];
                    rgb[i * 3 + 2] = source[i * 4 + 2];
                    continue;
                }
                byte a = source[i * 4 + 3];
                int rest = 255 - a;
                for (int c = 0; c < 3; c++)
                    rgb[i * 3 + c] = (byte)Math.Min(255, (source[i * 4 + c] * a + 127) / 255 + rest);
            }
        });
        return new Raster(w, h, 3, rgb, stored.DpiX, stored.DpiY);
    }

    /// <summary>A picture mirrored and turned as its orientation tag says, so that it reads the right way up.</summary>
    public static Raster Upright(Raster page, int orientation)
    {
        // Mirroring comes before turning. Done the other way round, 5 and 7 would come out on the
        // other diagonal.
        if (orientation is 2 or 4 or 5 or 7) Mirror(page);
        switch (orientation)
        {
            case 3 or 4: page.Turn(180); break;
            case 5 or 8: page.Turn(270); break;
            case 6 or 7: page.Turn(90); break;
        }
        return page;
    }

    private static void Mirror(Raster page)
    {
        int width = page.Width, channels = page.Channels;
        var pixels = page.Pixels;
        Parallel.For(0, page.Height, y =>
        {
            // Each row is swapped in place, and a single middle column is left where it is.
            int row = y * width * channels;
            for (int x = 0; x < width / 2; x++)
                for (int c = 0; c < channels; c++)
                {
                    int a = row + x * channels + c, b = row + (width - 1 - x) * channels + c;
                    (pixels[a], pixels[b]) = (pixels[b], pixels[a]);
                }
        });
    }

    /// <summary>
    /// Writes a raster to disk as PNG, JPEG or TIFF, keeping its resolution, in
    /// the kind of picture the output file allows.
    /// </summary>
    public static void Write(Raster image, string path, OutputFile? file = null)
    {
        var output = file ?? OutputFile.Default;
        var kind = PictureOutput.KindToWrite(image, output.KeepsColour);
        // The picture is written to a temporary name, and Finish puts it at path.
        PictureOutput.Finish(path, temporary =>
        {
            using var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None);
            Write(stream, image, kind, output);
        });
    }

    /// <summary>Writes a raster to a stream as PNG, JPEG or TIFF, keeping its resolution, in the kind of picture the output file allows.</summary>
    public static void Write(Stream stream, Raster image, OutputFile? file = null)
    {
        var output = file ?? OutputFile.Default;
        Write(stream, image, PictureOutput.KindToWrite(image, output.KeepsColour), output);
    }

    private static void Write(Stream stream, Raster image, PixelKind kind, OutputFile output)
    {
        var (dpiX, dpiY) = PictureOutput.Resolution(image);

        int w = image.Width, h = image.Height;
        // JPEG output uses only whether the kind is grey.
        if (output.Format == OutputFormat.Jpeg)
        {
            var (jpegLayout, jpegPixels) = JpegPixels();
            Jpeg.Write(stream, w, h, jpegLayout, jpegPixels, output.JpegQuality, dpiX, dpiY);
            return;
        }

        // A TIFF asked to be compressed as JPEG is given the same pixels a JPEG would be.
        var compression = output.CompressionFor(kind);
        // A JPEG-compressed TIFF takes its quality from the output file like a JPEG does, and
        // skips the kind-based layouts below.
        if (output.Format == OutputFormat.Tiff && compression == TiffCompression.Jpeg)
        {
            var (jpegLayout, jpegPixels) = JpegPixels();
            Tiff.Write(stream, w, h, jpegLayout, jpegPixels, compression, null, null, 8, dpiX, dpiY, output.JpegQuality);
            return;
        }

        Raster colour;
        IReadOnlyList<Bgr>? palette = null;
        PixelLayout layout;
        byte[] pixels;
        // Only the palette case changes the depth.
        int depth = 8;

        switch (kind)
        {
            case PixelKind.Bilevel:
                layout = PixelLayout.Bilevel;
                pixels = PictureOutput.BilevelBits(image);
                break;

            case PixelKind.Palette:
            {
                // An index into the picture's own list of colours, at the depth that list needs.
                layout = PixelLayout.Indexed;
                (pixels, depth, palette) = PictureOutput.Indexed(image);
                break;
            }

            case PixelKind.Gray:
                layout = PixelLayout.Gray8;
                pixels = image.IsGray ? image.Pixels : image.GrayPixels();
                break;

            default:
                // The raster is cloned so that the caller's raster is not converted.
                colour = image.Clone();
                colour.ToColour();
                layout = PixelLayout.Bgr24;
                pixels = colour.Pixels;
                break;
        }

        if (output.Format == OutputFormat.Png)
        {
            Png.Write(stream, w, h, layout, pixels, null, palette, depth, dpiX, dpiY);
            return;
        }

        // Any format other than JPEG or PNG is written as TIFF.
        Tiff.Write(stream, w, h, layout, pixels, compression, null, palette, depth, dpiX, dpiY, 90);

        // What a JPEG is made from: grey where the picture is written grey or
        // already is, full colour otherwise.
        (PixelLayout Layout, byte[] Pixels) JpegPixels() => kind == PixelKind.Gray
            ? (PixelLayout.Gray8, image.IsGray ? image.Pixels : image.GrayPixels())
            : image.IsGray
                ? (PixelLayout.Gray8, image.Pixels)
                : (PixelLayout.Bgr24, image.Pixels);
    }

    /// <summary>Writes sixteen-bit samples to disk as TIFF or PNG, with an output file's settings given; JPEG, which holds 8 bits a channel, is refused.</summary>
    /// <remarks>A TIFF keeps no compression or LZW when asked for, and is deflated otherwise.</remarks>
    public static void WriteDeep(int width, int height, bool gray, ushort[] samples, double dpiX, double dpiY, string path, OutputFile? file = null)
    {
        var output = file ?? OutputFile.Default;
        // The request is refused before any file is created.
        if (output.Format == OutputFormat.Jpeg)
            throw new InvalidOperationException("JPG holds 8 bits a channel: a 16-bit picture is written as TIFF, PNG or PDF.");

        var layout = gray ? PixelLayout.Gray16 : PixelLayout.Bgr48;
        // None and LZW are kept, and every other compression becomes deflate.
        var compression = output.CompressionFor(gray ? PixelKind.Gray : PixelKind.Colour) switch
        {
            TiffCompression.None => TiffCompression.None,
            TiffCompression.Lzw => TiffCompression.Lzw,
            _ => TiffCompression.Deflate,
        };
        PictureOutput.Finish(path, temporary =>
        {
            using var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None);
            if (output.Format == OutputFormat.Png) Png.Write(stream, width, height, layout, null, samples, null, 8, dpiX, dpiY);
            else Tiff.Write(stream, width, height, layout, null, compression, samples, null, 8, dpiX, dpiY, 90);
        });
    }

    /// <summary>Writes a deep raster to disk, its colour samples put in the order the writers take.</summary>
    public static void Write(DeepRaster image, string path, OutputFile? file = null)
    {
        var samples = image.Pixels;
        if (!image.IsGray)
        {
            // The samples are cloned so that the raster's own samples are not reordered. The first
            // and third of each triple are swapped to match Bgr48.
            samples = (ushort[])samples.Clone();
            for (int i = 0; i < samples.Length; i += 3) (samples[i], samples[i + 2]) = (samples[i + 2], samples[i]);
        }
        // Where a picture carries no resolution, 600 is written.
        double dpi = image.DpiX > 1 ? image.DpiX : 600;
        WriteDeep(image.Width, image.Height, image.IsGray, samples,
            dpi, image.DpiY > 1 ? image.DpiY : dpi, path, file);
    }

    /// <summary>Writes a picture as lossless WebP.</summary>
    /// <remarks>
    /// It is written to a temporary name and moved into place when it is complete, like everything else
    /// here, so that whatever is already on disk under the name it is written as stands until what is
    /// written in its place is finished rather than being cut off part way through.
    /// </remarks>
    public static void WriteWebP(Raster image, string path)
    {
        var bytes = WebPLossless.Encode(image);
        PictureOutput.Finish(path, temporary => File.WriteAllBytes(temporary, bytes));
    }

    /// <summary>
    /// Writes a picture to disk with every place it does not cover left transparent, as PNG or TIFF. A JPEG,
    /// or a picture that covers every place, is written as it is.
    /// </summary>
    /// <remarks>A TIFF keeps no compression or LZW when asked for, and is deflated otherwise.</remarks>
    public static void WriteTransparent(Raster image, bool[] covered, string path, OutputFile? file = null)
    {
        var output = file ?? OutputFile.Default;
        if (covered.Length != image.Width * image.Height)
            throw new ArgumentException("The mask is not the sheet's size", nameof(covered));
        // JPEG cannot hold transparency, and a fully covered picture needs none, so either is
        // written plainly.
        if (output.Format == OutputFormat.Jpeg || Array.TrueForAll(covered, c => c))
        {
            Write(image, path, output);
            return;
        }

        int w = image.Width, h = image.Height, channels = image.Channels;
        var source = image.Pixels;
        var pixels = new byte[w * h * 4];
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                int at = i * 4;
                if (!covered[i])
                {
                    // An uncovered place is white with its alpha left at 0, fully transparent,
                    // because the new array starts zeroed.
                    pixels[at] = pixels[at + 1] = pixels[at + 2] = 255;
                    continue;
                }
                if (channels == 1)
                {
                    pixels[at] = pixels[at + 1] = pixels[at + 2] = source[i];
                }
                else
                {
                    pixels[at] = source[i * 3];
                    pixels[at + 1] = source[i * 3 + 1];
                    pixels[at + 2] = source[i * 3 + 2];
                }
                pixels[at + 3] = 255;
            }
        });

        var (dpiX, dpiY) = PictureOutput.Resolution(image);
        // Compression is chosen from the raster's own kind, not from a 4-channel kind.
        var compression = output.CompressionFor(image.Kind) switch
        {
            TiffCompression.None => TiffCompression.None,
            TiffCompression.Lzw => TiffCompression.Lzw,
            _ => TiffCompression.Deflate,
        };
        PictureOutput.Finish(path, temporary =>
        {
            using var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None);
            if (output.Format == OutputFormat.Png) Png.Write(stream, w, h, PixelLayout.Bgra32, pixels, null, null, 8, dpiX, dpiY);
            else Tiff.Write(stream, w, h, PixelLayout.Bgra32, pixels, compression, null, null, 8, dpiX, dpiY, 90);
        });
    }
}
