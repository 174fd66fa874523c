namespace ArchiveTools.Shared.Infrastructure;

/// <summary>The running program, as it registers itself at its start: who it is, its settings, and how they are saved.</summary>
public static class Tool
{
    private static ToolIdentity? _identity;
    private static Func<IToolSettings>? _settings;
    private static Action? _save;

    public static ToolIdentity Identity => _identity ?? throw new InvalidOperationException("No program has registered itself.");

    /// <summary>
    /// The delegate is called on every read, so a program that replaces its settings object is
    /// seen. A null result throws just like not registering.
    /// </summary>
    public static IToolSettings Settings => _settings?.Invoke() ?? throw new InvalidOperationException("No program has registered itself.");

    /// <summary>
    /// Registering again replaces all three.
    /// </summary>
    public static void Register(ToolIdentity identity, Func<IToolSettings> settings, Action save)
    {
        _identity = identity;
        _settings = settings;
        _save = save;
    }

    /// <summary>
    /// Before Register this does nothing, while Identity and Settings throw.
    /// </summary>
    public static void SaveSettings() => _save?.Invoke();
}

/// <summary>The names a program goes by: its folders, its window titles, its logs and its updates.</summary>
public sealed record ToolIdentity(string ProductName, string DisplayName, string LogPrefix, string UpdateProduct);

/// <summary>What the shared code reads and writes of a program's settings.</summary>
public interface IToolSettings
{
    ColorScheme ColorScheme { get; set; }
    bool AutoUpdate { get; set; }
    string UpdateChannel { get; set; }
    DateTime LastUpdateCheck { get; set; }
}

/// <summary>
/// Through SettingsStore.Options this is written by name. A renamed member makes the file fail to
/// read, and Load then returns all defaults.
/// </summary>
public enum ColorScheme
{
    Light,
    Dark,
}
