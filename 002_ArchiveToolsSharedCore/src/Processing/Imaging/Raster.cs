namespace ArchiveTools.Shared.Processing.Imaging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

/// <summary>
/// A picture as a grid of bytes.
/// <see cref="Channels" /> is one, a grey byte, or three, which are blue, green and red in that
/// order, so a row is  <see cref="Width" />  times that long and the rows lie end  to  end.
/// The constructor holds Pixels.Length == Width*Height*Channels.
/// </summary>
public sealed class Raster
{
    public Raster(int width, int height, int channels, byte[]? pixels = null,
        double dpiX = 0, double dpiY = 0)
    {
        if (channels != 1 && channels != 3) throw new ArgumentOutOfRangeException(nameof(channels));
        if (width < 1 || height < 1) throw new ArgumentOutOfRangeException(nameof(width));
        Width = width;
        Height = height;
        Channels = channels;
        // A supplied array is used as it is, not copied, so writes through it show in the picture.
        Pixels = pixels ?? new byte[width * height * channels];
        DpiX = dpiX;
        DpiY = dpiY;
        Kind = channels == 1 ? PixelKind.Gray : PixelKind.Colour;

        if (Pixels.Length != width * height * channels)
        {
            throw new ArgumentException("Pixel count does not match the size");
        }
    }

    /// <summary> A blank sheet of the given size filled with one colour </summary>
    public static Raster Filled(int width, int height, Bgr colour, bool gray = false, double dpi = 0)
    {
        var raster = new Raster(width, height, gray ? 1 : 3, null, dpi, dpi);
        raster.Fill(colour);
        return raster;
    }

    public int Width { get; private set; }

    public int Height { get; private set; }

    /// <summary> One, a grey byte, or three, blue, green and red, the channel being the last index </summary>
    public int Channels { get; private set; }

    public bool IsGray => Channels == 1;

    public byte[] Pixels { get; private set; }

    /// <summary>Bytes between the start of one row and the next</summary>
    public int Stride => Width * Channels;

    /// <summary> The resolution the sheet was scanned at </summary>
    public double DpiX { get; set; }

    public double DpiY { get; set; }

    /// <summary> Falls back to six hundred when no resolution was written </summary>
    public double Dpi => DpiX > 1 ? DpiX : 600;

    public PixelKind Kind { get; set; }

    /// <summary> Swaps in new contents and keeps the kind in step with the channel count </summary>
    private void Replace(int width, int height, int channels, byte[] pixels)
    {
        Width = width;
        Height = height;
        Channels = channels;
        Pixels = pixels;
        // Bilevel is kept while there is one channel. At three channels any kind becomes Colour,
        // and at one only Colour turns to Gray.
        if (channels == 3 && (Kind == PixelKind.Gray || Kind == PixelKind.Bilevel))
        {
            Kind = PixelKind.Colour;
        }

        if (channels == 1 && Kind == PixelKind.Colour)
        {
            Kind = PixelKind.Gray;
        }
    }

    public void Assign(Raster other)
    {
        // Takes the other picture's pixel array itself rather than a copy, so later writes to
        // either picture show in both.
        Replace(other.Width, other.Height, other.Channels, other.Pixels);
        // Set after Replace, which only nudges the kind, so the other picture's kind is kept
        // exactly.
        Kind = other.Kind;
    }

    public Raster Clone()
    {
        return new Raster(Width, Height, Channels, (byte[])Pixels.Clone(), DpiX, DpiY) { Kind = Kind };
    }

    /// <summary> One pixel, for the few places that touch a single one </summary>
    public Bgr this[int x, int y]
    {
        get
        {
            var i = (y * Width + x) * Channels;
            // On a grey picture the one byte is read into all three components.
            return Channels == 1
                ? new Bgr(Pixels[i], Pixels[i], Pixels[i])
                : new Bgr(Pixels[i], Pixels[i + 1], Pixels[i + 2]);
        }
        set
        {
            var i = (y * Width + x) * Channels;
            if (Channels == 1)
            {
                Pixels[i] = value.Gray;
            }
            else
            {
                Pixels[i] = value.B;
                Pixels[i + 1] = value.G;
                Pixels[i + 2] = value.R;
            }
        }
    }

