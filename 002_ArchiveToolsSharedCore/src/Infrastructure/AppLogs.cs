/*
 * Locates, lists and deletes the tool's log files and formats byte sizes for display. OldFiles
 * feeds DeleteOld, which deletes each listed file and counts failures instead of throwing.
 */
namespace ArchiveTools.Shared.Infrastructure;

/// <summary>Log maintenance: paths, listing, and deletion.</summary>
public static class AppLogs
{
    public static string RollingFile => Path.Combine(AppPaths.LogDirectory, Tool.Identity.LogPrefix + "-.log");

    public static List<FileInfo> OldFiles()
    {
        var directory = new DirectoryInfo(AppPaths.LogDirectory);
        if (!directory.Exists) return [];
        var prefix = Tool.Identity.LogPrefix;
        // Today's name is built from local time as prefix-yyyyMMdd.log and left out of the list;
        // other names that match the wildcard are still listed.
        var today = $"{prefix}-{DateTime.Now:yyyyMMdd}.log";
        return [.. directory.GetFiles($"{prefix}-*.log")
            .Where(f => !f.Name.Equals(today, StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.Name)];
    }

    /// <summary>Deletes everything except today's file - the open handle of the rolling sink stays intact.</summary>
    public static (int Deleted, int Skipped) DeleteOld()
    {
        var deleted = 0; var skipped = 0;
        foreach (var file in OldFiles())
            try { file.Delete(); deleted++; }
            catch (Exception ex) { Serilog.Log.Information("Log {File} not deleted: {Reason}", file.Name, ex.Message); skipped++; }
        return (deleted, skipped);
    }

    /// <summary>
    /// Picks the largest 1024-based unit below the value: 1536 gives 1.5 KB, and 1023 gives 1023
    /// bytes.
    /// </summary>
    public static string Describe(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} bytes",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
    };
}
