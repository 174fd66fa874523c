/*
 * Reads one TIFF or BigTIFF image file directory from a seekable stream and serves its tag values
 * on demand. First reads the header to get the byte order and the classic or Big form, then At
 * parses the directory's entries into a table of type, count and value position. That parse skips
 * unknown types and entries whose data runs past the stream end, and keeps the first copy of a
 * repeated tag. Numbers, Reals and Bytes later seek to the stored position and decode in the
 * file's byte order, so they move the shared stream position. NextAt holds the next directory's
 * offset, or 0.
 */
using System.IO;

namespace ArchiveTools.Shared.Processing.Imaging.Codecs;

internal sealed class TiffIfd
{
    private readonly Stream _stream;
    private readonly bool _big;
    public bool Motorola { get; }
    private readonly Dictionary<int, (int Type, long Count, long Value)> _entries = new();

    private TiffIfd(Stream stream, bool motorola, bool big)
    {
        _stream = stream;
        Motorola = motorola;
        _big = big;
    }

    /// <summary>
    /// II means little-endian and MM big-endian; the next word, in that byte order, is 42 for
    /// classic TIFF or 43 for BigTIFF.
    /// </summary>
    public static bool IsTiff(ReadOnlySpan<byte> start) =>
        start.Length >= 4 &&
        (start[0] == 'I' && start[1] == 'I' && start[2] is 42 or 43 && start[3] == 0 ||
         start[0] == 'M' && start[1] == 'M' && start[2] == 0 && start[3] is 42 or 43);

    public static TiffIfd First(Stream stream)
    {
        stream.Position = 0;
        Span<byte> header = stackalloc byte[4];
        stream.ReadExactly(header);
        if (!IsTiff(header)) throw new InvalidDataException("It is not a TIFF.");
        var motorola = header[0] == 'M';
        var big = (motorola ? header[3] : header[2]) == 43;
        var reader = new TiffIfd(stream, motorola, big);
        long offset;
        if (big)
        {
            // BigTIFF stores the offset size, which must be 8, then a reserved 16-bit word, then a
            // 64-bit offset to the first directory.
            if (reader.Unsigned(2) != 8) throw new InvalidDataException("The TIFF is broken.");
            reader.Unsigned(2);
            offset = (long)reader.Unsigned(8);
        }
        else offset = (long)reader.Unsigned(4);
        return At(stream, motorola, big, offset);
    }

    public static TiffIfd At(Stream stream, bool motorola, bool big, long offset)
    {
        var ifd = new TiffIfd(stream, motorola, big);
        if (offset < 8 || offset >= stream.Length) throw new InvalidDataException("The TIFF is broken.");
        stream.Position = offset;
        var count = (long)ifd.Unsigned(big ? 8 : 2);
        var size = big ? 20 : 12;                                      // 12 bytes, 20 in BigTIFF
        // Caps the directory at 4096 entries and rejects an entry table that runs past the stream
        // end.
        if (count > 4096 || offset + (big ? 8 : 2) + count * size > stream.Length) throw new InvalidDataException("The TIFF is broken.");
        for (var i = 0; i < count; i++)
        {
            var at = offset + (big ? 8 : 2) + i * size;
            stream.Position = at;
            var tag = (int)ifd.Unsigned(2);
            var type = (int)ifd.Unsigned(2);
            var number = (long)ifd.Unsigned(big ? 8 : 4);
            var width = Size(type);
            // Values that fit in the 4-byte field (8 in BigTIFF) lie inline after the count;
            // larger ones are replaced by an offset read from that field. For example, 2 SHORTs
            // take 4 bytes and stay inline in classic TIFF.
            var value = at + (big ? 12 : 8);
            if (width == 0) continue;
            if (width * number > (big ? 8 : 4)) value = (long)ifd.Unsigned(big ? 8 : 4);
            // A count with the top bit set turns negative after the cast; such entries, and those
            // whose data passes the stream end, are dropped.
            if (number < 0 || value + width * number > stream.Length) continue;
            ifd._entries.TryAdd(tag, (type, number, value));
        }
        stream.Position = offset + (big ? 8 : 2) + count * size;
        var next = stream.Position + (big ? 8 : 4) <= stream.Length ? (long)ifd.Unsigned(big ? 8 : 4) : 0;
        // An offset below 8 or at or past the stream end ends the chain as 0.
        ifd.NextAt = next is >= 8 and < long.MaxValue && next < stream.Length ? next : 0;
        return ifd;
    }