    public void Fill(Bgr colour)
    {
        if (Channels == 1)
        {
            Array.Fill(Pixels, colour.Gray);
        }
        else
        {
            for (var index = 0; index < Pixels.Length; index += 3)
            {
                Pixels[index] = colour.B;
                Pixels[index + 1] = colour.G;
                Pixels[index + 2] = colour.R;
            }
        }
    }

    /// <summary> The grey of every pixel, done here so a caller never writes the weighting twice </summary>
    public byte[] GrayPixels()
    {
        // Returns a copy even when already grey, so the caller may change it without touching this
        // picture.
        if (Channels == 1) return (byte[])Pixels.Clone();
        var gray = new byte[Width * Height];
        var source = Pixels;
        Parallel.For(0, Height, y =>
        {
            var src = y * Width * 3;
            for (var x = 0; x < Width; x++, src += 3)
            {
                // The weights 11, 16 and 5 for red, green and blue sum to 32, so the shift divides
                // exactly and white stays 255: 255 * 32 >> 5 = 255.
                gray[y * Width + x] = (byte)((source[src + 2] * 11 + source[src + 1] * 16 + source[src] * 5) >> 5);
            }
        });
        return gray;
    }

    /// <summary>Make this picture one channel by weighting its colours</summary>
    public void ToGray()
    {
        if (Channels == 1) return;
        Replace(Width, Height, 1, GrayPixels());
    }

    public void ToColour()
    {
        if (Channels == 3) return;
        var colour = new byte[Width * Height * 3];
        for (var index = 0; index < Pixels.Length; index++)
        {
            colour[index * 3] = colour[index * 3 + 1] = colour[index * 3 + 2] = Pixels[index];
        }

        Replace(Width, Height, 3, colour);
    }

    /// <summary>
    /// Quarter turns by writing rows into columns, which is what a turn is and needs no interpolation
    /// because every byte moves exactly onto another.
    /// </summary>
    public void Turn(int degrees)
    {
        // Brings any angle into 0 to 359, so -90 becomes 270 and 450 becomes 90.
        degrees = (degrees % 360 + 360) % 360;
        if (degrees == 0) return;
        var w = Width;
        var h = Height;
        var c = Channels;
        var (nw, nh) = degrees == 180 ? (w, h) : (h, w);
        var source = Pixels;
        var turned = new byte[source.Length];
        Parallel.For(0, nh, y =>
        {
            for (var x = 0; x < nw; x++)
            {
                // Target (x, y) reads source (y, h - 1 - x). With w 4 and h 2, the first new row
                // is the old left column read bottom to top, a clockwise quarter turn.
                var (sx, sy) = degrees switch
                {
                    90 => (y, h - 1 - x),
                    180 => (w - 1 - x, h - 1 - y),
                    _ => (w - 1 - y, x)
                };
                Buffer.BlockCopy(source, (sy * w + sx) * c, turned, (y * nw + x) * c, c);
            }
        });
        Replace(nw, nh, c, turned);
        // A quarter turn swaps the axes, so the resolutions swap with them.
        if (degrees != 180)
        {
            (DpiX, DpiY) = (DpiY, DpiX);
        }
    }

    /// <summary> A copy of one region, clipped to the picture, whatever the channel count </summary>
    public Raster Area(int x, int y, int width, int height)
    {
        var (left, top, w, h) = Clamped(x, y, width, height);
        return new Raster(w, h, Channels, Copied(left, top, w, h), DpiX, DpiY) { Kind = Kind };
    }

    public void Crop(int x, int y, int width, int height)
    {
        var (left, top, w, h) = Clamped(x, y, width, height);
        // Equal size can only come from a left and top of 0, so this region is already the whole
        // picture.
        if (w == Width && h == Height) return;
        Replace(w, h, Channels, Copied(left, top, w, h));
    }

