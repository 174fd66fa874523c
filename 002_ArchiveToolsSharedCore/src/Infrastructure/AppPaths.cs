namespace ArchiveTools.Shared.Infrastructure;

/// <summary>Locations: normally under the local application data folder, in portable mode
/// all next to the exe. <see cref="UsePortable"/> switches to portable mode.</summary>
public static class AppPaths
{
    private static string? _portableRoot;

    /// <summary>
    /// DoNotVerify returns the folder path even when it does not exist yet; EnsureCreated makes it.
    /// </summary>
    public static string Root => _portableRoot
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), Tool.Identity.ProductName);

    public static bool IsPortable => _portableRoot is not null;

    /// <summary>
    /// Paths are computed on every read, so a path taken before this call still points at the
    /// per-user location. ProcessPath can be null, hence the base directory fallback.
    /// </summary>
    public static void UsePortable(string folderName) =>
        _portableRoot = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory, folderName);

    /// <summary>The settings: on Linux in the configuration folder, elsewhere under <see cref="Root"/>.</summary>
    public static string SettingsDirectory => OnLinux
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), Tool.Identity.ProductName)
        : Root;

    public static string LogDirectory => Path.Combine(Root, "logs");

    /// <summary>The cache: on Linux in the XDG cache folder, elsewhere under <see cref="Root"/>.</summary>
    public static string CacheDirectory => OnLinux
        ? Path.Combine(XdgCacheHome, Tool.Identity.ProductName)
        : Path.Combine(Root, "cache");

    public static string SettingsFile => Path.Combine(SettingsDirectory, "settings.json");
    public static string RecentProjectsFile => Path.Combine(SettingsDirectory, "recent.json");
    /// <summary>The last placement of the window.</summary>
    public static string WindowPlacementFile => Path.Combine(SettingsDirectory, "window.json");

    /// <summary>
    /// Root is created on Linux too, where settings and cache lie elsewhere, because the logs
    /// always stay under it.
    /// </summary>
    public static void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(SettingsDirectory);
        Directory.CreateDirectory(LogDirectory);
        Directory.CreateDirectory(CacheDirectory);
    }

    /// <summary>In portable mode everything stays next to the exe, on Linux too.</summary>
    private static bool OnLinux => _portableRoot is null && OperatingSystem.IsLinux();

    /// <summary>
    /// An unset, empty or relative XDG_CACHE_HOME is ignored and ~/.cache is used instead.
    /// </summary>
    private static string XdgCacheHome =>
        Environment.GetEnvironmentVariable("XDG_CACHE_HOME") is { } cache && Path.IsPathRooted(cache)
        ? cache
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), ".cache");
}
