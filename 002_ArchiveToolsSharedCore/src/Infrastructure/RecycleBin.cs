using System.IO;
using System.Runtime.InteropServices;

namespace ArchiveTools.Shared.Infrastructure;

/// <summary>Sends a file to the Recycle Bin, so a write that goes wrong can be
/// taken back. On Linux it is the FreeDesktop trash
/// (https://specifications.freedesktop.org/trash-spec/), so a file sent there
/// shows up in every standard trash application too and cannot be lost to what
/// is not saying it is being looked at.</summary>
public static class RecycleBin
{
    /// <summary>
    /// Shell operation codes and flags for SHFileOperation. FoDelete together with FofAllowUndo
    /// sends the file to the bin instead of erasing it.
    /// </summary>
    private const uint FoDelete = 3;
    private const ushort FofSilent = 0x4;
    private const ushort FofNoConfirmation = 0x10;
    private const ushort FofAllowUndo = 0x40;
    private const ushort FofNoErrorUi = 0x0400;
    private const ushort FofWantNukeWarning = 0x4000;

    /// <summary>The bin this system has, by the name it has here (OS front-ends
    /// put the name in the program they wear).</summary>
    public static string Name => OperatingSystem.IsWindows() ? "Recycle Bin" : "Trash";

    /// <summary>Whether <paramref name="folder"/> is on a drive this can send
    /// a file to. On Windows that means Fixed drives: a RemovableDrive hands
    /// its SHQueryRecycleBin to a dialog that does not know whether
    /// Program Manager is running and blocks the calling thread. On other
    /// systems it means the user's home: that is where the Trash lives, so a
    /// file on some other drive would go to the copy its drive has, which would
    /// not be theirs.</summary>
    public static bool Has(string folder)
    {
        if (!OperatingSystem.IsWindows()) return InHome(folder);
        try
        {
            // GetFullPath gives a relative folder a root. A root starting with two backslashes is
            // a network share, and it is refused here.
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
                return false;
            if (new DriveInfo(root).DriveType != DriveType.Fixed) return false;
            // Size has to hold the struct's own size before the call. A result of 0 (S_OK) means
            // this drive has a bin.
            var info = new ShQueryRbInfo { Size = Marshal.SizeOf<ShQueryRbInfo>() };
            return SHQueryRecycleBin(root, ref info) == 0;
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // A malformed path or an unreadable drive counts as having no bin, so the caller gets
            // false instead of an exception.
            return false;
        }
    }

    /// <summary>Moves <paramref name="path"/> to the bin; confirming and an
    /// error display are the caller's, so a failure here is reported as what
    /// makes sense where the file was being written.</summary>
    public static void Send(string path)
    {
        // Checked before any platform branch, so a missing file is reported the same way on every
        // system.
        if (!File.Exists(path))
            throw new FileNotFoundException("The file is not there.", path);

        if (OperatingSystem.IsLinux())
        {
            ToTrash(path, FreedesktopTrash());
            return;
        }
        if (!OperatingSystem.IsWindows())
        {
            ToTrash(path, Path.Combine(Home, ".Trash"), info: false);
            return;
        }

        var operation = new ShFileOpStruct
        {
            Func = FoDelete,
            From = Path.GetFullPath(path) + "\0\0",
            Flags = FofAllowUndo | FofNoConfirmation | FofNoErrorUi | FofSilent | FofWantNukeWarning
        };
        var result = SHFileOperation(ref operation);
        // A zero result is not taken on its own. An aborted operation, or the file still being at
        // its path, also means it was not moved.
        if (result is not 0 || operation.AnyOperationsAborted || File.Exists(path))
            throw new IOException(result is not 0
                ? $"Windows could not move it to the Recycle Bin (code {result:X})."
                : "It was not moved to the Recycle Bin.");
    }

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    internal static bool InHome(string folder)
    {
        try
        {
            // Requiring Length > 1 stops a home of "/" from making every path count. The separator
            // is added so that "/home/ab" is not taken to be inside "/home/a".
            var home = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Home));
            var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
            return home.Length > 1
                && (path == home || path.StartsWith(home + Path.DirectorySeparatorChar, StringComparison.Ordinal));
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>$XDG_DATA_HOME/Trash, or ~/.local/share/Trash when that is not
    /// set to a path.</summary>
    internal static string FreedesktopTrash()
    {
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // An unset, empty or relative XDG_DATA_HOME is treated alike, and the default under the
        // home folder is used.
        var share = string.IsNullOrEmpty(data) || !Path.IsPathRooted(data)
            ? Path.Combine(Home, ".local", "share")
            : data;
        return Path.Combine(share, "Trash");
    }