    private (int Left, int Top, int Width, int Height) Clamped(int x, int y, int width, int height)
    {
        var left = Math.Clamp(x, 0, Width - 1);
        var top = Math.Clamp(y, 0, Height - 1);
        // Right and bottom stay at least one past left and top, so the region is never empty, even
        // when it lies wholly outside or has no size. For example, x = -5 with width 3 gives
        // column 0, one wide.
        var right = Math.Clamp(x + width, left + 1, Width);
        var bottom = Math.Clamp(y + height, top + 1, Height);
        return (left, top, right - left, bottom - top);
    }

    private byte[] Copied(int left, int top, int w, int h)
    {
        var slice = new byte[w * h * Channels];
        for (var row = 0; row < h; row++)
        {
            Buffer.BlockCopy(Pixels, ((top + row) * Width + left) * Channels, slice, row * w * Channels, w * Channels);
        }

        return slice;
    }

    /// <summary>
    /// Makes this picture the given region, blank in the background colour where the region sticks
    /// out of this one.
    /// </summary>
    public void Extent(int x, int y, int width, int height, Bgr background)
    {
        // Filled throws when width or height is below one. It is given no resolution, but Replace
        // leaves DpiX and DpiY alone, so the picture keeps its own.
        var canvas = Filled(width, height, background, IsGray);
        var left = Math.Max(0, x);
        var right = Math.Min(Width, x + width);
        var top = Math.Max(0, y);
        var bottom = Math.Min(Height, y + height);
        if (right > left)
        {
            for (var row = top; row < bottom; row++)
            {
                // Target offsets are measured from the region's corner, so a negative x or y
                // shifts the copy right or down on the canvas.
                Buffer.BlockCopy(Pixels, ((row * Width + left) * Channels),
                    canvas.Pixels, (((row - y) * width + (left - x)) * Channels), (right - left) * Channels);
            }
        }

        Replace(width, height, Channels, canvas.Pixels);
    }

    /// <summary> Everything outside the region becomes the colour </summary>
    public void FillOutside(int x, int y, int width, int height, Bgr colour)
    {
        for (var row = 0; row < Height; row++)
        {
            var inside = row >= y && row < y + height;
            for (var column = 0; column < Width; column++)
            {
                if (!inside || column < x || column >= x + width)
                {
                    // Goes through the indexer, so both one and three channels are handled. The
                    // region is only compared, never clipped, so it may reach off the picture.
                    this[column, row] = colour;
                }
            }
        }
    }

    /// <summary> Averaged per channel over the clipped region, summed into Int64s so a large block cannot wrap, and rounded to nearest </summary>
    public Bgr Mean(int x, int y, int width, int height)
    {
        var left = Math.Clamp(x, 0, Width - 1);
        var top = Math.Clamp(y, 0, Height - 1);
        var right = Math.Clamp(x + width, left + 1, Width);
        var bottom = Math.Clamp(y + height, top + 1, Height);
        long b = 0, g = 0, r = 0;
        for (var row = top; row < bottom; row++)
        {
            for (var column = left; column < right; column++)
            {
                var index = (row * Width + column) * Channels;
                if (Channels == 1)
                {
                    b += Pixels[index];
                }
                else
                {
                    b += Pixels[index];
                    g += Pixels[index + 1];
                    r += Pixels[index + 2];
                }
            }
        }

        var area = (right - left) * (bottom - top);
        if (Channels == 1)
        {
            // Adding half the area before dividing rounds to nearest, so a sum of 5 over 2 pixels
            // gives 3. The clamps above keep the area at least one.
            var gray = (byte)((b + area / 2) / area);
            return new Bgr(gray, gray, gray);
        }

        return new Bgr((byte)((b + area / 2) / area), (byte)((g + area / 2) / area), (byte)((r + area / 2) / area));
    }

