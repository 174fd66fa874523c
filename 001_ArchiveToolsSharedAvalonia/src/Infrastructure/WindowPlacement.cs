using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Serilog;

namespace ArchiveTools.Shared.Infrastructure;

/// <summary>
/// Remembers the window's size and position between runs, in a file of its own. A failed read or write
/// just means the next run opens in the default position — it is logged, nothing more.
/// </summary>
public static partial class WindowPlacement
{
    public static void Restore(Window window)
    {
        // Tracking starts before the file is read, so placement is remembered even when there is
        // no file or the read fails.
        Follow(window);

        try
        {
            if (!File.Exists(AppPaths.WindowPlacementFile)) return;

            var placed = JsonSerializer.Deserialize(
                File.ReadAllText(AppPaths.WindowPlacementFile), PlacementJson.Default.Placement);
            // Zero or negative sizes in the file are ignored and leave the default placement.
            if (placed is null || placed.Width <= 0 || placed.Height <= 0) return;

            var saved = new PixelRect(placed.Left, placed.Top, placed.Width, placed.Height);
            var screens = window.Screens.All;
            // With no primary screen the first one is used; with no screens at all, the default
            // placement stays.
            var primary = window.Screens.Primary ?? screens.FirstOrDefault();
            if (primary is null) return;

            // Fit it onto whichever of the current screens it overlaps most, so switching from laptop
            // to docked (or unplugging a monitor) pulls it back on.
            var (actual, screen) = Fit(saved, screens.Select(s => s.WorkingArea).ToList(),
                screens.ToList().IndexOf(primary));
            // The saved size is in physical pixels and Width/Height are in device-independent
            // ones: 1500 px at scaling 1.5 gives Width 1000.
            var scaling = screens[screen].Scaling;

            // Assigning WindowState first and Position/Size afterwards leaves the window in the default
            // position but at the remembered size — so it has to land where it was, then maximise.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Position = actual.Position;
            window.Width = actual.Width / scaling;
            window.Height = actual.Height / scaling;
            if (placed.Maximized) window.WindowState = WindowState.Maximized;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Window placement could not be restored");
        }
    }

    public static void Save(Window window)
    {
        try
        {
            Remember(window);
            // Saving a maximised window writes the last normal bounds with Maximized set. A window
            // never shown in the normal state has width 0, and nothing is written.
            if (!Kept.TryGetValue(window, out var remembered) || remembered.Size.Width <= 0) return;

            AppPaths.EnsureCreated();
            var placed = new Placement(
                remembered.Position.X, remembered.Position.Y,
                remembered.Size.Width, remembered.Size.Height,
                Maximized: window.WindowState == WindowState.Maximized);
            File.WriteAllText(AppPaths.WindowPlacementFile, JsonSerializer.Serialize(placed, PlacementJson.Default.Placement));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Window placement could not be saved");
        }
    }

    /// <summary>
    /// Weak keys let a closed window and its record be collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Normal> Kept = [];

    private sealed class Normal
    {
        public PixelPoint Position;
        public PixelSize Size;
    }

    private sealed record Placement(int Left, int Top, int Width, int Height, bool Maximized);

    private static void Follow(Window window)
    {
        if (Kept.TryGetValue(window, out _)) return;
        Kept.Add(window, new Normal());

        window.PositionChanged += (_, _) => Remember(window);
        window.PropertyChanged += (_, e) =>
        {
            if (e.Property == TopLevel.ClientSizeProperty || e.Property == Window.WindowStateProperty)
                Remember(window);
        };
    }

    private static void Remember(Window window)
    {
        // Only normal, visible bounds are kept, so un-maximising after a restore returns to them.
        if (window.WindowState != WindowState.Normal || !window.IsVisible) return;
        if (!Kept.TryGetValue(window, out var remembered)) return;

        // Position is in physical pixels; the client size comes in device-independent ones.
        var scaling = window.DesktopScaling;
        remembered.Position = window.Position;
        // 1000×700 at scaling 1.25 becomes 1250×875 px.
        remembered.Size = PixelSize.FromSize(window.ClientSize, scaling);
    }

    /// <summary>
    /// Settles a saved placement onto the screens that exist now. Whichever screen it overlaps most —
    /// a half-visible window still counts — keeps it; if none of them overlap at all (unplugged, or the
    /// layout changed since), it comes onto the primary. Either way it is shrunk and clamped to fit the
    /// screen's working area: a window that can't be seen is no use.
    /// </summary>
    internal static (PixelRect Bounds, int Screen) Fit(PixelRect saved, IReadOnlyList<PixelRect> areas, int primary)
    {
        var screen = primary;
        // Only a positive overlap replaces the primary. On a tie the earlier screen wins. areas
        // must be non-empty and primary a valid index.
        long best = 0;
        for (var i = 0; i < areas.Count; i++)
        {
            var overlap = Overlap(areas[i], saved);
            if (overlap > best) { best = overlap; screen = i; }
        }

        var area = areas[screen];
        // Saved at x=3000 and 2000 wide on an area spanning 0–1920: the width becomes 1920 and x
        // is clamped to 0.
        var width = Math.Min(saved.Width, area.Width);
        var height = Math.Min(saved.Height, area.Height);
        var x = Math.Clamp(saved.X, area.X, area.Right - width);
        var y = Math.Clamp(saved.Y, area.Y, area.Bottom - height);
        return (new PixelRect(x, y, width, height), screen);
    }

    private static long Overlap(PixelRect a, PixelRect b)
    {
        var shared = a.Intersect(b);
        // Long, so a large area cannot overflow int. Rectangles that don't touch give 0.
        return (long)shared.Width * shared.Height;
    }

    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(Placement))]
    private sealed partial class PlacementJson : JsonSerializerContext;
}
