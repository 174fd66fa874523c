/*
 * Declares the COM IStream interface for source-generated COM, so MemoryIStream can be handed to
 * native code.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace ArchiveTools.Shared.Scanning;

[GeneratedComInterface]
[Guid("0000000C-0000-0000-C000-000000000046")]
internal unsafe partial interface IStream : ISequentialStream
{
    /// <summary>
    /// PreserveSig makes each method return its HRESULT as an int instead of throwing.
    /// </summary>
    [PreserveSig]
    public unsafe int Seek(long move, int origin, ulong* position);

    [PreserveSig]
    int SetSize(ulong size);

    [PreserveSig]
    public unsafe int CopyTo(nint destination, ulong count, ulong* read, ulong* written);

    [PreserveSig]
    int Commit(int flags);

    [PreserveSig]
    int Revert();

    [PreserveSig]
    int LockRegion(ulong offset, ulong count, int type);

    [PreserveSig]
    int UnlockRegion(ulong offset, ulong count, int type);

    [PreserveSig]
    public unsafe int Stat(Wia.StatStg* stat, int flags);

    [PreserveSig]
    public unsafe int Clone(nint* clone);
}