    /// <summary>
    /// Rotate in place about the middle, growing the bounds to fit and filling what is outside
    /// with a colour.
    /// </summary>
    public void Rotate(double degrees, Bgr background)
    {
        if (Math.Abs(degrees) < 1e-9) return;
        var theta = degrees * Math.PI / 180;
        var cos = Math.Cos(theta);
        var sin = Math.Sin(theta);
        var w = Width;
        var h = Height;
        var c = Channels;
        // The small subtraction keeps a right-angle turn from gaining a pixel. At 90 degrees the
        // cosine is about 6e-17, so a 100 by 50 sheet gives 50.000…, which would ceil to 51
        // without it. RotatedFromPicture repeats this sizing and must stay identical.
        var nw = (int)Math.Ceiling(Math.Abs(w * cos) + Math.Abs(h * sin) - 1e-6);
        var nh = (int)Math.Ceiling(Math.Abs(w * sin) + Math.Abs(h * cos) - 1e-6);
        var source = Pixels;
        var target = new byte[nw * nh * c];
        var gray = background.Gray;
        var fill = c == 1 ? new[] { gray } : new[] { background.B, background.G, background.R };
        Parallel.For(0, nh, y =>
        {
            // Each row task has its own buffer, reused across the row since Bicubic overwrites it
            // on every call.
            Span<double> sum = stackalloc double[3];
            for (var x = 0; x < nw; x++)
            {
                // Pixel centres are measured from the middle of the new bounds, and the half pixel
                // terms put both grids' centres on the same middle.
                var rx = x + 0.5 - nw / 2.0;
                var ry = y + 0.5 - nh / 2.0;
                // Reading back, not turning forward, so the sheet is covered once
                var sx = rx * cos + ry * sin + w / 2.0 - 0.5;
                var sy = -rx * sin + ry * cos + h / 2.0 - 0.5;
                var o = (y * nw + x) * c;
                // The bounds are the outer edges of the edge pixels. A point just inside them
                // still blends with the fill through Bicubic.
                if (sx < -0.5 || sy < -0.5 || sx > w - 0.5 || sy > h - 0.5)
                {
                    for (var channel = 0; channel < c; channel++)
                    {
                        target[o + channel] = fill[channel];
                    }

                    continue;
                }

                Bicubic(source, w, h, c, sx, sy, fill, sum);
                for (var channel = 0; channel < c; channel++)
                {
                    // Cubic weights go negative, so near sharp edges a sum can overshoot 0 or 255.
                    // It is rounded and then clamped.
                    target[o + channel] = (byte)Math.Clamp(Math.Round(sum[channel]), 0, 255);
                }
            }
        });
        Replace(nw, nh, c, target);
    }

    /// <summary>
    /// Which pixels of the rotated bounds read well inside the source picture, so the ones that
    /// read nothing or only the edge can be told apart.
    /// </summary>
    public static bool[] RotatedFromPicture(int w, int h, double degrees)
    {
        var theta = degrees * Math.PI / 180;
        var cos = Math.Cos(theta);
        var sin = Math.Sin(theta);
        // Same bounds and mapping as Rotate, so the mask indexes the rotated picture one for one.
        var nw = (int)Math.Ceiling(Math.Abs(w * cos) + Math.Abs(h * sin) - 1e-6);
        var nh = (int)Math.Ceiling(Math.Abs(w * sin) + Math.Abs(h * cos) - 1e-6);
        var inside = new bool[nw * nh];
        Parallel.For(0, nh, y =>
        {
            for (var x = 0; x < nw; x++)
            {
                var rx = x + 0.5 - nw / 2.0;
                var ry = y + 0.5 - nh / 2.0;
                var sx = rx * cos + ry * sin + w / 2.0 - 0.5;
                var sy = -rx * sin + ry * cos + h / 2.0 - 0.5;
                // One pixel of margin on the low side and two on the high side keep all four
                // bicubic taps, floor(s) - 1 to floor(s) + 2, on the picture. So true here means
                // no tap read the fill.
                inside[y * nw + x] = sx >= 1 && sy >= 1 && sx < w - 2 && sy < h - 2;
            }
        });
        return inside;
    }

