using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using Serilog;

namespace ArchiveTools.Shared.Scanning;

/// <summary>
/// Profiles of a scanner's empty glass: scans of the blank bed, kept per scanner and named per lid or by the user.
/// </summary>
public static class EmptyGlass
{
    /// <summary>The resolution profiles are scanned at, and the one a scanner without a listed flatbed resolution falls back to.</summary>
    public const int Dpi = 150;

    /// <summary>The profiles' folder: beside the program in a portable copy, under the local application data otherwise.</summary>
    public static string ProfileFolder =>
        AppPaths.IsPortable
            ? Path.Combine(AppPaths.Root, "glass")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                "SOLVONIA Archive Tools", "glass");

    /// <summary>
    /// Moves the profiles of an older folder into the folder above, and merges its scanner names into the ones kept here. What cannot be moved stays where it is.
    /// </summary>
    public static void MoveIn(string oldFolder)
    {
        // Full paths are compared without a trailing backslash and ignoring case, so an old folder
        // that is this folder is left alone.
        if (!Directory.Exists(oldFolder)
            || string.Equals(Path.GetFullPath(oldFolder).TrimEnd('\\'), Path.GetFullPath(ProfileFolder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Directory.CreateDirectory(ProfileFolder);
        // The names file is merged after the profiles, not moved with them.
        var oldNames = Path.Combine(oldFolder, Path.GetFileName(NamesFile));
        foreach (var old in Directory.EnumerateFiles(oldFolder))
        {
            if (string.Equals(old, oldNames, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var copy = Path.Combine(ProfileFolder, Path.GetFileName(old));
            try
            {
                // A profile already here wins; the old one stays in the old folder.
                if (File.Exists(copy))
                {
                    continue;
                }

                File.Move(old, copy);
                Log.Information("Glass profile {Path} moved into {Folder}", old, ProfileFolder);
            }
            catch (Exception error)
            {
                Log.Warning(error, "Glass profile {Path} could not be moved into {Folder}", old, ProfileFolder);
            }
        }

        try
        {
            if (File.Exists(oldNames))
            {
                var names = Names();
                foreach (var stored in JsonSerializer.Deserialize(File.ReadAllText(oldNames), CoreJson.Default.DictionaryStringString)
                    ?? [])
                {
                    var (id, name) = stored;

                    // Names already kept here win over the old ones.
                    names.TryAdd(id, name);
                }

                WriteNames(names);
                // The old names file is deleted only after the merged names are written.
                File.Delete(oldNames);
            }

            // The old folder goes only when empty, so anything that could not be moved keeps it.
            if (!Directory.EnumerateFileSystemEntries(oldFolder).Any())
            {
                Directory.Delete(oldFolder);
            }
        }
        catch (Exception error)
        {
            Log.Warning(error, "The glass profiles' scanner names in {Folder} could not be moved", oldFolder);
        }
    }

    /// <summary>The profile for a scanner's lid, if one has been scanned; null otherwise.</summary>
    public static string? Profile(string scannerId, Lid lid) =>
        scannerId.Length == 0 ? null : Existing(ProfileFolder, ProfileName(scannerId, LidName(lid)));

    /// <summary>
    /// The paths of every profile of a scanner, in the order of <see cref="List(string)"/>.
    /// </summary>
    public static IReadOnlyList<string> Profiles(string scannerId) =>
        [.. List(scannerId).Select(p => p.Path)];

    /// <summary>
    /// Every one of a scanner's profiles, named for the user: the open lid first, then the closed lid, then the rest by when they were scanned.
    /// </summary>
    public static IReadOnlyList<GlassProfile> List(string scannerId)
    {
        // The open lid sorts first and the closed lid second; the rest follow by their files'
        // write times.
        int Order(GlassProfile p) => p.Name == Shown(LidName(Lid.Open)) ? 0 : p.Name == Shown(LidName(Lid.Closed)) ? 1 : 2;

        if (scannerId.Length == 0 || !Directory.Exists(ProfileFolder))
        {
            return [];
        }

        // The trailing space keeps one ID that begins another, such as "ab" and "abc", from taking
        // its files.
        var prefix = SafeId(scannerId) + " ";
        List<GlassProfile> all = [];
        foreach (var path in Directory.EnumerateFiles(ProfileFolder))
        {
            var baseName = Path.GetFileNameWithoutExtension(path);
            if (baseName.StartsWith(prefix, StringComparison.Ordinal) && Originals.IsImage(path))
            {
                all.Add(new GlassProfile(path, Shown(baseName[prefix.Length..]), File.GetLastWriteTime(path)));
            }
        }

        List<GlassProfile> named = [];
        named.AddRange(all.OrderBy(Order).ThenBy(p => p.Scanned));
        return named;
    }

    /// <summary>Whether a scanner has both lid profiles.</summary>
    public static bool HasProfiles(string scannerId) => Profile(scannerId, Lid.Open) is not null && Profile(scannerId, Lid.Closed) is not null;

    /// <summary>The profile chosen for each picture, remembered with the identity of the files it was chosen from.</summary>
    private static readonly ConcurrentDictionary<string, (string Key, string Chosen)> Chosen = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The lid reading of each profile, remembered until the profile is saved again or removed.</summary>
    private static readonly ConcurrentDictionary<string, Bgr> Lids = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Files a profile under its lid's name, replacing one it had by that name, and remembers the scanner's name.</summary>
    public static string? SaveProfile(ScannerInfo scanner, Lid lid, ScannedPicture picture) => SaveProfile(scanner, LidName(lid), picture);

    /// <summary>
    /// Files a profile under a chosen name, replacing one it had by that name, and remembers the scanner's name beside the files.
    /// </summary>
    public static string? SaveProfile(ScannerInfo scanner, string name, ScannedPicture picture)
    {
        var saved = Save(ProfileFolder, ProfileName(scanner.Id, name.Trim()), picture);
        // The file has changed, so its remembered lid reading no longer holds.
        Lids.TryRemove(saved, out _);
        KeepName(scanner);
        return saved;
    }

    /// <summary>Replaces everything a scanner's profiles are, with the two profiles it just scanned.</summary>
    public static void StartOver(ScannerInfo scanner, ScannedPicture open, ScannedPicture closed)
    {
        string[] kept = [SaveProfile(scanner, Lid.Open, open)!, SaveProfile(scanner, Lid.Closed, closed)!];
        // Every other profile of the scanner goes, the ones named by the user as well.
        foreach (var stale in List(scanner.Id).Where(p => !kept.Contains(p.Path, StringComparer.OrdinalIgnoreCase)))
        {
            Remove(stale.Path);
        }
    }

    /// <summary>Deletes a profile, and its remembered reading.</summary>
    public static void Remove(string path)
    {
        // Only files inside the profiles folder are deleted; the separator keeps a sibling folder
        // sharing the name's beginning from passing.
        if (!Path.GetFullPath(path).StartsWith(Path.GetFullPath(ProfileFolder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        File.Delete(path);
        Lids.TryRemove(path, out _);
    }

    /// <summary>The reason a profile cannot be called what was given, or null when it can: the name becomes part of a file's name, and no two of a scanner's profiles may share one.</summary>
    public static string? NameRefused(string scannerId, string name)
    {
        name = name.Trim();
        if (name.Length == 0)
        {
            return "Give the background a name.";
        }

        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.EndsWith('.'))
        {
            return "A name cannot hold \\ / : * ? \" < > | or end with a full stop.";
        }

        // Compared as shown and ignoring case, so "lid open" clashes with "Lid open".
        if (List(scannerId).Any(p => string.Equals(p.Name, Shown(name), StringComparison.OrdinalIgnoreCase)))
        {
            return $"This scanner has a profile called {Shown(name)} already: give another name.";
        }

        return null;
    }

    /// <summary>The next of "Background 1", "Background 2", and so on, that nothing here has taken yet.</summary>
    public static string SuggestedName(string scannerId)
    {
        // With two profiles, the first name tried is "Background 3".
        var n = List(scannerId).Count + 1;
        while (NameRefused(scannerId, $"Background {n}") is not null)
        {
            n++;
        }

        return $"Background {n}";
    }

    /// <summary>Every scanner that has profiles, by its ID, to the name it had.</summary>
    public static IReadOnlyDictionary<string, string> Scanners() =>
        Names().Where(n => List(n.Key).Count > 0).ToDictionary(n => n.Key, n => n.Value);

    /// <summary>Where the scanners' names are kept, in the profiles folder.</summary>
    private static string NamesFile => Path.Combine(ProfileFolder, "scanners.json");

    /// <summary>The remembered names, by scanner ID; an empty map where nothing has been remembered yet, or could not be read.</summary>
    private static Dictionary<string, string> Names()
    {
        try
        {
            if (File.Exists(NamesFile))
            {
                return JsonSerializer.Deserialize(File.ReadAllText(NamesFile), CoreJson.Default.DictionaryStringString) ?? [];
            }
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "The glass profiles' scanner names could not be read");
        }

        return [];
    }

    /// <summary>Remembers a scanner's name, over whatever it had: a scanner whose name has not changed costs nothing.</summary>
    private static void KeepName(ScannerInfo scanner)
    {
        var names = Names();
        if (names.TryGetValue(scanner.Id, out var name) && name == scanner.Name)
        {
            return;
        }

        names[scanner.Id] = scanner.Name;
        WriteNames(names);
    }

    /// <summary>Rewrites the names file through a temporary file.</summary>
    private static void WriteNames(Dictionary<string, string> names)
    {
        // Written to a temporary file and moved over, so the names file is never read half
        // written.
        var temporary = NamesFile + ".new";
        File.WriteAllText(temporary, JsonSerializer.Serialize(names, CoreJsonIndented.Default.DictionaryStringString));
        File.Move(temporary, NamesFile, overwrite: true);
    }

    /// <summary>A profile's name as shown to the user: a lid's name starts with a capital.</summary>
    private static string Shown(string name) => name.StartsWith("lid ", StringComparison.Ordinal) ? "L" + name[1..] : name;

    /// <summary>A lid's profile name.</summary>
    private static string LidName(Lid lid) => lid == Lid.Open ? "lid open" : "lid closed";

    /// <summary>The profile whose lid reading is nearest to the picture's; with fewer than two profiles, the only one or null.</summary>
    public static string? For(string picture, string scannerId, Func<string, bool, Bgr> lidOf)
    {
        var profiles = Profiles(scannerId);
        // No profile gives null and one gives that one, without any lid reading being taken.
        if (profiles.Count < 2)
        {
            return profiles.FirstOrDefault();
        }

        // The choice is only as fresh as the files it read: the identity moves whenever a profile or the picture does.
        var identity = $"{picture}|{File.GetLastWriteTimeUtc(picture):O}|{string.Join("|", profiles.Select(p => File.GetLastWriteTimeUtc(p).ToString("O")))}";
        if (Chosen.TryGetValue(picture, out var remembered) && remembered.Key == identity)
        {
            return remembered.Chosen;
        }

        var lid = lidOf(picture, false);
        // The picture is read with false and each profile with true; a profile's reading is kept
        // until it is saved again or removed. On a tie the earlier profile in List's order wins.
        var chosen = profiles.MinBy(p => Distance(lid, Lids.GetOrAdd(p, path => lidOf(path, true))))!;
        Chosen[picture] = (identity, chosen);
        return chosen;
    }

    /// <summary>How far apart two lid readings are, by their most different channel.</summary>
    private static int Distance(Bgr a, Bgr b) => Math.Max(Math.Abs(a.R - b.R), Math.Max(Math.Abs(a.G - b.G), Math.Abs(a.B - b.B)));

    /// <summary>A whole-bed scan of a scanner's flatbed, at the lowest listed resolution of at least <see cref="Dpi"/>, in colour where it can and as PNG where it can.</summary>
    public static async Task<ScannedPicture> ScanAsync(IScanDriver driver, string scannerId, IProgress<ScanProgress>? progress, CancellationToken cancel)
    {
        var flatbed = (await driver.AbilitiesAsync(scannerId))?.Flatbed ?? throw new InvalidOperationException("The scanner has no flatbed.");
        // Resolutions of 100, 200 and 300 give 200; resolutions of 75 and 100 give the highest,
        // 100; none listed gives Dpi.
        var dpi = flatbed.Resolutions.Where(d => d >= Dpi).DefaultIfEmpty(flatbed.Resolutions.DefaultIfEmpty(Dpi).Max()).Min();
        var colour = flatbed.Colour ? ScanColour.Colour : ScanColour.Grey;
        var format = flatbed.Formats.Contains(ScanFormat.Png) ? ScanFormat.Png : ScanFormat.Tiff;
        return await driver.ScanBedAsync(scannerId, new(dpi, colour, format), null, progress, cancel);
    }

    /// <summary>A profile's file-name base: the scanner's safe ID, a space, and the profile's name.</summary>
    private static string ProfileName(string scannerId, string name) => SafeId(scannerId) + " " + name;

    /// <summary>A scanner's ID with the characters a file name cannot hold replaced.</summary>
    private static string SafeId(string scannerId)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new(scannerId.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>An existing profile by its base name, under whatever image format it was saved in.</summary>
    private static string? Existing(string folder, string name) =>
        !Directory.Exists(folder)
            ? null
            : Directory.EnumerateFiles(folder, name + ".*").FirstOrDefault(p => Path.GetFileNameWithoutExtension(p) == name && Originals.IsImage(p));

    /// <summary>Writes a profile under a base name, in the picture's own format, replacing one that was saved under another extension.</summary>
    private static string Save(string folder, string name, ScannedPicture picture)
    {
        Directory.CreateDirectory(folder);
        var destination = Path.Combine(folder, name + picture.Extension);
        var temporary = destination + ".new";
        // The new bytes are written in full before the old profile is touched, so a failed write
        // leaves the old one in place.
        File.WriteAllBytes(temporary, picture.Data);
        if (Existing(folder, name) is { } old)
        {
            // An old profile under another extension goes; one under the same extension is
            // overwritten by the move.
            File.Delete(old);
        }

        File.Move(temporary, destination, overwrite: true);
        return destination;
    }
}

/// <summary>One of a scanner's profiles: its file, its name as shown to the user, and when it was scanned.</summary>
public sealed record GlassProfile(string Path, string Name, DateTime Scanned);
