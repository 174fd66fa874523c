using System;
using ArchiveTools.Shared.Processing.DataTypes;

namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>
/// Splits a scan's ink into the handful of plain-colour layers it is built from and paints each
/// connected part of it in its own mean colour.
/// </summary>
/// <remarks>
/// Which pixels are ink is given as a bilevel picture; the colours are taken from the red, green
/// and blue channels of the ink's pixels, each against its own threshold.
/// </remarks>
public static class ColorSegmenter
{
    /// <summary>
    /// The picture with every connected part of its ink painted in that part's mean colour and
    /// everything else white. A colour picture's ink is first split by which of its channels are
    /// dark; a gray picture's ink is joined as it is.
    /// </summary>
    public static Raster Segment(
        BinaryImage ink, Raster colour, double dpi, int noise,
        int redAdjust, int greenAdjust, int blueAdjust)
    {
        // A gray picture has no channels to split, so its ink is labelled in one go; count is the
        // highest label.
        if (colour.IsGray)
        {
            var labelled = Components.Label(ink, Connectivity.Eight, out var count);
            return Paint(labelled, count, colour);
        }

        var map = ColourMap(ink, colour, dpi, noise, redAdjust, greenAdjust, blueAdjust, out var maxLabel);
        return Paint(map, maxLabel, colour);
    }

    /// <summary>
    /// Labels the ink by colour layer. Each channel's threshold is Otsu's threshold over the ink's
    /// pixels alone, moved by the given adjustment.
    /// </summary>
    private static int[] ColourMap(BinaryImage ink, Raster colour, double dpi, int noise,
        int redAdjust, int greenAdjust, int blueAdjust, out int maxLabel)
    {
        var width = colour.Width;
        var height = colour.Height;
        var pixelCount = width * height;
        bool[] Dark(int channel, int adjustment)
        {
            var values = new byte[pixelCount];
            var histogram = new int[256];
            for (var i = 0; i < pixelCount; i++)
            {
                // Pixels outside the ink are set to 255 and are left out of the histogram. Since
                // the threshold is at most 255 and only values below it count, they are never
                // dark.
                values[i] = ink.Bits[i] != 0 ? colour.Pixels[i * 3 + channel] : (byte)255;
                if (ink.Bits[i] != 0) histogram[values[i]]++;
            }
            // Clamping keeps the threshold usable: at 1 only the value 0 is dark, and at 255
            // everything but 255 is.
            var threshold = Math.Clamp(Binarize.OtsuThreshold(histogram) + adjustment, 1, 255);
            var part = new bool[pixelCount];
            for (var i = 0; i < pixelCount; i++)
            {
                part[i] = values[i] < threshold;
            }
            return part;
        }

        // Pixels are stored blue, green, red, three bytes each, so channel 2 is red and channel 0
        // is blue.
        var red = Dark(2, redAdjust);
        var green = Dark(1, greenAdjust);
        var blue = Dark(0, blueAdjust);

        // A pixel dark in several channels belongs to the layer of exactly those channels and to
        // none of the single-channel layers.
        var redGreen = new bool[pixelCount];
        var redBlue = new bool[pixelCount];
        var greenBlue = new bool[pixelCount];
        var allThree = new bool[pixelCount];
        for (var i = 0; i < pixelCount; i++)
        {
            redGreen[i] = red[i] && green[i];
            redBlue[i] = red[i] && blue[i];
            greenBlue[i] = green[i] && blue[i];
            allThree[i] = blue[i] && redGreen[i];
        }
        for (var i = 0; i < pixelCount; i++)
        {
            if (allThree[i])
            {
                // Clearing the pair layers as well means the checks below leave such a pixel in
                // allThree alone.
                red[i] = green[i] = blue[i] = redGreen[i] = redBlue[i] = greenBlue[i] = false;
            }
            if (redGreen[i] || redBlue[i])
            {
                red[i] = false;
            }
            if (redGreen[i] || greenBlue[i])
            {
                green[i] = false;
            }
            if (redBlue[i] || greenBlue[i])
            {
                blue[i] = false;
            }
        }

        var map = new int[pixelCount];
        maxLabel = 0;

        // Each layer is joined into components of its own, numbered after the previous layer's.
        foreach (var part in new[] { allThree, redGreen, redBlue, greenBlue, red, green, blue })
        {
            maxLabel = AddComponents(map, part, width, height, maxLabel);
        }
        ReduceNoise(map, width, height, maxLabel, dpi, noise);

        var influenced = Components.Influence(map, width, height, ink);

        // Ink that no layer claims is joined into components of its own, laid last.
        var none = new bool[pixelCount];
        for (var i = 0; i < pixelCount; i++)
        {
            none[i] = ink.Bits[i] != 0 && influenced[i] == 0;
        }
        // Unclaimed ink gets labels above every existing one, so it never merges with a layer's
        // component.
        maxLabel = AddComponents(influenced, none, width, height, maxLabel);
        return influenced;
    }