    /// <summary>One cubic, summed per channel where the neighbours reach off the picture read the fill</summary>
    public static void Bicubic(byte[] source, int w, int h, int c, double x, double y, byte[] fill, Span<double> sum)
    {
        var px = (int)Math.Floor(x);
        var py = (int)Math.Floor(y);
        var tx = x - px;
        var ty = y - py;
        Span<double> fx = stackalloc double[4];
        Span<double> fy = stackalloc double[4];
        Weights(tx, fx);
        Weights(ty, fy);
        for (var channel = 0; channel < c; channel++)
        {
            sum[channel] = 0;
        }

        for (var j = 0; j < 4; j++)
        {
            var yy = py - 1 + j;
            for (var i = 0; i < 4; i++)
            {
                var xx = px - 1 + i;
                var weight = fx[i] * fy[j];
                // The unsigned casts catch negative indices in the same comparison as the upper
                // bound.
                if ((uint)xx < (uint)w && (uint)yy < (uint)h)
                {
                    var o = (yy * w + xx) * c;
                    for (var channel = 0; channel < c; channel++)
                    {
                        sum[channel] += source[o + channel] * weight;
                    }
                }
                else
                {
                    for (var channel = 0; channel < c; channel++)
                    {
                        sum[channel] += fill[channel] * weight;
                    }
                }
            }
        }
    }

    private static void Weights(double t, Span<double> w)
    {
        var t2 = t * t;
        var t3 = t2 * t;
        // These weights sum to one for any t and give 0, 1, 0, 0 at t = 0, so a read landing
        // exactly on a pixel returns it unchanged.
        w[0] = (-t3 + 2 * t2 - t) / 2;
        w[1] = (3 * t3 - 5 * t2 + 2) / 2;
        w[2] = (-3 * t3 + 4 * t2 + t) / 2;
        w[3] = (t3 - t2) / 2;
    }

    /// <summary>
    /// Area sampling each way through floats, so blocks of white survive being shrunk and swapped
    /// with their surround, which nearest or linear filtering does not.
    /// </summary>
    public void Resize(int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        if (width == Width && height == Height) return;
        var c = Channels;
        // The first pass reads bytes and the second reads floats, so rounding to bytes happens
        // once, at the end.
        var horizontal = Resample(Pixels, Width, Height, c, width, true);
        var full = Resample(horizontal, width, Height, c, height, false);
        var bytes = new byte[full.Length];
        for (var index = 0; index < full.Length; index++)
        {
            bytes[index] = (byte)Math.Clamp(Math.Round(full[index]), 0, 255);
        }

        Replace(width, height, c, bytes);
    }

    /// <summary> Nothing done when it already fits, because a sheet smaller than the cap is left alone </summary>
    public void ShrinkToFit(int longest)
    {
        if (Width <= longest && Height <= longest) return;
        // A 4000 by 3000 sheet with a cap of 2000 scales by 0.5 to 2000 by 1500. The Max keeps a
        // very thin side from rounding to zero.
        var scale = (double)longest / Math.Max(Width, Height);
        Resize((int)Math.Max(1, Math.Round(Width * scale)), (int)Math.Max(1, Math.Round(Height * scale)));
    }

