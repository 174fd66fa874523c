/*
 * Declares WIA property ids, values, error codes and class and format GUIDs, along with helpers
 * that create the device manager, release COM wrappers, and read, enumerate and write properties
 * through IWiaPropertyStorage. Manager builds the manager from CoCreateInstance and
 * source-generated ComWrappers. Read, Write and ValidValues pass PropSpec and PropVariant structs
 * by pointer and then clear the variants, so that memory allocated by the native side or by
 * PropVariant.Of is freed. Manager and Read throw on a failed HRESULT, while Write returns the
 * HRESULT, ValidValues returns null and Properties returns an empty or partial list.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;

namespace ArchiveTools.Shared.Scanning;

/// <summary>
///     Hand rolled WIA declarations and the small helpers over them: creating the device manager and reading,
///     listing and writing item properties and their valid values.
/// </summary>
[SupportedOSPlatform("windows")]
internal static partial class Wia
{
    /// <summary>
    /// Device information property ids, read through Read with these constants as keys.
    /// </summary>
    public const int DeviceId = 0x02;

    public const int DeviceType = 0x05;

    public const int DeviceName = 0x07;

    /// <summary>WIA_DPS_DOCUMENT_HANDLING_CAPABILITIES</summary>
    public const int DocumentHandlingCapabilities = 0xC0E;

    /// <summary>WIA_DPS_DOCUMENT_HANDLING_SELECT, the writable feed path selector (flat, feeder, duplex)</summary>
    public const int DocumentHandlingSelect = 0xC10;

    /// <summary>WIA_DPS_PAGES</summary>
    public const int Pages = 0xC18;

    /// <summary>WIA_DPS_PAGE_SIZE</summary>
    public const int PageSize = 0xC19;

    public const int PageWidth = 0xC1A;
    public const int PageHeight = 0xC1B;

    /// <summary>WIA_DPS_SCAN_AHEAD_PAGES</summary>
    public const int ScanAheadPages = 0xC16;

    /// <summary>
    /// A property name, kept beside the numeric ids for matching names listed by Properties.
    /// </summary>
    public const string ScanAheadName = "Scan Ahead";

    public const int ScanAheadEnabled = 1;

    public const int AllPages = 0;
    public const int PageAuto = 100;
    public const int PageCustom = 2;

    public const int CapabilityDuplex = 0x04;

    public const int SelectFeeder = 0x01;

    public const int SelectDuplex = 0x04;
    public const int SelectFrontFirst = 0x08;

    public const int SelectFrontOnly = 0x20;

    /// <summary>WIA_DPS_OPTICAL_XRES</summary>
    public const int OpticalXResolution = 0xC12;

    /// <summary>WIA_IPA_DATATYPE</summary>
    public const int DataType = 0x1007;

    public const int Depth = 0x1008;
    public const int Format = 0x100A;
    public const int Tymed = 0x100C;
    public const int AutoCrop = 0x104A;

    /// <summary>WIA_IPS_XRES</summary>
    public const int XResolution = 0x1803;

    public const int YResolution = 0x1804;

    public const int XPosition = 0x1805;

    public const int YPosition = 0x1806;
    public const int XExtent = 0x1807;
    public const int YExtent = 0x1808;

    public const int PrivateItemProperty = 0x11802;

    /// <summary>WIA_DATA_THRESHOLD</summary>
    public const int DataThreshold = 0;

    /// <summary>WIA_DATA_GRAYSCALE</summary>
    public const int DataGrey = 2;

    public const int DataColour = 3;

    /// <summary>WIA_DATA_COLOR_THRESHOLD</summary>
    public const int DataColourThreshold = 4;

    public const int DataAuto = 12;

    /// <summary>TYMED_FILE</summary>
    public const int TymedFile = 2;

    public const int ScannerType = 1;

    public const int EnumLocal = 16;

    /// <summary>
    /// Attribute flag bits, tested in ValidValues against the flags from GetPropertyAttributes.
    /// </summary>
    public const uint PropertyRange = 16;

    /// <summary>WIA_PROP_LIST</summary>
    public const uint PropertyList = 32;

    /// <summary>WIA_PROP_FLAG</summary>
    public const uint PropertyFlag = 64;

    public const int TransferStatus = 1;
    public const int TransferEndOfStream = 2;

    /// <summary>WIA_ERROR_OFFLINE</summary>
    public const int ErrorOffline = unchecked((int)0x80210005);

    /// <summary>WIA_ERROR_BUSY</summary>
    public const int ErrorBusy = unchecked((int)0x80210006);

    /// <summary>WIA_ERROR_WARMING_UP</summary>
    public const int ErrorWarmingUp = unchecked((int)0x80210007);

    /// <summary>WIA_ERROR_DEVICE_LOCKED</summary>
    public const int ErrorDeviceLocked = unchecked((int)0x8021000D);

    /// <summary>WIA_ERROR_NO_DEVICE_AVAILABLE</summary>
    public const int NoDeviceAvailable = unchecked((int)0x80210015);

    /// <summary>WIA_ERROR_PAPER_JAM</summary>
    public const int ErrorPaperJam = unchecked((int)0x80210002);

    /// <summary>WIA_ERROR_PAPER_EMPTY</summary>
    public const int ErrorPaperEmpty = unchecked((int)0x80210003);

    /// <summary>WIA_ERROR_PAPER_PROBLEM</summary>
    public const int ErrorPaperProblem = unchecked((int)0x80210004);

    /// <summary>WIA_ERROR_COVER_OPEN</summary>
    public const int ErrorCoverOpen = unchecked((int)0x80210016);

    /// <summary>WIA_ERROR_MULTI_FEED</summary>
    public const int ErrorMultiFeed = unchecked((int)0x80210020);

    /// <summary>WIA_STATUS_END_OF_MEDIA</summary>
    public const int EndOfMedia = 0x00210001;

    public const int SFalse = 1;

    public const int RegisterEventCallback = 1;

    /// <summary>CLSCTX_INPROC_SERVER | CLSCTX_LOCAL_SERVER | CLSCTX_REMOTE_SERVER</summary>
    private const int ServerContext = 1 | 4 | 16;

    /// <summary>
    /// The class id and the interface id passed to CoCreateInstance in Manager.
    /// </summary>
    public static readonly Guid DeviceManagerClass = new("B6C292BC-7C88-41EE-8B54-8EC92617E599");
    private static readonly Guid DeviceManagerInterface = new("79C07CF1-CBDD-41EE-8EC3-F00080CADA7A");
    public static readonly Guid CategoryFlatbed = new("FB607B1F-43F3-488B-855B-FB703EC342A6");
    public static readonly Guid CategoryFeeder = new("FE131934-F84C-42AD-8DA4-6129CDDD7288");
    public static readonly Guid CategoryFeederBack = new("61CA74D4-39DB-42AA-89B6-8C30F8C5E3A5");

    public static readonly Guid FormatBmp = new("B96B3CAB-0728-11D3-9D7B-0000F81EF32E");

    public static readonly Guid FormatJpeg = new("B96B3CAE-0728-11D3-9D7B-0000F81EF32E");
    public static readonly Guid FormatPng = new("B96B3CAF-0728-11D3-9D7B-0000F81EF32E");
    public static readonly Guid FormatTiff = new("B96B3CB1-0728-11D3-9D7B-0000F81EF32E");

    /// <summary>
    /// Shared wrapper factory that turns raw COM pointers into managed interface objects in
    /// Manager.
    /// </summary>
    private static readonly StrategyBasedComWrappers Wrappers = new();

    /// <summary>
    /// Frees whatever a PropVariant owns, such as a string or a Guid buffer, and resets it; called
    /// on every variant these helpers fill or build.
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern int PropVariantClear(ref PropVariant variant);

    [LibraryImport("ole32.dll")]
    private static partial int CoCreateInstance(in Guid clsid, nint outer, int context, in Guid iid,
        out nint instance);

    /// <summary>
    /// Creates the WIA device manager. If CoCreateInstance fails, ThrowExceptionForHR throws before
    /// the try, so no reference leaks.
    /// </summary>
    public static IWiaDevMgr2 Manager()
    {
        Marshal.ThrowExceptionForHR(CoCreateInstance(in DeviceManagerClass, 0, ServerContext,
            in DeviceManagerInterface, out var instance));

        try
        {
            // UniqueInstance gives the caller its own wrapper, which Release can later drop with
            // FinalRelease without affecting other users of the same pointer.
            return (IWiaDevMgr2)Wrappers.GetOrCreateObjectForComInstance(instance, CreateObjectFlags.UniqueInstance);
        }
        finally
        {
            // The wrapper holds its own reference, so the raw one returned by CoCreateInstance is
            // released whether or not wrapping succeeded.
            Marshal.Release(instance);
        }
    }

    /// <summary>
    /// Drops the wrapper's COM reference at once instead of waiting for garbage collection. The
    /// object must be a ComObject, such as one returned by Manager.
    /// </summary>
    public static void Release(object wia)
    {
        ((ComObject)wia).FinalRelease();
    }

    /// <summary>Reads the given properties; those that come back empty or of an unhandled type are left out.</summary>
    public static unsafe Dictionary<int, object> Read(IWiaPropertyStorage storage, params int[] ids)
    {
        // PropSpec.Of selects each property by numeric id rather than by name.
        var specs = ids.Select(PropSpec.Of).ToArray();
        var variants = new PropVariant[ids.Length];
        var values = new Dictionary<int, object>();

        try
        {
            // Pinning both arrays keeps their addresses fixed while the native call writes into
            // them.
            fixed (PropSpec* specPointer = specs)
            fixed (PropVariant* variantPointer = variants)
            {
                Marshal.ThrowExceptionForHR(storage.ReadMultiple((uint)ids.Length, specPointer, variantPointer));
            }

            for (var i = 0; i < ids.Length; i++)
            {
                // Value copies the payload into a managed int, string or Guid, so clearing the
                // variant later does not affect the result. For example, ids DeviceName and
                // DeviceType yield a string under 0x07 and an int under 0x05.
                var value = variants[i].Value();

                if (value is not null)
                {
                    values[ids[i]] = value;
                }
            }
        }
        finally
        {
            // Runs even when ReadMultiple throws, so strings or buffers the storage allocated are
            // freed for every slot.
            for (var i = 0; i < variants.Length; i++)
            {
                PropVariantClear(ref variants[i]);
            }
        }

        return values;
    }

    /// <summary>Lists the ids and names of every property the storage exposes.</summary>
    public static unsafe List<(int, string)> Properties(IWiaPropertyStorage storage)
    {
        var properties = new List<(int, string)>();

        // A failed enumeration yields an empty list rather than an exception.
        if (storage.Enum(out var enumerator) != 0 || enumerator is null)
        {
            return properties;
        }

        try
        {
            while (true)
            {
                StatPropStg stat;

                // Properties are fetched one at a time; any nonzero result, including the end of
                // the enumeration, or a fetch of other than one stops the loop.
                if (enumerator.Next(1, &stat, out var fetched) != 0 || fetched != 1)
                {
                    break;
                }

                // The name is allocated by the callee, so it is copied into a managed string and
                // then freed with FreeCoTaskMem. A missing name becomes "".
                var name = stat.Name != 0 ? Marshal.PtrToStringUni(stat.Name) ?? "" : "";

                if (stat.Name != 0)
                {
                    Marshal.FreeCoTaskMem(stat.Name);
                }

                properties.Add(((int)stat.Id, name));
            }
        }
        finally
        {
            // Releases the enumerator even when the loop throws.
            Release(enumerator);
        }

        return properties;
    }

    public static unsafe int Write(IWiaPropertyStorage storage, int id, int value)
    {
        var spec = PropSpec.Of(id);
        var variant = PropVariant.Of(value);

        // The integer sits inline in the variant, so nothing needs clearing. The HRESULT is
        // returned rather than thrown, leaving the choice to the caller.
        return storage.WriteMultiple(1, &spec, &variant, 2);
    }

    public static unsafe int Write(IWiaPropertyStorage storage, int id, Guid value)
    {
        var spec = PropSpec.Of(id);
        var variant = PropVariant.Of(value);

        try
        {
            return storage.WriteMultiple(1, &spec, &variant, 2);
        }
        finally
        {
            // PropVariant.Of(Guid) allocated a native buffer for the Guid; clearing it here frees
            // that buffer whether or not the write succeeded.
            PropVariantClear(ref variant);
        }
    }

    /// <summary>The valid values of a property: a range, a flag mask or a list of integers or guids; null when unknown.</summary>
    public static unsafe Valid? ValidValues(IWiaPropertyStorage storage, int id)
    {
        var spec = PropSpec.Of(id);
        uint flags = 0;
        var attributes = default(PropVariant);

        try
        {
            // A failed attribute query means the valid values are unknown, so null is returned.
            if (storage.GetPropertyAttributes(1, &spec, &flags, &attributes) != 0)
            {
                return null;
            }

            if ((flags & PropertyRange) != 0)
            {
                // A range vector is read as min at index 0, max at 2 and step at 3, with index 1
                // skipped. For example, [75, 300, 600, 25] gives Min 75, Max 600 and Step 25.
                var range = attributes.Integers();

                if (range is { Length: >= 4 })
                {
                    return new Valid(true, [], range[0], range[2], range[3], []);
                }
            }

            if ((flags & PropertyFlag) != 0)
            {
                // For a flag property only index 1 is kept, as the mask in Bits.
                var bits = attributes.Integers();

                if (bits is { Length: >= 2 })
                {
                    return new Valid(false, [], 0, 0, 0, [], bits[1]);
                }
            }

            if ((flags & PropertyList) != 0)
            {
                var list = attributes.Integers();

                if (list is not null)
                {
                    // When the first element equals the count of the remaining entries minus one,
                    // the first two entries are dropped. For example, [3, 300, 150, 300, 600] has
                    // length 5 and 3 equals 5 - 2, so the result is [150, 300, 600]; otherwise the
                    // whole vector is kept.
                    return new Valid(false, list.Length >= 2 && list[0] == list.Length - 2 ? list[2..] : list,
                        0, 0, 0, []);
                }

                // Reached only when the list attribute is not an integer vector; duplicate guids
                // are removed.
                var guids = attributes.Guids();

                if (guids is not null)
                {
                    return new Valid(false, [], 0, 0, 0, guids.Distinct().ToArray());
                }
            }

            return null;
        }
        finally
        {
            PropVariantClear(ref attributes);
        }
    }

    /// <summary>
    /// Range is true only in the range case. List and Guids are empty arrays when unused, and Bits
    /// is nonzero only for a flag mask.
    /// </summary>
    public sealed record Valid(bool Range, int[] List, int Min, int Max, int Step, Guid[] Guids, int Bits = 0);

    /// <summary>
    /// Filled by the enumerator's Next. Name points to callee-allocated memory that Properties
    /// frees.
    /// </summary>
    public struct StatPropStg
    {
        public nint Name;
        public uint Id;
        public ushort Type;
    }

    /// <summary>
    /// Kind 1 marks Id as a numeric property id. Id is pointer-sized so the struct matches the
    /// native union, which can also hold a name pointer.
    /// </summary>
    public struct PropSpec
    {
        public uint Kind;
        public nint Id;

        public static PropSpec Of(int id)
        {
            return new PropSpec { Kind = 1, Id = id };
        }
    }

    /// <summary>
    /// Type sits at offset 0, and a scalar, pointer or vector count sits at offset 8. A vector's
    /// element pointer sits at offset 16, and the 24-byte size matches the native struct on 64-bit
    /// processes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public struct PropVariant
    {
        private const ushort I4 = 3;
        private const ushort Bstr = 8;
        private const ushort Clsid = 72;
        private const ushort Vector = 0x1000;

        [FieldOffset(0)] public ushort Type;

        [FieldOffset(8)] public int Integer;
        [FieldOffset(8)] public nint Pointer;
        [FieldOffset(8)] public uint Count;
        [FieldOffset(16)] public nint Elements;

        public static PropVariant Of(int value)
        {
            return new PropVariant { Type = I4, Integer = value };
        }

        public static PropVariant Of(Guid value)
        {
            // Allocates 16 bytes, the size of a Guid, reusing EnumLocal's value; PropVariantClear
            // frees the buffer.
            var pointer = Marshal.AllocCoTaskMem(EnumLocal);
            Marshal.StructureToPtr(value, pointer, false);

            return new PropVariant { Type = Clsid, Pointer = pointer };
        }

        public readonly object? Value()
        {
            return Type switch
            {
                I4 or 19 => Integer,
                Bstr => Marshal.PtrToStringBSTR(Pointer),
                Clsid => Marshal.PtrToStructure<Guid>(Pointer),
                _ => null
            };
        }

        public readonly int[]? Integers()
        {
            // Only integer vectors are accepted, and Count elements are copied from Elements into
            // a managed array.
            if (Type != (Vector | I4) && Type != (Vector | 19))
            {
                return null;
            }

            var values = new int[(int)Count];

            Marshal.Copy(Elements, values, 0, values.Length);

            return values;
        }

        public readonly Guid[]? Guids()
        {
            if (Type != (Vector | Clsid))
            {
                return null;
            }

            var values = new Guid[(int)Count];

            for (var i = 0; i < values.Length; i++)
            {
                // Elements are read at a 16-byte stride, one Guid each.
                values[i] = Marshal.PtrToStructure<Guid>(Elements + EnumLocal * i);
            }

            return values;
        }
    }

    public struct TransferParams
    {
        public int Message;
        public int PercentComplete;
        public ulong TransferredBytes;
        public int ErrorStatus;
    }

    /// <summary>
    /// Mirrors the native storage statistics layout; MemoryIStream.Stat fills only Type and Size.
    /// </summary>
    public struct StatStg
    {
        public nint Name;
        public uint Type;
        public ulong Size;
        public long Modified;
        public long Created;
        public long Accessed;
        public uint Mode;
        public uint LocksSupported;
        public Guid Class;
        public uint StateBits;
        public uint Reserved;
    }
}
