/*
 * Exposes a MemoryStream to native code as a COM IStream, so a transfer can write its image into
 * memory, with an optional WriteMeter timing each Write. Read, Write, Seek and SetSize forward to
 * the stream and return 0, while copying, reverting, locking and cloning return NotImplemented.
 */
using System.Runtime.Versioning;
using System.Runtime.InteropServices.Marshalling;

namespace ArchiveTools.Shared.Scanning;

/// <summary>
///     A transfer target backed by managed memory, so the result is an image in memory rather than a file.
/// </summary>
[SupportedOSPlatform("windows")]
[GeneratedComClass]
internal sealed partial class MemoryIStream(MemoryStream inner, WriteMeter? meter = null) : IStream
{
    private const int NotImplemented = unchecked((int)0x80004001);

    public unsafe int Read(byte* buffer, uint count, uint* read)
    {
        // done can be less than count at the end of the stream; it is reported through read only
        // when the caller passes a pointer.
        var done = inner.Read(new Span<byte>(buffer, (int)count));

        if (read is not null)
        {
            *read = (uint)done;
        }

        return 0;
    }

    public unsafe int Write(byte* buffer, uint count, uint* written)
    {
        // The timestamp is taken before the copy, so the meter's interval covers the write itself.
        var began = System.Diagnostics.Stopwatch.GetTimestamp();

        inner.Write(new ReadOnlySpan<byte>(buffer, (int)count));

        if (written is not null)
        {
            *written = count;
        }

        meter?.Add(began);

        return 0;
    }

    public unsafe int Seek(long move, int origin, ulong* position)
    {
        // The origin values 0, 1 and 2 line up with SeekOrigin's Begin, Current and End, so the
        // cast passes them straight through.
        var seeked = inner.Seek(move, (SeekOrigin)origin);

        if (position is not null)
        {
            *position = (ulong)seeked;
        }

        return 0;
    }

    public int SetSize(ulong size)
    {
        inner.SetLength((long)size);

        return 0;
    }

    public unsafe int CopyTo(nint destination, ulong count, ulong* read, ulong* written)
    {
        return NotImplemented;
    }

    public int Commit(int flags)
    {
        return 0;
    }

    public int Revert()
    {
        return NotImplemented;
    }

    public int LockRegion(ulong offset, ulong count, int type)
    {
        return NotImplemented;
    }

    public int UnlockRegion(ulong offset, ulong count, int type)
    {
        return NotImplemented;
    }

    /// <summary>
    /// Only Type and Size are filled; every other field of the struct stays zero.
    /// </summary>
    public unsafe int Stat(Wia.StatStg* stat, int flags)
    {
        *stat = new Wia.StatStg { Type = 2, Size = (ulong)inner.Length };

        return 0;
    }

    public unsafe int Clone(nint* clone)
    {
        return NotImplemented;
    }
}

/// <summary>Counts the writes of a transfer and the time spent in them.</summary>
internal sealed class WriteMeter
{
    public long Ticks;

    public int Calls;

    public long First;

    /// <summary>
    /// First keeps the start of the earliest write, Ticks sums the write durations in Stopwatch
    /// ticks, and Calls counts the writes.
    /// </summary>
    public void Add(long started)
    {
        var ended = System.Diagnostics.Stopwatch.GetTimestamp();

        if (First == 0)
        {
            First = started;
        }

        Ticks += ended - started;

        Calls++;
    }

    /// <summary>
    /// Zeroes all three fields so one meter can serve the next transfer; First of 0 again means no
    /// write has been seen.
    /// </summary>
    public void Reset()
    {
        Ticks = 0;

        Calls = 0;

        First = 0;
    }
}