    /// <summary>Join one picture's pixels into components of their own, laid over what was already laid.</summary>
    private static int AddComponents(int[] labels, bool[] part, int width, int height, int maxLabel)
    {
        var picture = new BinaryImage(width, height, false);
        for (var i = 0; i < part.Length; i++)
        {
            picture.Bits[i] = part[i] ? (byte)1 : (byte)0;
        }
        var joined = Components.Label(picture, Connectivity.Eight, out var count);
        for (var i = 0; i < joined.Length; i++)
        {
            if (joined[i] != 0)
            {
                labels[i] = maxLabel + joined[i];
            }
        }
        // Labels of this layer run from maxLabel + 1 to maxLabel + count. With 5 earlier and 3
        // new, they are 6 to 8, and 8 is returned.
        return maxLabel + count;
    }

    /// <summary>
    /// Clears components that are no drawing at all: specks too small to stand for anything and,
    /// scaled to the page's resolution, shapes too thin and too sparse to be a mark.
    /// </summary>
    private static void ReduceNoise(int[] labels, int width, int height, int maxLabel, double dpi, int noise)
    {
        // Sizes are given for 300dpi and scaled to the page's own resolution.
        var scale = dpi / 300;
        // At 300dpi a component must be thicker than 1.5 pixels on average.
        var minShape = 1.5 * scale;

        // Each component's pixel count and bounding box.
        var threshold = (long)Math.Round(Math.Pow(noise, Math.Sqrt(2)) * scale, MidpointRounding.AwayFromZero);
        var sizes = new long[maxLabel + 1];
        var minX = new int[maxLabel + 1];
        var minY = new int[maxLabel + 1];
        var maxX = new int[maxLabel + 1];
        var maxY = new int[maxLabel + 1];
        Array.Fill(minX, int.MaxValue);
        Array.Fill(minY, int.MaxValue);
        Array.Fill(maxX, int.MinValue);
        Array.Fill(maxY, int.MinValue);
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var component = labels[y * width + x];
                sizes[component]++;
                minX[component] = Math.Min(minX[component], x);
                maxX[component] = Math.Max(maxX[component], x);
                minY[component] = Math.Min(minY[component], y);
                maxY[component] = Math.Max(maxY[component], y);
            }
        }

        // A component is cleared entirely at once, so it is judged entirely first.
        var discard = new bool[maxLabel + 1];
        for (var component = 1; component <= maxLabel; component++)
        {
            if (sizes[component] == 0)
            {
                continue;
            }
            if (sizes[component] <= threshold)
            {
                discard[component] = true;
                continue;
            }
            var width_ = maxX[component] - minX[component] + 1;
            var height_ = maxY[component] - minY[component] + 1;
            var coverage = sizes[component] / (double)(width_ * height_);
            // The shorter side times the share of the box that is filled approximates stroke
            // thickness. A 100×3 box holding 150 pixels gives 3 × 0.5 = 1.5, so it is cleared at
            // 300dpi.
            if (Math.Min(width_, height_) * coverage <= minShape)
            {
                discard[component] = true;
            }
        }
        for (var i = 0; i < labels.Length; i++)
        {
            // discard[0] is never set, so unlabelled pixels stay 0.
            if (discard[labels[i]])
            {
                labels[i] = 0;
            }
        }
    }

    /// <summary>Lays one colour on every pixel of a component – the mean of its pixels' colours.</summary>
    private static Raster Paint(int[] labels, int maxLabel, Raster colour)
    {
        var channels = colour.Channels;
        // Label 0 is skipped, so it never gets a colour of its own; everything unlabelled stays
        // white.
        var sums = new long[(maxLabel + 1) * channels];
        var counts = new long[maxLabel + 1];
        for (var i = 0; i < labels.Length; i++)
        {
            var component = labels[i];
            if (component == 0)
            {
                continue;
            }
            counts[component]++;
            for (var c = 0; c < channels; c++)
            {
                sums[component * channels + c] += colour.Pixels[i * channels + c];
            }
        }
        // The page keeps the picture's gray or colour form and both resolutions.
        var page = Raster.Filled(colour.Width, colour.Height, Bgr.White, colour.IsGray, colour.DpiX);
        page.DpiY = colour.DpiY;
        for (var i = 0; i < labels.Length; i++)
        {
            var component = labels[i];
            if (component == 0)
            {
                continue;
            }
            for (var c = 0; c < channels; c++)
            {
                var sum = sums[component * channels + c];
                var n = counts[component];
                // n is at least 1 here, because every labelled pixel was counted. The sum 5 over 2
                // pixels gives quotient 2 and remainder 1, which rounds to 3 for colour. The gray
                // path rounds half to even, so 2.5 becomes 2.
                var quotient = sum / n;
                var remainder = sum % n;
                if (channels == 1)
                {
                    page.Pixels[i] = (byte)Math.Round(sum / (double)n, MidpointRounding.ToEven);
                }
                else
                {
                    // Half rounds up; the remainder is compared with what is left of n, so
                    // nothing needs doubling.
                    page.Pixels[i * channels + c] = (byte)(remainder >= n - remainder ? quotient + 1 : quotient);
                }
            }
        }
        return page;
    }
}
