using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace ArchiveTools.Shared.Scanning;

/// <summary>The SANE protocol, called through libsane. <see href="https://sane-project.gitlab.io/standard/structure.html"/></summary>
internal static class Sane
{
  /// <summary>
  /// This is the name every DllImport here uses, and Resolve maps it to a real file.
  /// </summary>
  private const string Library = "sane";

  /// <summary>The file names libsane is looked for under, in this order</summary>
  private static readonly string[] Names = ["libsane.so.1", "libsane.so", "libsane.1.dylib", "libsane.dylib"];

  /// <summary>
  /// sane_exit at process exit takes the gate too, so it waits for any call made under the gate.
  /// </summary>
  public static readonly Lock Gate = new();

  private static bool _started;

  static Sane()
  {
    // The resolver is set in the static constructor, so it is in place before the first libsane
    // call through this class.
    try { NativeLibrary.SetDllImportResolver(typeof(Sane).Assembly, Resolve); }
    catch (InvalidOperationException) { } // a resolver is already set for this assembly: default resolution then
  }

  /// <summary>Only sane is resolved here; every other library name is left to default resolution</summary>
  private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path)
  {
    // IntPtr.Zero sends the name back to default resolution.
    if (name != Library)
      return IntPtr.Zero;
    // Linux names are tried first, then macOS ones, and the first that loads wins.
    foreach (string candidate in Names)
      if (NativeLibrary.TryLoad(candidate, assembly, path, out IntPtr handle))
        return handle;
    return IntPtr.Zero;
  }

  [DllImport(Library, EntryPoint = "sane_init")]
  private static extern Status sane_init(IntPtr version, IntPtr authorize);

  public static void Start()
  {
    // _started is set only once sane_init has succeeded, so a failed start is tried again and the
    // exit handler is added only once.
    if (_started)
      return;
    // No version code is asked for and no authorization callback is given.
    try { Check(sane_init(IntPtr.Zero, IntPtr.Zero), "starting SANE"); }
    catch (DllNotFoundException failure)
    { throw new InvalidOperationException("SANE is not installed: install sane-backends (libsane1 on Debian and Ubuntu).", failure); }
    _started = true;
    // SANE is shut down when the process exits, under the gate
    AppDomain.CurrentDomain.ProcessExit += static (_, _) => { using (Gate.EnterScope()) sane_exit(); };
  }

  [DllImport(Library, EntryPoint = "sane_exit")]
  private static extern void sane_exit();

  /// <summary>SANE_Fixed, a 16.16 fixed-point number</summary>
  public static int ToFixed(double value)
    => (int)Math.Round(value * 65536.0);

  public static double FromFixed(int value)
    => value / 65536.0;

  /// <summary>One scanner, as sane_get_devices lists it: the name is what sane_open takes, the vendor and model are for telling them apart on screen, and the type is the backend's own word (flatbed, sheetfed, video, handheld, virtual device)</summary>
  public sealed record Device(string Name, string Vendor, string Model, string Type);

  [DllImport(Library, EntryPoint = "sane_get_devices")]
  private static extern Status sane_get_devices(out IntPtr list, int localOnly);

  /// <summary>Every scanner SANE finds, after sane_init: the list is owned by SANE and lives until the next sane_get_devices or sane_exit, so what is needed of it is copied out here rather than returned</summary>
  public static List<Device> Devices()
  {
    // localOnly is 0, so network scanners are listed as well.
    Check(sane_get_devices(out IntPtr list, 0), "listing the scanners");
    List<Device> found = [];
    // SANE_Device: four pointers - name, vendor, model and type
    for (int i = 0; ; ++i)
    {
      // The list is a null-terminated array of pointers, one per device.
      IntPtr device = Marshal.ReadIntPtr(list, i * IntPtr.Size);
      if (device == IntPtr.Zero)
        break;
      string Field(int n) => Text(Marshal.ReadIntPtr(device, n * IntPtr.Size));
      found.Add(new(Field(0), Field(1), Field(2), Field(3)));
    }
    return found;
  }

  [DllImport(Library, EntryPoint = "sane_open")]
  private static extern Status sane_open([MarshalAs(UnmanagedType.LPUTF8Str)] string name, out IntPtr handle);

  public static IntPtr Open(string name)
  {
    Check(sane_open(name, out IntPtr handle), "opening the scanner");
    return handle;
  }

  [DllImport(Library, EntryPoint = "sane_close")]
  private static extern void sane_close(IntPtr handle);

  public static void Close(IntPtr handle)
    => sane_close(handle);

  [DllImport(Library, EntryPoint = "sane_get_option_descriptor")]
  private static extern IntPtr sane_get_option_descriptor(IntPtr handle, int option);

  [DllImport(Library, EntryPoint = "sane_control_option")]
  private static extern Status sane_control_option(IntPtr handle, int option, int action, ref int value, out int info);

  [DllImport(Library, EntryPoint = "sane_control_option")]
  private static extern Status sane_control_option(IntPtr handle, int option, int action, byte[] value, out int info);

  /// <summary>Every option the backend offers, keyed by name, group headings left out (the descriptors are copied out now)</summary>
  public static Dictionary<string, Option> Options(IntPtr handle)
  {
    Dictionary<string, Option> options = new(StringComparer.Ordinal);
    int count = 0;
    // Action 0 is GET, and option 0's value is the count of options, itself included. If that read
    // fails the result is empty rather than an exception.
    if (sane_control_option(handle, 0, 0, ref count, out _) != Status.Good)
      return options;
    for (int i = 1; i < count; ++i) // 0 is the option counter itself
      if (Describe(handle, i) is { Name.Length: > 0 } option && option.Type != ValueType.Group)
        options.TryAdd(option.Name, option);
    return options;
  }

  /// <summary>SANE_Option_Descriptor, its layout: the name, title and description pointers, then the type, the unit, the size, the capabilities and the constraint type (0,4,8,12,16 past them), then the constraint pointer at the next pointer boundary</summary>
  private static Option? Describe(IntPtr handle, int number)
  {
    IntPtr d = sane_get_option_descriptor(handle, number);
    if (d == IntPtr.Zero)
      return null;
    int ptrSize = IntPtr.Size;
    // The offset starts past the three string pointers. On 64-bit o is 24, the ints end at 44, and
    // the constraint pointer is read at (24 + 20 + 7) / 8 × 8 = 48; on 32-bit it is read at 32.
    int o = 3 * ptrSize;
    ValueType type = (ValueType)Marshal.ReadInt32(d, o);
    Unit unit = (Unit)Marshal.ReadInt32(d, o + 4);
    int size = Marshal.ReadInt32(d, o + 8);
    Capabilities capabilities = (Capabilities)Marshal.ReadInt32(d, o + 12);
    Constraint constraint = (Constraint)Marshal.ReadInt32(d, o + 16);
    IntPtr constraintArray = Marshal.ReadIntPtr(d, (o + 20 + ptrSize - 1) / ptrSize * ptrSize);
    (int min, int max, int quant) range = default;
    int[] words = [];
    string[] strings = [];
    if (constraintArray != IntPtr.Zero)
      switch (constraint)
      {
        case Constraint.Range:
          // SANE_Range holds the min, max and quant words, and a quant of 0 means any value in the
          // range.
          range = (Marshal.ReadInt32(constraintArray, 0), Marshal.ReadInt32(constraintArray, 4), Marshal.ReadInt32(constraintArray, 8));
          break;
        case Constraint.WordList:
          // A word list's first word is its length, and the values follow it.
          words = new int[Marshal.ReadInt32(constraintArray)];
          for (int i = 0; i < words.Length; ++i)
            words[i] = Marshal.ReadInt32(constraintArray, (i + 1) * 4);
          break;
        case Constraint.StringList:
          List<string> texts = [];
          for (int i = 0; ; ++i)
          {
            IntPtr text = Marshal.ReadIntPtr(constraintArray, i * ptrSize);
            if (text == IntPtr.Zero)
              break;
            texts.Add(Text(text));
          }
          strings = texts.ToArray();
          break;
      }
    // The name is at offset 0 and the title one pointer on; the description is not read.
    return new(number, Text(Marshal.ReadIntPtr(d, 0)), Text(Marshal.ReadIntPtr(d, ptrSize)), type, unit, size, capabilities, constraint, range, words, strings);
  }

  /// <summary>sane_control_option with SANE_ACTION_GET: boolean, int and fixed options are all one word</summary>
  public static int GetWord(IntPtr handle, Option option)
  {
    // This is only for one-word options, since the backend writes the option's size into value,
    // which holds four bytes.
    int value = 0;
    Check(sane_control_option(handle, option.Number, 0, ref value, out _), $"reading {option.Name}");
    return value;
  }

  /// <summary>sane_control_option with SANE_ACTION_SET: what the backend did with the value comes back as the info</summary>
  public static Info SetWord(IntPtr handle, Option option, int value)
  {
    // Action 1 is SET. A backend may change the value it was given, but that change is not handed
    // back, so read the option again when Info says Inexact.
    Check(sane_control_option(handle, option.Number, 1, ref value, out int info), $"setting {option.Name}");
    return (Info)info;
  }

  /// <summary>A string is written padded with '\0' to at least the option's size</summary>
  public static Info SetString(IntPtr handle, Option option, string value)
  {
    // The buffer has room for the text and its terminating zero, and is never smaller than the
    // option's size: size 32 and "Color" give 32 bytes, five of text and the rest zero.
    byte[] buffer = new byte[Math.Max(option.Size, Encoding.UTF8.GetByteCount(value) + 1)];
    Encoding.UTF8.GetBytes(value.AsSpan(), buffer);
    Check(sane_control_option(handle, option.Number, 1, buffer, out int info), $"setting {option.Name} to {value}");
    return (Info)info;
  }

  [DllImport(Library, EntryPoint = "sane_start")]
  private static extern Status sane_start(IntPtr handle);

  /// <summary>
  /// The status is returned unchecked so a caller can tell NoDocuments, Cancelled or CoverOpen
  /// apart from a failure.
  /// </summary>
  public static Status Begin(IntPtr handle)
    => sane_start(handle);

  [DllImport(Library, EntryPoint = "sane_get_parameters")]
  private static extern Status sane_get_parameters(IntPtr handle, int[] parameters);

  /// <summary>What the scan comes to: the frame's format, whether it is the last, and its line and image size</summary>
  public static Parameters Measure(IntPtr handle)
  {
    // The six words come in SANE_Parameters order, and lines can be -1 when the backend does not
    // know the image's length in advance.
    int[] p = new int[6];
    Check(sane_get_parameters(handle, p), "asking the scan's size");
    return new((Frame)p[0], p[1] != 0, p[2], p[3], p[4], p[5]);
  }

  [DllImport(Library, EntryPoint = "sane_read")]
  private static extern Status sane_read(IntPtr handle, byte[] data, int maxLength, out int length);

  /// <summary>Returns Eof at the image's end; Good with length 0 means wait and ask again</summary>
  public static Status Read(IntPtr handle, byte[] buffer, out int length)
    => sane_read(handle, buffer, buffer.Length, out length);

  [DllImport(Library, EntryPoint = "sane_cancel")]
  private static extern void sane_cancel(IntPtr handle);

  /// <summary>Stops a scan that is running; sane_read then returns Cancelled</summary>
  public static void Cancel(IntPtr handle)
    => sane_cancel(handle);

  [DllImport(Library, EntryPoint = "sane_strstatus")]
  private static extern IntPtr sane_strstatus(Status status);

  /// <summary>SANE's own text for a status, or the status's name when libsane cannot be called</summary>
  public static string Said(Status status)
  {
    // The text from sane_strstatus belongs to SANE and is copied out.
    try { return Text(sane_strstatus(status)); }
    catch (Exception failure) when (failure is DllNotFoundException or EntryPointNotFoundException)
    { return status.ToString(); }
  }

  /// <summary>Throws for any status but Good, naming what was being done</summary>
  public static void Check(Status status, string doing)
  {
    if (status != Status.Good)
      throw new SaneException(status, doing);
  }

  /// <summary>A UTF-8 string SANE owns, copied out; a null pointer is an empty string</summary>
  private static string Text(IntPtr p)
    => p == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(p) ?? "";

  /// <summary>
  /// These are numbered as SANE's own constants from 0, so the order of every enum here must not
  /// change.
  /// </summary>
  public enum Status
  {
    Good, Unsupported, Cancelled, DeviceBusy, Invalid, Eof, Jammed, NoDocuments, CoverOpen, IoError, NoMemory, AccessDenied
  }

  public enum ValueType
  {
    Bool, Int, Fixed, String, Button, Group
  }

  public enum Unit
  {
    None, Pixel, Bit, Mm, Dpi, Percent, Microsecond
  }

  /// <summary>The API's own capability bits</summary>
  [Flags]
  public enum Capabilities
  {
    SoftSelect = 1 << 0, HardSelect = 1 << 1, SoftDetect = 1 << 2, Emulated = 1 << 3, Automatic = 1 << 4, Inactive = 1 << 5, Advanced = 1 << 6
  }

  public enum Constraint
  {
    None, Range, WordList, StringList
  }

  /// <summary>What sane_control_option did with what it was handed: the value was rounded, and whether the options or the parameters must be read again</summary>
  [Flags]
  public enum Info
  {
    Inexact = 1 << 0, ReloadOptions = 1 << 1, ReloadParameters = 1 << 2
  }

  /// <summary>One option descriptor: its number, what it is called and its title, its value's type, unit, size and capabilities, the constraint on its value, and the constraint's range or value lists</summary>
  public sealed record Option(int Number, string Name, string Title, ValueType Type, Unit Unit, int Size, Capabilities Capabilities, Constraint Constraint, (int Min, int Max, int Quantum) Range, int[] Words, string[] Strings)
  {
    public bool Settable => (Capabilities & (Capabilities.SoftSelect | Capabilities.Inactive)) == Capabilities.SoftSelect;

    public bool Active => (Capabilities & Capabilities.Inactive) == 0;
  }

  /// <summary>SANE_Parameters: the frame's format, whether it is the image's last, the bytes per line, the pixels per line, the number of lines, and the depth in bits</summary>
  public readonly record struct Parameters(Frame Format, bool LastFrame, int BytesPerLine, int PixelsPerLine, int Lines, int Depth);

  /// <summary>SANE_Frame: gray, interleaved RGB, or one colour channel of three separate frames</summary>
  public enum Frame
  {
    Gray, Rgb, Red, Green, Blue
  }
}