    /// <summary>
    /// One axis of a resize. When shrinking, each output takes the source pixels covering its span,
    /// weighted by how much of the span they cover; when enlarging, it blends the two nearest.
    /// </summary>
    private static float[] Resample<T>(T[] source, int w, int h, int c, int size, bool horizontal)
        where T : unmanaged, INumberBase<T>
    {
        var along = horizontal ? w : h;
        var across = horizontal ? h : w;
        var tw = horizontal ? size : w;
        var th = horizontal ? h : size;
        var target = new float[tw * th * c];
        // An unchanged axis is a straight copy, since the target is then the same length as the
        // source.
        if (size == along)
        {
            for (var index = 0; index < target.Length; index++)
            {
                target[index] = float.CreateTruncating(source[index]);
            }

            return target;
        }

        // Taps depend only on the position along the axis, so they are built once and reused for
        // every line.
        var taps = new (int Index, float Weight)[size][];
        var ratio = (double)along / size;
        for (var index = 0; index < size; index++)
        {
            var starts = new List<(int, float)>();
            if (ratio >= 1)
            {
                var start = index * ratio;
                var end = start + ratio;
                // Box weights. With along 10 and size 4 the ratio is 2.5, so output 1 spans 2.5 to
                // 5.0 and takes pixel 2 at 0.2 and pixels 3 and 4 at 0.4 each. The weights always
                // sum to one.
                for (var p = (int)Math.Floor(start); p < Math.Min(along, (int)Math.Ceiling(end)); p++)
                {
                    var covered = Math.Min(end, p + 1) - Math.Max(start, p);
                    if (covered > 1e-9) starts.Add((p, (float)(covered / ratio)));
                }
            }
            else
            {
                // Linear between the two nearest source centres, clamped at the ends. Enlarging 2
                // to 4 gives output 0 a centre of -0.25, both taps clamp to pixel 0, and it copies
                // that pixel.
                var centre = (index + 0.5) * ratio - 0.5;
                var i = (int)Math.Floor(centre);
                var weight = centre - i;
                starts.Add((Math.Clamp(i, 0, along - 1), (float)(1 - weight)));
                starts.Add((Math.Clamp(i + 1, 0, along - 1), (float)weight));
            }

            taps[index] = starts.ToArray();
        }

        Parallel.For(0, across, line =>
        {
            for (var index = 0; index < size; index++)
            {
                for (var channel = 0; channel < c; channel++)
                {
                    float sum = 0;
                    foreach (var (at, weight) in taps[index])
                    {
                        var o = horizontal ? (line * w + at) * c + channel : (at * w + line) * c + channel;
                        sum += float.CreateTruncating(source[o]) * weight;
                    }

                    var targetAt = horizontal ? (line * tw + index) * c + channel : (index * tw + line) * c + channel;
                    target[targetAt] = sum;
                }
            }
        });
        return target;
    }

    /// <summary> Corners in picture coordinates </summary>
    public void FillPolygon(IReadOnlyList<(double X, double Y)> corners, Bgr colour)
    {
        foreach (var (y, x1, x2) in PolygonSpans(corners, Width, Height))
        {
            for (var x = x1; x < x2; x++)
            {
                this[x, y] = colour;
            }
        }
    }

    /// <summary>
    /// The spans a polygon covers by taking each row's crossings, which is the parity rule ordinarily
    /// and the non zero winding rule when  <paramref name="winding" /> is set.
    /// </summary>
    public static IEnumerable<(int Y, int X1, int X2)> PolygonSpans(
        IReadOnlyList<(double X, double Y)> corners, int width, int height, bool winding = false)
    {
        // Fewer than three corners enclose nothing.
        if (corners.Count < 3) yield break;
        var top = Math.Max(0, (int)Math.Floor(corners.Min(p => p.Y)));
        // Rows are clipped to the picture. The ceiling may add a row past the lowest corner, and
        // that row gets no crossings.
        var bottom = Math.Min(height - 1, (int)Math.Ceiling(corners.Max(p => p.Y)));
        if (winding)
        {
            foreach (var span in WindingSpans(corners, width, top, bottom))
            {
                yield return span;
            }

            yield break;
        }

        var crossings = new List<double>();
        for (var y = top; y <= bottom; y++)
        {
            double sample = y + 0.5;
            crossings.Clear();
            for (var i = 0; i < corners.Count; i++)
            {
                var (x1, y1) = corners[i];
                var (x2, y2) = corners[(i + 1) % corners.Count];
                // Half-open test, so a corner shared by two edges counts once and horizontal edges
                // never cross.
                if ((y1 <= sample && y2 > sample) || (y2 <= sample && y1 > sample))
                {
                    crossings.Add(x1 + (sample - y1) / (y2 - y1) * (x2 - x1));
                }
            }

            crossings.Sort();
            // An odd crossing count leaves the last crossing unpaired and unused.
            for (var index = 0; index + 1 < crossings.Count; index += 2)
            {
                // A column is kept when its centre lies from the left crossing up to, but not
                // including, the right one. Crossings 2.3 and 5.6 give columns 2 to 5.
                var x1 = Math.Max(0, (int)Math.Ceiling(crossings[index] - 0.5));
                var x2 = Math.Min(width, (int)Math.Ceiling(crossings[index + 1] - 0.5));
                if (x2 > x1) yield return (y, x1, x2);
            }
        }
    }

