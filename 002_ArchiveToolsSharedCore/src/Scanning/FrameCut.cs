using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Processing.Imaging.Codecs;

namespace ArchiveTools.Shared.Scanning;

/// <summary>
/// Cutting a project's frames out of the one pass that scans them all: the frames are areas of one scanned bed, cut here and stamped with the pass's resolution.
/// </summary>
public static class FrameCut
{
    /// <summary>The area a set of frames occupy together: the pass's own side.</summary>
    public static ScanArea Bounds(IReadOnlyList<ScanArea> frames)
    {
        // An empty list is refused here by name, because Min and Max below would otherwise fail
        // with a less telling exception.
        if (frames.Count == 0)
        {
            throw new ArgumentException("There are no frames.", nameof(frames));
        }

        var left = frames.Min(f => f.X);
        var top = frames.Min(f => f.Y);
        var right = frames.Max(f => f.X + f.Width);
        var bottom = frames.Max(f => f.Y + f.Height);
        return new(left, top, right - left, bottom - top);
    }

    /// <summary>The bounds rounded outwards to whole pixels, in millimetres again: the size the bed is scanned at, so that cutting loses no edge of any frame.</summary>
    public static ScanArea Pass(IReadOnlyList<ScanArea> frames, int dpi)
    {
        var bounds = Bounds(frames);
        var left = Pixels(bounds.X, dpi);
        var top = Pixels(bounds.Y, dpi);
        // Each frame's right end is its rounded left plus its rounded width, the same sums InPass
        // takes, so the pass is as wide as the widest cut. Rounding the bounds' edge instead can
        // differ by a pixel: at 300 dpi a frame at 0.2 mm that is 10.1 mm wide gives 2 + 119 =
        // 121, while its edge at 10.3 mm gives 122.
        var width = frames.Max(f => Pixels(f.X, dpi) + Pixels(f.Width, dpi)) - left;
        var height = frames.Max(f => Pixels(f.Y, dpi) + Pixels(f.Height, dpi)) - top;
        // Left and top stay the unrounded millimetres of the bounds, and only the size is snapped
        // to whole pixels.
        return bounds with { Width = width * 25.4 / dpi, Height = height * 25.4 / dpi };
    }

    /// <summary>Millimetres in pixels at a resolution, rounded to the nearest pixel.</summary>
    public static int Pixels(double mm, int dpi) => (int)Math.Round(mm / 25.4 * dpi);

    /// <summary>A frame's own rectangle within a pass, in the pass's pixels and clamped to it.</summary>
    public static (int X, int Y, int Width, int Height) InPass(ScanArea pass, ScanArea frame, int dpi, int passWidth, int passHeight)
    {
        // The upper limit is held at zero or more because Math.Clamp throws when the maximum is
        // below the minimum.
        var x = Math.Clamp(Pixels(frame.X, dpi) - Pixels(pass.X, dpi), 0, Math.Max(0, passWidth - 1));
        var y = Math.Clamp(Pixels(frame.Y, dpi) - Pixels(pass.Y, dpi), 0, Math.Max(0, passHeight - 1));
        // The width is at least one pixel and never runs past the pass's right edge, so each row
        // copy in Cut stays inside its row.
        var width = Math.Clamp(Pixels(frame.Width, dpi), 1, passWidth - x);
        var height = Math.Clamp(Pixels(frame.Height, dpi), 1, passHeight - y);
        return (x, y, width, height);
    }

    /// <summary>A frame's copy of the pass, as an 8-bit raster stamped with the given resolution: grey stays one channel and colour three.</summary>
    public static Raster Cut(Raster pass, ScanArea passArea, ScanArea frame, int dpi)
    {
        var (x, y, width, height) = InPass(passArea, frame, dpi, pass.Width, pass.Height);
        var channels = pass.Channels;
        var pixels = new byte[width * height * channels];
        for (var row = 0; row < height; row++)
        {
            // Rows are read as tightly packed, pass.Width * channels bytes apart, with no padding
            // between them.
            Buffer.BlockCopy(pass.Pixels, ((y + row) * pass.Width + x) * channels, pixels, row * width * channels, width * channels);
        }

        return new(width, height, channels, pixels, dpi, dpi) { Kind = pass.Kind };
    }

    /// <summary>A frame's copy of the pass, as its exact 16-bit raster, resolution stamped on as with <see cref="Cut(Raster, ScanArea, ScanArea, int)"/>.</summary>
    public static DeepRaster Cut(DeepRaster pass, ScanArea passArea, ScanArea frame, int dpi)
    {
        var (x, y, width, height) = InPass(passArea, frame, dpi, pass.Width, pass.Height);
        var cut = pass.Cut(x, y, width, height);
        cut.DpiX = cut.DpiY = dpi;
        return cut;
    }

    /// <summary>A delivered pass, exact: <c>null</c> where a driver has only put an 8-bit picture out. Colour arrives in the codecs' order (BGR or BGRA): the raster's is RGB.</summary>
    public static DeepRaster? DecodeDeep(ScannedPicture scanned, int dpi)
    {
        var picture = PictureFile.Decode(new MemoryStream(scanned.Data, writable: false));
        if (picture.Deep is not { } source)
        {
            return null;
        }

        var grey = picture.Channels == 1;
        // Grey hands the decoded samples over as they are, while colour passes null and has its
        // samples filled in below.
        DeepRaster raster = new(picture.Width, picture.Height, grey ? 1 : 3, grey ? source : null, dpi, dpi);
        if (grey)
        {
            return raster;
        }

        var channels = picture.Channels;
        var pixels = raster.Pixels;
        // Rows run in parallel and each writes only its own destination range. Stepping by
        // channels skips a fourth sample where there is one.
        Parallel.For(0, picture.Height, y =>
        {
            int offset = y * picture.Width * channels, destination = y * picture.Width * 3;
            for (var x = 0; x < picture.Width; x++, offset += channels, destination += 3)
            {
                // Blue and red swap places, since the source order is B, G, R.
                pixels[destination] = source[offset + 2];
                pixels[destination + 1] = source[offset + 1];
                pixels[destination + 2] = source[offset];
            }
        });
        return raster;
    }

    /// <summary>A delivered picture as a raster, its resolution from the request, marked grey or colour by what it holds.</summary>
    public static Raster Decode(ScannedPicture scanned, int dpi)
    {
        var raster = PictureFile.ToRaster(PictureFile.Decode(new MemoryStream(scanned.Data, writable: false)), false);
        raster.DpiX = raster.DpiY = dpi;
        // The kind follows the content, so a colour request that came back grey is marked grey.
        raster.Kind = raster.IsGray ? PixelKind.Gray : PixelKind.Colour;
        return raster;
    }

    /// <summary>How many distinct colours a picture holds, counting stopped once more than <paramref name="most"/> have been seen.</summary>
    public static int Colours(Raster picture, int most)
    {
        HashSet<int> seen = [];
        var pixels = picture.Pixels;
        var channels = picture.Channels;
        for (var offset = 0; offset < pixels.Length; offset += channels)
        {
            // Colour keys pack R, G and B into 24 bits, and any fourth channel is left out.
            seen.Add(channels == 1 ? pixels[offset] : pixels[offset] | (pixels[offset + 1] << 8) | (pixels[offset + 2] << 16));
            // Counting stops at most + 1, so a result above most means too many: with most at 2
            // and five colours present, it gives 3.
            if (seen.Count > most)
            {
                break;
            }
        }

        return seen.Count;
    }
}