    /// <summary>Moves <paramref name="path"/> into a trash can:
    /// <paramref name="trash"/> is the FreeDesktop bin (and gets its info
    /// files), or, without <paramref name="info"/>, the container itself (the
    /// macOS and earlier-system Trash keeps loose files).</summary>
    /// <returns>Where the file is now.</returns>
    internal static string ToTrash(string path, string trash, bool info = true)
    {
        var full = Path.GetFullPath(path);
        var files = info ? Path.Combine(trash, "files") : trash;
        var infos = Path.Combine(trash, "info");
        Directory.CreateDirectory(files);
        if (info) Directory.CreateDirectory(infos);
        var stem = Path.GetFileNameWithoutExtension(full);
        var extension = Path.GetExtension(full);
        // Tries "a.txt", then "a.2.txt", "a.3.txt" and so on up to n = 9999, skipping names
        // already taken by a file or a folder.
        for (var n = 1; n < 10000; n++)
        {
            var name = n == 1 ? stem + extension : $"{stem}.{n}{extension}";
            var destination = Path.Combine(files, name);
            if (File.Exists(destination) || Directory.Exists(destination)) continue;
            string? record = null;
            if (info)
            {
                record = Path.Combine(infos, name + ".trashinfo");
                var created = false;
                try
                {
                    // CreateNew claims the info record in one step, so two programs cannot both
                    // take a name. The record exists before the move, so a file in files/ always
                    // has its info. Only an IOException for a record someone else made moves on to
                    // the next name; any other failure is thrown.
                    using var stream = new StreamWriter(new FileStream(
                        record, FileMode.CreateNew, FileAccess.Write, FileShare.None));
                    created = true;
                    // Local time to the second, with no zone.
                    stream.Write($"[Trash Info]\nPath={Escaped(full)}\n"
                        + $"DeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");
                }
                catch (IOException) when (!created && File.Exists(record)) { continue; }
            }
            try
            {
                // With overwrite false, a file that appears at the destination after the check
                // makes the move fail instead of being replaced.
                File.Move(full, destination, overwrite: false);
                return destination;
            }
            catch
            {
                // The claimed record is removed so that no info file is left for a file that never
                // arrived.
                if (record is not null) File.Delete(record);
                // Two programs picking the same free name race; the next one
                // along is taken cleanly by the other.
                if (File.Exists(destination) && File.Exists(full)) continue;
                throw;
            }
        }
        throw new IOException($"It was not moved to the {Name}: every name there is taken.");
    }

    /// <summary>A path in a <c>.trashinfo</c> file is escaped part by part, so
    /// that a space or a non-ASCII letter does not come through raw (and a
    /// name's own <c>%</c> is not read as an escape).</summary>
    internal static string Escaped(string path) =>
        string.Join('/', path.Split('/').Select(Uri.EscapeDataString));

    /// <summary>
    /// Field order and sizes follow the native struct; Flags is 16 bits there.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOpStruct
    {
        public nint Window;
        public uint Func;
        [MarshalAs(UnmanagedType.LPWStr)] public string From;
        [MarshalAs(UnmanagedType.LPWStr)] public string? To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)] public bool AnyOperationsAborted;
        public nint NameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string? ProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShFileOpStruct operation);

    private struct ShQueryRbInfo
    {
        public int Size;
        public long Bytes;
        public long Items;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string root, ref ShQueryRbInfo info);
}
