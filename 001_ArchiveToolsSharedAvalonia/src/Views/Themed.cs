using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace ArchiveTools.Shared.Views;

/// Live theme bindings: a property bound to a resource key follows the resource
/// whenever it resolves to a different value.
public static class Themed
{
    public static T Use<T>(this T control, AvaloniaProperty property, string key) where T : Control
    {
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }

    /// <summary>
    /// Null when there is no application or its lifetime is not classic desktop; Shutdown then does
    /// nothing.
    /// </summary>
    public static Window? MainWindow =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    public static void Shutdown() =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
}
