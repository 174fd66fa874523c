/*
 * Parses a bitmap's file and info headers into a Layout holding the picture header, the pixel data
 * offset, the bit depth and the row order. Header reads only enough bytes to cover the headers and
 * the largest palette. Read copies the whole stream into memory and unpacks every row into tightly
 * packed bytes, one grey channel or three in B, G, R order. Unsupported depths and compressions
 * raise PictureRefusedException, and damaged files raise InvalidDataException.
 */
using System.Buffers.Binary;

namespace ArchiveTools.Shared.Processing.Imaging.Codecs;

/// <summary>Reads Windows bitmaps: 1, 4 and 8 bits through a palette, and 24 and 32 bits of colour, uncompressed.</summary>
public static class Bmp
{
    public static bool Is(ReadOnlySpan<byte> start) => start.Length >= 2 && start[0] == 'B' && start[1] == 'M';

    private sealed record Layout(PictureHeader Header, int Offset, int Bits, bool TopDown);

    private static Layout LayoutOf(byte[] data)
    {
        // 26 bytes covers the 14-byte file header and the 12-byte core header, the smallest there
        // is.
        if (data.Length < 26 || !Is(data)) throw new PictureRefusedException("it is not a BMP");
        var span = data.AsSpan();
        // Byte 10 holds where the pixels start. Byte 14 holds the info header's length, and a
        // length of 12 marks the old core header with 16-bit dimensions.
        int offset = BinaryPrimitives.ReadInt32LittleEndian(span[10..]);
        int size = BinaryPrimitives.ReadInt32LittleEndian(span[14..]);
        bool core = size == 12;
        int width, height, bits, compression = 0, used = 0;
        double dpiX = 0, dpiY = 0;
        if (core)
        {
            width = BinaryPrimitives.ReadUInt16LittleEndian(span[18..]);
            height = BinaryPrimitives.ReadUInt16LittleEndian(span[20..]);
            bits = BinaryPrimitives.ReadUInt16LittleEndian(span[24..]);
        }
        else
        {
            if (size < 40 || data.Length < 14 + 40) throw new InvalidDataException("The BMP is broken.");
            width = BinaryPrimitives.ReadInt32LittleEndian(span[18..]);
            height = BinaryPrimitives.ReadInt32LittleEndian(span[22..]);
            bits = BinaryPrimitives.ReadUInt16LittleEndian(span[28..]);
            compression = BinaryPrimitives.ReadInt32LittleEndian(span[30..]);
            // Pixels per metre times 0.0254 gives dots per inch, so 11811 gives about 300.
            dpiX = BinaryPrimitives.ReadInt32LittleEndian(span[38..]) * 0.0254;
            dpiY = BinaryPrimitives.ReadInt32LittleEndian(span[42..]) * 0.0254;
            used = BinaryPrimitives.ReadInt32LittleEndian(span[46..]);
        }
        if (bits is not (1 or 4 or 8 or 24 or 32)) throw new PictureRefusedException($"it is a {bits}-bit BMP");
        // Bit fields are read only where they are the plain order of a 32-bit picture.
        if (compression == 3 && !(bits == 32 && data.Length >= 66
                && BinaryPrimitives.ReadUInt32LittleEndian(span[54..]) == 0x00FF0000
                && BinaryPrimitives.ReadUInt32LittleEndian(span[58..]) == 0x0000FF00
                && BinaryPrimitives.ReadUInt32LittleEndian(span[62..]) == 0x000000FF)
            || compression is not (0 or 3))
            throw new PictureRefusedException("it is a compressed BMP");
        // A negative height means rows are stored from the top down; otherwise the bottom row
        // comes first.
        bool topDown = height < 0;
        height = Math.Abs(height);
        if (width <= 0 || height == 0) throw new InvalidDataException("The BMP is broken.");

        Bgr[]? palette = null;
        if (bits <= 8)
        {
            // The palette holds the stated count only where it lies between 1 and 2^bits;
            // otherwise it holds the full 2^bits. So an 8-bit file stating 0 gets 256 entries, and
            // a 4-bit file stating 300 gets 16.
            int count = used > 0 && used <= 1 << bits ? used : 1 << bits;
            // Core entries are 3 bytes and others 4, with a spare byte after B, G, R. The palette
            // starts right after the info header.
            int entry = core ? 3 : 4, at = 14 + size;
            if (at + count * entry > data.Length) throw new InvalidDataException("The BMP's palette is short.");
            palette = new Bgr[count];
            for (int i = 0; i < count; i++)
                palette[i] = new Bgr(data[at + i * entry], data[at + i * entry + 1], data[at + i * entry + 2]);
        }

        var header = new PictureHeader
        {
            Width = width,
            Height = height,
            DpiX = dpiX,
            DpiY = dpiY,
            Kind = bits <= 8 ? StoredKind.Palette : StoredKind.Rgb,
            BitsPerSample = bits <= 8 ? bits : 8,
            Palette = palette,
        };
        return new Layout(header, offset, bits, topDown);
    }

    public static PictureHeader Header(Stream stream)
    {
        // 14 + 124 + 1024 bytes cover the largest info header plus a 256-entry palette, and
        // shorter streams are read to their length.
        var head = new byte[Math.Min(stream.Length, 14 + 124 + 256 * 4)];
        stream.ReadExactly(head);
        return LayoutOf(head).Header;
    }

    public static DecodedPicture Read(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        var data = copy.ToArray();
        var (header, offset, bits, topDown) = LayoutOf(data);
        int w = header.Width, h = header.Height;
        // Rows are padded to whole 4-byte words. A 3-pixel, 24-bit row gives (72 + 31) / 32 · 4 =
        // 12 bytes, 9 of pixels and 3 of padding.
        int stride = (w * bits + 31) / 32 * 4;
        // The sum is widened to long so a large stride times height cannot overflow before the
        // comparison.
        if (offset < 0 || offset + (long)stride * h > data.Length) throw new InvalidDataException("The BMP ends early.");
        int channels = bits <= 8 && header.IsGray ? 1 : 3;
        var pixels = new byte[w * h * channels];
        var palette = header.Palette;
        for (int y = 0; y < h; y++)
        {
            int row = offset + (topDown ? y : h - 1 - y) * stride;
            for (int x = 0; x < w; x++)
            {
                int at = (y * w + x) * channels;
                if (bits <= 8)
                {
                    int bit = x * bits;
                    // Pixels are packed with the highest bits first. At 4 bits, x = 0 shifts right
                    // by 4 to take the high nibble, and x = 1 shifts by 0 to take the low nibble.
                    int index = data[row + (bit >> 3)] >> (8 - bits - (bit & 7)) & ((1 << bits) - 1);
                    // An index past a short palette reads as black.
                    var c = index < palette!.Length ? palette[index] : Bgr.Black;
                    // The header marks this palette as grey, so its green value alone stands for
                    // the pixel.
                    if (channels == 1) pixels[at] = c.G;
                    else (pixels[at], pixels[at + 1], pixels[at + 2]) = (c.B, c.G, c.R);
                }
                else
                {
                    // 32-bit pixels step 4 bytes and the fourth byte is dropped; the bytes are
                    // copied in the file's own B, G, R order.
                    int from = row + x * (bits / 8);
                    (pixels[at], pixels[at + 1], pixels[at + 2]) = (data[from], data[from + 1], data[from + 2]);
                }
            }
        }
        return new DecodedPicture { Header = header, Channels = channels, Pixels = pixels };
    }
}