    /// <summary>
    /// Every pixel a polygon reaches and by how much, sixteen stripes across the row each adding the
    /// stretch of the polygon lying over it, which leaves a pixel the edge only partly crosses
    /// partly covered rather than wholly in or out.
    /// </summary>
    public static void PolygonCoverage(IReadOnlyList<(double X, double Y)> corners, int width, int height,
        Action<int, int, float> covered)
    {
        if (corners.Count < 3 || width <= 0 || height <= 0) return;
        var top = Math.Max(0, (int)Math.Floor(corners.Min(p => p.Y)));
        var bottom = Math.Min(height - 1, (int)Math.Ceiling(corners.Max(p => p.Y)));
        const int stripes = 16;
        var line = new float[width];
        var crossings = new List<(double X, int Sign)>();
        for (var row = top; row <= bottom; row++)
        {
            // The line is reused for every row and must be cleared before the stripes add into it.
            Array.Clear(line);
            var first = width;
            var last = -1;
            for (var stripe = 0; stripe < stripes; stripe++)
            {
                double sample = row + (stripe + 0.5) / stripes;
                crossings.Clear();
                for (var i = 0; i < corners.Count; i++)
                {
                    var (x1, y1) = corners[i];
                    var (x2, y2) = corners[(i + 1) % corners.Count];
                    if (y1 <= sample && y2 > sample)
                    {
                        // An edge running down the picture signs +1 and one running up signs -1.
                        // The running sum is the winding number between this crossing and the
                        // next.
                        crossings.Add((x1 + (sample - y1) / (y2 - y1) * (x2 - x1), 1));
                    }
                    else if (y2 <= sample && y1 > sample)
                    {
                        crossings.Add((x1 + (sample - y1) / (y2 - y1) * (x2 - x1), -1));
                    }
                }

                crossings.Sort((a, b) => a.X.CompareTo(b.X));
                // Non zero winding rather than crossing parity
                var winding = 0;
                for (var index = 0; index + 1 < crossings.Count; index++)
                {
                    winding += crossings[index].Sign;
                    if (winding == 0) continue;
                    var left = Math.Max(0, crossings[index].X);
                    var right = Math.Min(width, crossings[index + 1].X);
                    if (right <= left) continue;
                    for (var column = (int)Math.Floor(left); column < width && column < right; column++)
                    {
                        var step = (float)(Math.Min(right, column + 1) - Math.Max(left, column));
                        if (step <= 0) continue;
                        // Each stripe adds its covered width over sixteen, so a pixel wholly
                        // covered in 8 of the 16 stripes gets 0.5.
                        line[column] += step / stripes;
                        first = Math.Min(first, column);
                        last = Math.Max(last, column);
                    }
                }
            }

            // When nothing was touched, first stays at width and last at -1, so this loop does
            // nothing.
            for (var column = first; column <= last; column++)
            {
                if (line[column] > 0)
                {
                    // Spans are disjoint within a stripe, so the sum can pass one only by float
                    // error, which the cap removes.
                    covered(row, column, Math.Min(1, line[column]));
                }
            }
        }
    }

