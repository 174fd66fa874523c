/*
 * Turns the single JPEG-compressed page of a TIFF by quarter turns and writes it back into a TIFF.
 * Refusal screens a file on disk by reading only its header and first IFD, then hands the stream,
 * positioned at the strip, to JpegBlocks. Turn reads the whole file and extracts a self-contained
 * JPEG from the strip plus any JpegTables. JpegTurn rotates that JPEG, and the Tiff wrapper then
 * copies the file with the new strip and patched tags. Tiff reads and writes IFD fields in the
 * file's own byte order, always in the byte array it wraps.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using ArchiveTools.Shared.Processing.Imaging.Codecs;

namespace ArchiveTools.Shared.Processing.Imaging;

public static partial class JpegTiffTurn
{
    /// <summary>
    /// TIFF field type codes; Value and Set handle only the first two, and SwapRationals needs the
    /// third.
    /// </summary>
    const ushort Short = 3, Long = 4, Rational = 5;

    public static string? Refusal(string path)
    {
        try
        {
            // Any InvalidDataException thrown while parsing is caught below and becomes "it cannot
            // be read".
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var tiff = Tiff.Head(stream);
            var refusal = tiff.Refusal();
            if (refusal != null) return refusal;
            // The offset comes from the partial copy Head made, which holds the IFD, so it is
            // available without reading the whole file.
            stream.Position = tiff.Value(TiffTag.StripOffsets)!.Value;
            return JpegBlocks.Refusal(stream);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return "it cannot be read";
        }
    }

    public static (byte[] File, JpegTurn.Result Result) Turn(byte[] file, int quarters)
    {
        var tiff = Tiff.Read(file);
        var refusal = tiff.Refusal();
        if (refusal != null) throw new JpegRefusedException(refusal);
        var page = Orientation(file);
        // The page's own orientation goes to JpegTurn with the quarters, so the turn starts from
        // the image as it is meant to be viewed.
        var result = JpegTurn.Turn(tiff.Jpeg(), quarters, page);
        // The new size comes from the turned JPEG's blocks. The transposed flag is whether the
        // page orientation followed by the quarter turns swaps the axes, which decides whether
        // resolutions and subsampling are traded.
        return (tiff.With(result.Jpeg, result.Blocks.Width, result.Blocks.Height,
            JpegTurn.Dihedral.Orientation(page).Then(JpegTurn.Dihedral.Quarters(quarters)).Transpose), result);
    }

    // the page's own orientation: tag 274 of its IFD, or 1 when it declares none
    internal static int Orientation(byte[] file)
        => Tiff.Read(file).Value(TiffTag.Orientation) is { } o and >= 1 and <= 8 ? (int) o : 1;

    internal static byte[] Rewrapped(byte[] file, byte[] jpeg, int width, int height, bool transposed,
        (int H, int V)? sampling)
    {
        var tiff = Tiff.Read(file);
        var image = tiff.With(jpeg, width, height, transposed);
        // Tiff.Read wraps the same array rather than a copy, so Sampling overwrites the
        // subsampling in the returned image, after any swap With made.
        if (sampling is var (h, v)) Tiff.Read(image).Sampling(h, v);
        return image;
    }

    public static byte[] JpegOf(byte[] file) => Tiff.Read(file).Jpeg();

    sealed partial class Tiff
    {
        readonly byte[] _data;
        /// <summary>
        /// The whole file's length, which exceeds _data.Length when Head has read only the header
        /// and IFD; Refusal checks strip bounds against it.
        /// </summary>
        readonly long _length;
        readonly bool _little;
        readonly int _ifd;

        Tiff(byte[] data, long length)
        {
            _data = data;
            _length = length;
            if (data.Length < 8) throw new InvalidDataException();
            // Accepts only "II" (little-endian) or "MM" (big-endian), and the magic number 42 must
            // follow.
            _little = data[0] == 'I' && data[1] == 'I' || data[0] == 'M' && data[1] == 'M'
                ? data[0] == 'I' : throw new InvalidDataException();
            if (U16(2) != 42) throw new InvalidDataException();
            _ifd = (int) U32(4);
        }

        public static Tiff Read(byte[] data) => new(data, data.Length);

        public static Tiff Head(Stream stream)
        {
            // the header gives where its one IFD begins and ends, and so
            // how much to read
            var head = new byte[8];
            stream.ReadExactly(head);
            var little = head[0] == 'I';
            var at = little ? BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4))
                : BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(4));
            if (at + 2UL > (ulong) stream.Length) throw new InvalidDataException();
            var bytes = new byte[2];
            stream.Position = at;
            stream.ReadExactly(bytes);
            var count = little ? BinaryPrimitives.ReadUInt16LittleEndian(bytes)
                : BinaryPrimitives.ReadUInt16BigEndian(bytes);
            var end = at + 2UL + 12UL * count + 4UL;
            if (end > (ulong) stream.Length) throw new InvalidDataException();
            var data = new byte[(int) end];
            stream.Position = 0;
            stream.ReadExactly(data);
            return new(data, stream.Length);
        }

        ushort U16(int at)
        {
            // Every read is bounds-checked, so a malformed IFD surfaces as InvalidDataException
            // instead of an index error.
            if (at < 0 || at + 2 > _data.Length) throw new InvalidDataException();
            return _little ? BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(at))
                : BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(at));
        }

        uint U32(int at)
        {
            if (at < 0 || at + 4 > _data.Length) throw new InvalidDataException();
            return _little ? BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(at))
                : BinaryPrimitives.ReadUInt32BigEndian(_data.AsSpan(at));
        }

        int Entries => U16(_ifd);

        int? Entry(int tag)
        {
            // A linear scan of the 12-byte entries that returns the first entry with the tag.
            for (var i = 0; i < Entries; i++)
            {
                var at = _ifd + 2 + 12 * i;
                if (U16(at) == tag) return at;
            }
            return null;
        }

        uint Count(int entry) => U32(entry + 4);

        /// <summary>
        /// Gives a value only for a single SHORT or LONG held inline at entry+8. Reading the first
        /// two bytes for a SHORT is correct in both byte orders, because inline values are
        /// left-justified.
        /// </summary>
        public uint? Value(int tag) => Entry(tag) is { } at && Count(at) == 1 ? U16(at + 2) switch
        {
            Short => U16(at + 8),
            Long => U32(at + 8),
            _ => null,
        } : null;

        public string? Refusal()
        {
            if (Value(TiffTag.Compression) != 7) return "it is not a TIFF holding a JPG";
            // The four bytes after the last entry hold the next IFD's offset; any nonzero value
            // means another page follows.
            if (U32(_ifd + 2 + 12 * Entries) != 0) return "it holds more than one page";
            if (Entry(TiffTag.TileWidth) != null || Entry(TiffTag.TileOffsets) != null) return "its JPG is kept in tiles";
            if (Entry(TiffTag.StripOffsets) is not { } offset || Count(offset) != 1
                || Entry(TiffTag.StripByteCounts) is not { } length || Count(length) != 1) return "its JPG is kept in more than one strip";
            // Requires the one strip to lie inside the file and to hold at least 4 bytes.
            if (Value(TiffTag.StripOffsets) is not { } at || Value(TiffTag.StripByteCounts) is not { } size || at + (ulong) size > (ulong) _length || size < 4)
                return "it cannot be read";
            return null;
        }

        public byte[] Jpeg()
        {
            var at = Value(TiffTag.StripOffsets)!.Value;
            var size = Value(TiffTag.StripByteCounts)!.Value;
            var strip = _data.AsSpan((int) at, (int) size);
            // JpegTables must be of type BYTE (1) or UNDEFINED (7); otherwise the strip is
            // returned as is.
            if (Entry(TiffTag.JpegTables) is not { } bytesAt || U16(bytesAt + 2) is not (1 or 7))
                return strip.ToArray();
            var count = (int) Count(bytesAt);
            // Four or fewer bytes are stored inline in the entry; larger tables sit at the offset
            // held there.
            var start = (int) (count <= 4 ? (uint) (bytesAt + 8) : U32(bytesAt + 8));
            if (count < 4 || start + count > _data.Length) return strip.ToArray();
            var image = _data.AsSpan(start, count);
            // The tables stream ends with EOI (FF D9), which is trimmed, and the strip's leading
            // SOI is dropped. For example, 400 table bytes and a 5000-byte strip give 398 + 4998
            // bytes.
            if (image[^2] == 0xFF && image[^1] == 0xD9) image = image[..^2];
            return [.. image, .. strip[2..]];
        }

        public byte[] With(byte[] jpeg, int width, int height, bool transposed)
        {
            var was = (int) Value(TiffTag.StripOffsets)!.Value;
            var end = was + (int) Value(TiffTag.StripByteCounts)!.Value;
            // When only zeros, or nothing, follow the old strip, the new JPEG replaces it at its
            // offset and the file is cut there. Otherwise it is appended at an even offset: a
            // 1001-byte file puts it at 1002, leaving byte 1001 as a zero pad.
            var nTable = _data.AsSpan(end).IndexOfAnyExcept((byte) 0) < 0 ? was : (_data.Length + 1) & ~1;
            var image = new byte[nTable + jpeg.Length];
            _data.AsSpan(0, Math.Min(nTable, _data.Length)).CopyTo(image);
            jpeg.CopyTo(image, nTable);
            var page = new Tiff(image, image.Length);
            page.Set(TiffTag.StripOffsets, (uint) nTable);
            page.Set(TiffTag.StripByteCounts, (uint) jpeg.Length);
            page.Set(TiffTag.ImageWidth, (uint) width);
            page.Set(TiffTag.ImageLength, (uint) height);
            page.Set(TiffTag.RowsPerStrip, (uint) height);
            // The pixels are now physically turned, so the orientation is reset to normal.
            page.Set(TiffTag.Orientation, 1);
            if (transposed)
            {
                page.SwapRationals(TiffTag.XResolution, TiffTag.YResolution);
                page.SwapSampling();
            }
            return image;
        }

        void Put16(int at, ushort value)
        {
            if (_little) BinaryPrimitives.WriteUInt16LittleEndian(_data.AsSpan(at), value);
            else BinaryPrimitives.WriteUInt16BigEndian(_data.AsSpan(at), value);
        }

        void Put32(int at, uint value)
        {
            if (_little) BinaryPrimitives.WriteUInt32LittleEndian(_data.AsSpan(at), value);
            else BinaryPrimitives.WriteUInt32BigEndian(_data.AsSpan(at), value);
        }

        void Set(int tag, uint value)
        {
            // Silently skips tags that are missing, hold several values, or are of a type other
            // than SHORT or LONG, and skips a SHORT whose value would not fit.
            if (Entry(tag) is not { } at || Count(at) != 1) return;
            switch (U16(at + 2))
            {
                case Short when value <= ushort.MaxValue: Put16(at + 8, (ushort) value); break;
                case Long: Put32(at + 8, value); break;
            }
        }

        // a SAMPLING word's two units
        public void Sampling(int h, int v)
        {
            // Expects the standard pair of SHORTs for horizontal then vertical; any other form is
            // left untouched.
            if (Entry(TiffTag.YCbCrSubsampling) is not { } at || U16(at + 2) != Short || Count(at) != 2) return;
            Put16(at + 8, (ushort) h);
            Put16(at + 10, (ushort) v);
        }

        // the two RATIONAL values of a turn's swapped sides (the resolutions across and down) traded
        void SwapRationals(int tagA, int tagB)
        {
            if (Entry(tagA) is not { } a || Entry(tagB) is not { } b || U16(a + 2) != Rational || U16(b + 2) != Rational
                || Count(a) != 1 || Count(b) != 1) return;
            var atA = (int) U32(a + 8);
            var atB = (int) U32(b + 8);
            // Each rational is 8 bytes stored at an offset, so the two 8-byte blocks are exchanged
            // in place and the offsets in the entries stay as they are.
            if (atA < 0 || atB < 0 || atA + 8 > _data.Length || atB + 8 > _data.Length) return;
            var first = _data.AsSpan(atA, 8).ToArray();
            _data.AsSpan(atB, 8).CopyTo(_data.AsSpan(atA, 8));
            first.CopyTo(_data.AsSpan(atB, 8));
        }

        void SwapSampling()
        {
            if (Entry(TiffTag.YCbCrSubsampling) is not { } at || U16(at + 2) != Short || Count(at) != 2) return;
            var hv = U16(at + 8);
            var vh = U16(at + 10);
            Put16(at + 8, vh);
            Put16(at + 10, hv);
        }
    }
}
