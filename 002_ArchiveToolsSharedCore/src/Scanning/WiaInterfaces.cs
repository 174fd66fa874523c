/*
 * Declares, for .NET's source-generated COM interop, the interfaces for listing WIA 2 devices,
 * opening them, watching them for events, and reading and writing them as property stores, plus
 * OLE's sequential stream. Each interface carries its COM IID in its Guid attribute. Calls go by
 * vtable slot, not by name, so adding, dropping or moving a method shifts every later slot and
 * sends calls to the wrong function. Every method is PreserveSig, so it returns the raw HRESULT
 * for the caller to check instead of throwing.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace ArchiveTools.Shared.Scanning;

// The COM interfaces of WIA 2 and OLE that the WIA files call, in the Windows SDK's vtable order. Only
// declared here: no WIA scan driver is in this tree.

[GeneratedComInterface]
[Guid("0C733A30-2A1C-11CE-ADE5-00AA0044773D")]
internal unsafe partial interface ISequentialStream
{
    /// <summary>
    /// The pointer parameters, which make the interface unsafe, pass a pinned or stack buffer
    /// straight through. After the call, read holds how many bytes actually arrived, which may be
    /// fewer than count.
    /// </summary>
    [PreserveSig]
    int Read(byte* buffer, uint count, uint* read);

    [PreserveSig]
    int Write(byte* buffer, uint count, uint* written);
}

[GeneratedComInterface]
[Guid("AE6287B0-0084-11D2-973B-00A0C9068F2E")]
internal partial interface IWiaEventCallback
{
    /// <summary>
    /// The strings cross as BSTRs that the generated marshaller allocates and frees. eventType is
    /// passed by reference, so the callee sees the caller's variable rather than a copy.
    /// </summary>
    [PreserveSig]
    int ImageEventCallback(in Guid eventId, [MarshalAs(UnmanagedType.BStr)] string description,
        [MarshalAs(UnmanagedType.BStr)] string deviceId, [MarshalAs(UnmanagedType.BStr)] string deviceDescription,
        uint deviceType, [MarshalAs(UnmanagedType.BStr)] string fullItemName, ref uint eventType, uint reserved);
}

[GeneratedComInterface]
[Guid("79C07CF1-CBDD-41EE-8EC3-F00080CADA7A")]
internal partial interface IWiaDevMgr2
{
    /// <summary>
    /// Results come back as raw interface pointers (nint) rather than typed wrappers, so under
    /// COM's rules the caller owns the returned reference and must wrap or release it.
    /// </summary>
    [PreserveSig]
    int EnumDeviceInfo(int flags, out nint enumerator);

    [PreserveSig]
    int CreateDevice(int flags, [MarshalAs(UnmanagedType.BStr)] string deviceId, out nint root);

    [PreserveSig]
    int SelectDeviceDlg(nint parent, int deviceType, int flags, nint deviceId, out nint root);

    [PreserveSig]
    int SelectDeviceDlgID(nint parent, int deviceType, int flags, nint deviceId);

    /// <summary>
    /// deviceId is nullable and passes as a null BSTR. The callback object is marshalled as a COM
    /// interface, and eventObject comes back as a raw pointer the caller owns.
    /// </summary>
    [PreserveSig]
    int RegisterEventCallbackInterface(int flags, [MarshalAs(UnmanagedType.BStr)] string? deviceId, in Guid eventId,
        IWiaEventCallback callback, out nint eventObject);

    [PreserveSig]
    int RegisterEventCallbackProgram(int flags, [MarshalAs(UnmanagedType.BStr)] string? deviceId, in Guid eventId,
        [MarshalAs(UnmanagedType.BStr)] string commandLine, [MarshalAs(UnmanagedType.BStr)] string name,
        [MarshalAs(UnmanagedType.BStr)] string description, [MarshalAs(UnmanagedType.BStr)] string icon);

    [PreserveSig]
    int RegisterEventCallbackCLSID(int flags, [MarshalAs(UnmanagedType.BStr)] string? deviceId, in Guid eventId, in Guid clsid,
        [MarshalAs(UnmanagedType.BStr)] string name, [MarshalAs(UnmanagedType.BStr)] string description,
        [MarshalAs(UnmanagedType.BStr)] string icon);

    [PreserveSig]
    int GetImageDlg(int flags, [MarshalAs(UnmanagedType.BStr)] string deviceId, nint parent,
        [MarshalAs(UnmanagedType.BStr)] string folderName, [MarshalAs(UnmanagedType.BStr)] string filename,
        out int files, nint filePaths, out nint item);
}

[GeneratedComInterface]
[Guid("00000139-0000-0000-C000-000000000046")]
internal unsafe partial interface IEnumStatPropStg
{
    /// <summary>
    /// Next writes up to count entries into the caller's array and reports in fetched how many it
    /// wrote, which is fewer than count when the list runs out.
    /// </summary>
    [PreserveSig]
    int Next(uint count, Wia.StatPropStg* items, out uint fetched);

    [PreserveSig]
    int Skip(uint count);

    [PreserveSig]
    int Reset();

    [PreserveSig]
    int Clone(out IEnumStatPropStg clone);
}

[GeneratedComInterface]
[Guid("98B5E8A0-29CC-491A-AAC0-E6DB4FDCCEB6")]
internal unsafe partial interface IWiaPropertyStorage
{
    /// <summary>
    /// specs and values are parallel arrays of count items each, in the shape of OLE's
    /// IPropertyStorage, whose methods lead this vtable.
    /// </summary>
    [PreserveSig]
    int ReadMultiple(uint count, Wia.PropSpec* specs, Wia.PropVariant* values);

    [PreserveSig]
    int WriteMultiple(uint count, Wia.PropSpec* specs, Wia.PropVariant* values, uint firstName);

    [PreserveSig]
    int DeleteMultiple(uint count, Wia.PropSpec* specs);

    [PreserveSig]
    int ReadPropertyNames(uint count, uint* ids, nint* names);

    [PreserveSig]
    int WritePropertyNames(uint count, uint* ids, nint* names);

    [PreserveSig]
    int DeletePropertyNames(uint count, uint* ids);

    [PreserveSig]
    int Commit(uint flags);

    [PreserveSig]
    int Revert();

    /// <summary>
    /// Unlike the nint results of IWiaDevMgr2, the enumerator comes back as a typed interface that
    /// the generator wraps.
    /// </summary>
    [PreserveSig]
    int Enum(out IEnumStatPropStg? enumerator);

    [PreserveSig]
    int SetTimes(long* created, long* accessed, long* modified);

    [PreserveSig]
    int SetClass(in Guid clsid);

    [PreserveSig]
    int Stat(nint statistics);

    /// <summary>
    /// Like ReadMultiple, this takes parallel arrays of count items: one spec, one flag and one
    /// value per property.
    /// </summary>
    [PreserveSig]
    int GetPropertyAttributes(uint count, Wia.PropSpec* specs, uint* flags, Wia.PropVariant* values);

    [PreserveSig]
    int GetCount(out uint count);

    [PreserveSig]
    int GetPropertyStream(out Guid compatibilityId, out IStream? stream);

    [PreserveSig]
    int SetPropertyStream(in Guid compatibilityId, IStream? stream);
}
