using System.Diagnostics;

namespace ArchiveTools.Shared.Infrastructure;

/// <summary>The self-update of a program that runs at a user's desk, where an
/// administrator is not there to install it and nobody is there to press a
/// button: the running executable is <em>moved</em>, never written over — a
/// file that is running cannot be, the name has to be free, and moving keeps
/// the old copy on disk to go back to.</summary>
public static class PortableUpdate
{
    /// <summary>The program is running again, from its new place.</summary>
    public const string AfterUpdateArgument = "--updated-from";

    /// <summary>Tells the downloaded copy which file it is to replace.</summary>
    public const string ReplaceArgument = "--replace";

    /// <summary>
    /// The wait is bounded: after thirty seconds the update goes on whether or not the previous
    /// process has exited.
    /// </summary>
    private static readonly TimeSpan WaitFor = TimeSpan.FromSeconds(30);

    /// <summary>Where the running file goes to make room for the new one.</summary>
    public static string OldPath(string exePath) => exePath + ".old";

    /// <summary>Puts the downloaded <paramref name="newFile"/> at
    /// <paramref name="exePath"/>, leaving the old file at
    /// <see cref="OldPath"/>.</summary>
    /// <exception cref="IOException">Nothing was left half-done: what was
    /// there before is back where it was.</exception>
    public static void Swap(string exePath, string newFile)
    {
        var old = OldPath(exePath);
        // A leftover .old from an earlier update is removed first, because File.Move does not
        // overwrite and the next move would throw.
        if (File.Exists(old)) File.Delete(old);
        // The downloaded file takes the running file's Unix mode, so it keeps its execute
        // permission.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(newFile, File.GetUnixFileMode(exePath));
        File.Move(exePath, old);
        // If the new file cannot take the name, the old one is moved back, so an exception leaves
        // the original at exePath.
        try { File.Move(newFile, exePath); }
        catch { File.Move(old, exePath); throw; }
    }

    /// <summary>Puts back the file <see cref="Swap"/> put at
    /// <paramref name="exePath"/>.</summary>
    public static void Undo(string exePath, string newFile)
    {
        // The new file goes back to newFile first, which frees exePath for the old one.
        if (File.Exists(newFile)) File.Delete(newFile);
        File.Move(exePath, newFile);
        File.Move(OldPath(exePath), exePath);
    }

    /// <summary>Throws when the folder the program is in cannot be written
    /// to: an update does not ask the user to run as an administrator
    /// instead, because this is the program, not an installation there is a
    /// person standing by for.</summary>
    /// <exception cref="IOException"><paramref name="exePath"/> could be neither
    /// renamed nor written.</exception>
    public static void CheckWritable(string exePath)
    {
        // The process id keeps two copies checking at once apart: /opt/tool/tool with id 4242
        // probes /opt/tool/.tool.4242.update.
        var probe = Path.Combine(Path.GetDirectoryName(exePath)!,
            $".{Path.GetFileName(exePath)}.{Environment.ProcessId}.update");
        // Creating and deleting a file tests both operations the moves need in that folder.
        using (File.Create(probe)) { }
        File.Delete(probe);
    }

    /// <summary>Starts the downloaded copy to replace this one: it waits for
    /// this process to finish, takes over the old file's name, and starts the
    /// program from there when it is done.</summary>
    public static void StartReplacing(string newFile, string exePath)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(newFile, File.GetUnixFileMode(exePath));
        var start = new ProcessStartInfo(newFile)
            { ArgumentList = { ReplaceArgument, exePath, AfterUpdateArgument } };
        // The id follows --updated-from, so Replace waits for this process to exit before it moves
        // exePath.
        start.ArgumentList.Add(Environment.ProcessId.ToString());
        start.WorkingDirectory = Path.GetDirectoryName(exePath);
        start.UseShellExecute = false;
        // Disposing releases only the Process handle; the started program keeps running.
        using var _ = Process.Start(start)
            ?? throw new IOException($"{Path.GetFileName(newFile)} did not start.");
    }

    /// <summary>The program removes its own file. The copy this was started
    /// from waits for the one that asked, is taken over, and starts the program
    /// it replaced; this copy then starts the chosen one.</summary>
    /// <returns>The command line was there.</returns>
    /// <exception cref="IOException">Nothing was replaced; the copy that was
    /// asked to be removed is in place again.</exception>
    public static bool Replace(string[] args, string ownPath)
    {
        var flag = Array.IndexOf(args, ReplaceArgument);
        // Without the flag and a path after it this is an ordinary start, and false lets Main go
        // on.
        if (flag < 0 || flag + 1 >= args.Length) return false;
        var exePath = args[flag + 1];
        var old = OldPath(exePath);
        WaitForPrevious(args);
        if (File.Exists(old)) File.Delete(old);
        File.Move(exePath, old);
        try
        {
            // ownPath is the file this process runs from, so it is copied and stays where it is.
            File.Copy(ownPath, exePath);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(exePath, File.GetUnixFileMode(old));
        }
        catch { if (File.Exists(exePath)) File.Delete(exePath); File.Move(old, exePath); throw; }
        // The program started gets this process's id, so through AfterStart it waits for this copy
        // to exit and removes the .old file.
        Start(exePath);
        return true;
    }

    /// <summary>Starts <paramref name="exePath"/>, telling it which process to
    /// wait for.</summary>
    public static void Start(string exePath)
    {
        var start = new ProcessStartInfo(exePath)
            { ArgumentList = { AfterUpdateArgument } };
        start.ArgumentList.Add(Environment.ProcessId.ToString());
        start.WorkingDirectory = Path.GetDirectoryName(exePath);
        start.UseShellExecute = false;
        using var _ = Process.Start(start)
            ?? throw new IOException($"{Path.GetFileName(exePath)} did not start.");
    }

    /// <summary>Runs at the top of <c>Main</c>: waits for the program that
    /// updated this one to close, and takes the old program away.</summary>
    public static bool AfterStart(string[] args, string exePath)
    {
        var updated = WaitForPrevious(args);
        RemoveOld(exePath);
        return updated;
    }

    private static bool WaitForPrevious(string[] args)
    {
        var flag = Array.IndexOf(args, AfterUpdateArgument);
        if (flag < 0 || flag + 1 >= args.Length
            || !int.TryParse(args[flag + 1], out var id)) return false;
        // A process that is already gone counts as one that has exited.
        try
        {
            using var process = Process.GetProcessById(id);
            process.WaitForExit(WaitFor);
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        // True whenever an id was given, even when the wait ran out.
        return true;
    }

    /// <summary>Takes the old file away; while the old copy was running, it
    /// could only be renamed, and what kept it would be nothing.</summary>
    public static void RemoveOld(string exePath)
    {
        // A .old still held by the exiting process stays; the next AfterStart tries again.
        try
        {
            var old = OldPath(exePath);
            if (File.Exists(old)) File.Delete(old);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
