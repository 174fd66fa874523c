using System.Text.Json;

namespace ArchiveTools.Shared.Infrastructure;

/// <summary>The folders a program's user has made them work in, most recent
/// first: where the File menu and the start screen offer them again.</summary>
public static class RecentProjects
{
    /// <summary>
    /// Add keeps the list at no more than this many folders.
    /// </summary>
    private const int MaxEntries = 10;

    /// <summary>What the list file holds; a file it cannot read costs nothing
    /// more than the list.</summary>
    private static List<string> Stored()
    {
        try
        {
            // A file holding JSON null reads as an empty list.
            return File.Exists(AppPaths.RecentProjectsFile)
                ? JsonSerializer.Deserialize(File.ReadAllText(AppPaths.RecentProjectsFile),
                    CoreJson.Default.ListString) ?? []
                : [];
        }
        catch (Exception e)
        {
            Serilog.Log.Warning(e, "Recent projects list unreadable");
            return [];
        }
    }

    /// <summary>The recent folders, the first the most recent. The ones that
    /// are no longer there are not listed and are taken out of what is kept.</summary>
    public static IReadOnlyList<string> Load()
    {
        var stored = Stored();
        var existing = stored.Where(Directory.Exists).ToList();
        // The file is rewritten only when a folder has gone.
        if (existing.Count != stored.Count) Save(existing);
        return existing;
    }

    /// <summary>Makes <paramref name="projectDirectory"/> the most recent one,
    /// taking it out of where it was.</summary>
    public static void Add(string projectDirectory)
    {
        // Paths are compared ignoring case. Nine are kept to leave room: from ten others, nine
        // stay and the new one makes ten.
        var entries = Load()
            .Where(p => !string.Equals(p, projectDirectory, StringComparison.OrdinalIgnoreCase))
            .Take(MaxEntries - 1)
            .ToList();
        entries.Insert(0, projectDirectory);
        Save(entries);
    }

    private static void Save(List<string> entries)
    {
        try
        {
            AppPaths.EnsureCreated();
            File.WriteAllText(AppPaths.RecentProjectsFile,
                JsonSerializer.Serialize(entries, CoreJson.Default.ListString));
        }
        catch (Exception e)
        {
            // A failed write only loses the list, so it is logged and not thrown.
            Serilog.Log.Warning(e, "Recent projects list not written");
        }
    }
}