    public bool Big => _big;
    public long NextAt { get; private set; }

    public IEnumerable<int> Tags => _entries.Keys;

    public (int Type, long Count) Entry(int tag) =>
        _entries.TryGetValue(tag, out var e) ? (e.Type, e.Count) : default;

    private static int Size(int type) => type switch
    {
        1 or 2 or 6 or 7 => 1,
        3 or 8 => 2,
        4 or 9 or 11 or 13 => 4,
        5 or 10 or 12 or 16 or 17 or 18 => 8,
        _ => 0,
    };

    private ulong Unsigned(int bytes)
    {
        Span<byte> buffer = stackalloc byte[8];
        _stream.ReadExactly(buffer[..bytes]);
        var result = 0UL;
        // Motorola order shifts earlier bytes higher, while Intel order puts byte i at bit 8*i, so
        // bytes 01 02 give 0x0102 or 0x0201.
        for (var i = 0; i < bytes; i++) result = Motorola ? (result << 8) | buffer[i] : result | ((ulong)buffer[i] << (8 * i));
        return result;
    }

    public bool Has(int tag) => _entries.ContainsKey(tag);

    public long[]? Numbers(int tag)
    {
        if (!_entries.TryGetValue(tag, out var e)) return null;
        // ASCII, RATIONAL, UNDEFINED, FLOAT and DOUBLE entries give null here.
        if (e.Type is 2 or 5 or 7 or 10 or 11 or 12) return null;                   // Not the numbers
        if (e.Count > 16_777_216) throw new InvalidDataException("The TIFF is broken.");
        _stream.Position = e.Value;
        var width = Size(e.Type);
        var result = new long[e.Count];
        for (var i = 0; i < e.Count; i++)
        {
            var value = Unsigned(width);
            // Signed types are sign-extended through a cast to their width, so an SSHORT of 0xFFFF
            // becomes -1.
            result[i] = e.Type switch { 6 => (sbyte)value, 8 => (short)value, 9 => (int)value, _ => (long)value };
        }
        return result;
    }

    public long Number(int tag, long fallback = 0) => Numbers(tag) is { Length: >= 1 } numbers ? numbers[0] : fallback;

    public double[]? Reals(int tag)
    {
        if (!_entries.TryGetValue(tag, out var e)) return null;
        if (e.Type is 5 or 10)                                       // Here, they are two inseparable values (numerator and denominator)
        {
            if (e.Count > 1_048_576) throw new InvalidDataException("The TIFF is broken.");
            _stream.Position = e.Value;
            var result = new double[e.Count];
            for (var i = 0; i < e.Count; i++)
            {
                var numerator = Unsigned(4); var denominator = Unsigned(4);
                result[i] = e.Type == 10
                    ? denominator == 0 ? 0 : (int)numerator / (double)(int)denominator      // SRATIONAL, it can also be negative
                    : denominator == 0 ? 0 : numerator / (double)denominator;
            }
            return result;
        }
        // Other integer types go through Numbers and are converted to double; ASCII, UNDEFINED,
        // FLOAT and DOUBLE give null.
        return Numbers(tag)?.Select(v => (double)v).ToArray();
    }

    public byte[]? Bytes(int tag)
    {
        if (!_entries.TryGetValue(tag, out var e)) return null;
        // Returns the value bytes as stored, with no byte-order swapping.
        var size = e.Count * Size(e.Type);
        if (size > int.MaxValue) throw new InvalidDataException("The TIFF is broken.");
        _stream.Position = e.Value;
        var result = new byte[size];
        _stream.ReadExactly(result);
        return result;
    }

    /// <summary>
    /// Returns dots per inch from tags 296, 282 and 283. Unit 2 is inches and unit 3 is centimetres
    /// times 2.54, so 118.11 per cm gives about 300. Any other unit, or a missing X, gives (0, 0);
    /// a missing or non-positive Y copies X.
    /// </summary>
    public (double X, double Y) Resolution()
    {
        var unit = Number(296, 2);
        var x = Reals(282) is { Length: >= 1 } xs ? xs[0] : 0;
        var y = Reals(283) is { Length: >= 1 } ys ? ys[0] : x;
        if (unit is not (2 or 3) || x <= 0) return (0, 0);
        var factor = unit == 3 ? 2.54 : 1;
        if (y <= 0) y = x;
        return ((float)(x * factor), (float)(y * factor));
    }
}
