namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>A page once it has been reduced to black and white.</summary>
/// <remarks>
/// <para>Held as bytes rather than bits to keep the processing simple and fast.</para>
/// <para><c>Bits[y * Width + x]</c> is 1 for black, 0 for white.</para>
/// </remarks>
public sealed class BinaryImage
{
    public BinaryImage(int width, int height, bool black = false)
    {
        Width = width;
        Height = height;
        // A new picture starts all white, which Crop relies on for the part lying off the picture.
        Bits = new byte[width * height];
        if (black)
            Array.Fill(Bits, (byte)1);
    }

    /// <summary>
    /// Takes the array as it is, with no copy; Clone hands it a fresh one.
    /// </summary>
    private BinaryImage(int width, int height, byte[] bits)
    {
        Width = width;
        Height = height;
        Bits = bits;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>The bits, 1 is black.</summary>
    public byte[] Bits { get; }

    /// <summary>Is the pixel black.</summary>
    public bool this[int x, int y]
    {
        // Every byte must stay 0 or 1. CountBlack sums them, and Inverted and Subtract flip them
        // with ^ 1.
        get => Bits[y * Width + x] != 0;
        set => Bits[y * Width + x] = (byte)(value ? 1 : 0);
    }

    public BinaryImage Clone() => new(Width, Height, (byte[])Bits.Clone());

    public static BinaryImage Threshold(GrayImage gray, int threshold)
    {
        var image = new BinaryImage(gray.Width, gray.Height);
        for (var i = 0; i < gray.Pixels.Length; i++)
            image.Bits[i] = (byte)(gray.Pixels[i] < threshold ? 1 : 0);
        return image;
    }

    /// <summary>How many pixels are black.</summary>
    public int CountBlack()
    {
        var count = 0;
        foreach (var bit in Bits)
            count += bit;
        return count;
    }

    /// <summary>How many are black within the rectangle, which is clipped to the picture.</summary>
    public int CountBlack(PixelRect area)
    {
        area = area.Intersect(Rect);
        var count = 0;
        // Right and Bottom are treated as inclusive edges here, as in the <= loops of Fill and
        // Combine.
        for (int y = area.Top, end = area.Bottom, x = area.Left, right = area.Right; y <= end; y++)
        {
            var row = y * Width;
            for (var i = x; i <= right; i++)
                count += Bits[row + i];
        }

        return count;
    }

    public PixelRect Rect => new(0, 0, Width, Height);

    /// <summary>Makes a rectangle one colour.</summary>
    public void Fill(PixelRect area, bool black)
    {
        area = area.Intersect(Rect);
        var bit = (byte)(black ? 1 : 0);
        for (int y = area.Top, end = area.Bottom; y <= end; y++)
            Array.Fill(Bits, bit, y * Width + area.Left, area.Width);
    }

    /// <summary>Makes everything outside a rectangle one colour.</summary>
    public void FillExcept(PixelRect keep, bool black)
    {
        // Every pixel of the picture is visited and tested against keep.
        var bit = (byte)(black ? 1 : 0);
        for (var y = 0; y < Height; y++)
        for (var x = 0; x < Width; x++)
            if (!keep.Contains(x, y))
                Bits[y * Width + x] = bit;
    }

    /// <summary>The smallest rectangle that holds every black pixel, <see cref="PixelRect.Empty"/> for a white page.</summary>
    public PixelRect ContentBoundingBox()
    {
        var left = int.MaxValue;
        var top = int.MaxValue;
        var right = int.MinValue;
        var bottom = int.MinValue;
        for (var y = 0; y < Height; y++)
        {
            var row = y * Width;
            for (var x = 0; x < Width; x++)
                if (Bits[row + x] != 0)
                {
                    left = Math.Min(left, x);
                    right = Math.Max(right, x);
                    top = Math.Min(top, y);
                    bottom = Math.Max(bottom, y);
                }
        }

        // left passes right only when no black pixel was seen.
        return left > right ? PixelRect.Empty : PixelRect.FromEdges(left, top, right, bottom);
    }

    /// <summary>Put the black from the other page into this one.</summary>
    public void Or(BinaryImage other) => Combine(other, (a, b) => (byte)(a | b));

    public void And(BinaryImage other) => Combine(other, (a, b) => (byte)(a & b));

    public void Xor(BinaryImage other) => Combine(other, (a, b) => (byte)(a ^ b));

    /// <summary>Take away everything the other page has black.</summary>
    public void Subtract(BinaryImage other) => Combine(other, (a, b) => (byte)(a & (b ^ 1)));

    /// <summary>The same picture in white-on-black.</summary>
    public BinaryImage Inverted()
    {
        var bits = new byte[Bits.Length];
        for (var i = 0; i < Bits.Length; i++)
            bits[i] = (byte)(Bits[i] ^ 1);
        return new BinaryImage(Width, Height, bits);
    }

    private void Combine(BinaryImage other, Func<byte, byte, byte> op)
    {
        // The whole-picture operations need equal sizes; the rectangle overload below does not.
        if (other.Width != Width || other.Height != Height)
            throw new ArgumentException("The two pictures are not the same size");
        for (var i = 0; i < Bits.Length; i++)
            Bits[i] = op(Bits[i], other.Bits[i]);
    }

    /// <summary>Combines only the part of the other picture within the rectangle.</summary>
    public void Combine(BinaryImage other, PixelRect area, Func<byte, byte, byte> op)
    {
        // Clipped to both pictures, so the two may differ in size. The other picture is indexed by
        // its own width.
        area = area.Intersect(Rect).Intersect(other.Rect);
        for (int y = area.Top, end = area.Bottom, x = area.Left, right = area.Right; y <= end; y++)
            for (var i = x; i <= right; i++)
            {
                var index = y * Width + i;
                Bits[index] = op(Bits[index], other.Bits[y * other.Width + i]);
            }
    }

    /// <summary>A new picture cut to the rectangle, which may stick out over the edge - that part is white.</summary>
    public BinaryImage Crop(PixelRect area)
    {
        // The result always has the rectangle's size, even where the rectangle lies wholly off the
        // picture.
        var result = new BinaryImage(area.Width, area.Height);
        for (var y = 0; y < area.Height; y++)
        {
            var source_y = area.Top + y;
            if (source_y < 0 || source_y >= Height)
                continue;
            for (var x = 0; x < area.Width; x++)
            {
                var source_x = area.Left + x;
                if (source_x < 0 || source_x >= Width)
                    continue;
                result.Bits[y * area.Width + x] = Bits[source_y * Width + source_x];
            }
        }

        return result;
    }
}