    /// <summary> The non zero winding spans of a polygon with any number of corners </summary>
    private static IEnumerable<(int Y, int X1, int X2)> WindingSpans(
        IReadOnlyList<(double X, double Y)> corners, int width, int top, int bottom)
    {
        var crossings = new List<(double X, int Sign)>();
        for (var y = top; y <= bottom; y++)
        {
            double sample = y + 0.5;
            crossings.Clear();
            for (var i = 0; i < corners.Count; i++)
            {
                var (x1, y1) = corners[i];
                var (x2, y2) = corners[(i + 1) % corners.Count];
                if (y1 <= sample && y2 > sample)
                {
                    crossings.Add((x1 + (sample - y1) / (y2 - y1) * (x2 - x1), 1));
                }
                else if (y2 <= sample && y1 > sample)
                {
                    crossings.Add((x1 + (sample - y1) / (y2 - y1) * (x2 - x1), -1));
                }
            }

            crossings.Sort((a, b) => a.X.CompareTo(b.X));
            var count = 0;
            for (var index = 0; index + 1 < crossings.Count; index++)
            {
                count += crossings[index].Sign;
                if (count == 0) continue;
                var x1 = Math.Max(0, (int)Math.Ceiling(crossings[index].X - 0.5));
                var x2 = Math.Min(width, (int)Math.Ceiling(crossings[index + 1].X - 0.5));
                if (x2 > x1) yield return (y, x1, x2);
            }
        }
    }

    /// <summary> Write a patch over the picture with its top-left at (x, y), done a row at a time because it is a byte copy each </summary>
    public void Paste(Raster patch, int x, int y)
    {
        if (patch.Channels != Channels) throw new ArgumentException("Channels differ");
        for (var row = 0; row < patch.Height; row++)
        {
            var targetY = y + row;
            // The unsigned cast catches rows above the picture as well as below it.
            if ((uint)targetY >= (uint)Height)
            {
                continue;
            }

            // Patch columns left of the picture are skipped. With x = -3, a patch 10 wide on a
            // picture 5 wide copies patch columns 3 to 7 onto picture columns 0 to 4.
            var left = Math.Max(0, -x);
            var right = Math.Min(patch.Width, Width - x);
            if (right <= left) continue;
            Buffer.BlockCopy(patch.Pixels, (row * patch.Width + left) * Channels,
                Pixels, (targetY * Width + x + left) * Channels, (right - left) * Channels);
        }
    }

    public void Level(double blackPercent, double whitePercent, double gamma)
    {
        var lut = LevelTable(blackPercent, whitePercent, gamma);
        var pixels = Pixels;
        for (var index = 0; index < pixels.Length; index++)
        {
            // Every byte goes through the same table, so on a colour picture each channel is
            // levelled alike.
            pixels[index] = lut[pixels[index]];
        }
    }

    /// <summary> Levels given as percentages of the range </summary>
    public static byte[] LevelTable(double blackPercent, double whitePercent, double gamma)
    {
        return Levelled(blackPercent / 100 * 255, whitePercent / 100 * 255, gamma);
    }

    /// <summary> Levels already held as absolute numbers rather than a percentage </summary>
    public static byte[] LevelTableOfLevels(int black, int white, double gamma)
    {
        return Levelled(black, white, gamma);
    }

    private static byte[] Levelled(double black, double white, double gamma)
    {
        // The floor on scale keeps a white at or below black from dividing by zero. The table then
        // steps from 0 to 255 just above black.
        var scale = Math.Max(1e-9, white - black);
        var answer = new byte[256];
        for (var shade = 0; shade < 256; shade++)
        {
            var probability = Math.Clamp((shade - black) / scale, 0, 1);
            // Gamma above one lifts the midtones. Gamma 2 turns 0.25 into 0.5, which is 127.5 and
            // rounds to 128 under Math.Round's default to-even rule.
            answer[shade] = (byte)Math.Clamp(Math.Round(255 * Math.Pow(probability, 1.0 / gamma)), 0, 255);
        }

        return answer;
    }
}
