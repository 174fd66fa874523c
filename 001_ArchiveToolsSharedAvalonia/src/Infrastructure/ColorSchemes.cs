using Avalonia.Styling;

namespace ArchiveTools.Shared.Infrastructure;

/// <summary>
/// The colour scheme shared by the tools.
/// </summary>
public static class ColorSchemes
{
    public static ColorScheme Current { get; private set; }

    /// <summary>
    /// Makes a colour scheme the one in use.
    /// </summary>
    public static void Apply(ColorScheme scheme)
    {
        Current = scheme;
        // Without a running Avalonia application, only Current is set; any scheme except Dark
        // selects the light variant.
        if (Avalonia.Application.Current is { } app)
            app.RequestedThemeVariant = scheme == ColorScheme.Dark ? ThemeVariant.Dark : ThemeVariant.Light;
    }
}
