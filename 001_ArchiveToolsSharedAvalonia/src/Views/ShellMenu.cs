using Avalonia.Controls;
using Avalonia.Interactivity;
using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Infrastructure;

namespace ArchiveTools.Shared.Views;

/// <summary>
/// The ☰ button at the ribbon's top right. Its menu holds the program's own items first, then what the
/// shared code offers: checking for updates, the old logs, and About.
/// </summary>
public sealed class ShellMenu : Button
{
    private readonly MenuItem _logs = new();

    public ShellMenu()
    {
        Content = "☰";
        Classes.Add("hamburger");
        ToolTip.SetTip(this, "Menu");
        Click += (_, _) => Open();
    }

    /// <summary>What the program does, in a sentence, for About.</summary>
    public string Description { get; set; } = "";

    /// <summary>The program's own items, shown first.</summary>
    public List<MenuItem> Own { get; } = [];

    /// <summary>What the menu says for the status line.</summary>
    public event Action<string>? Said;

    internal ContextMenu Open()
    {
        // The menu is built on the first open, not in the constructor, so items put in Own before
        // then are shown; items added after the first open never appear.
        ContextMenu ??= Menu();
        // Relabelled on every open, since log files can age into the old ones or be removed while
        // the program runs.
        ShowLogs();
        ContextMenu.Open(this);
        return ContextMenu;
    }

    // The menu, made once the program's own items are in: they first, then the shared ones.
    private ContextMenu Menu()
    {
        var updates = new MenuItem { Header = "Check for updates…" };
        updates.Click += OnCheckForUpdates;
        var about = new MenuItem { Header = "About" };
        about.Click += OnAbout;
        // _logs is the one shared item kept in a field, so ShowLogs can change its label and
        // enabled state on each open.
        _logs.Click += OnDeleteLogs;

        var menu = new ContextMenu();
        foreach (var item in Own) menu.Items.Add(item);
        if (Own.Count > 0) menu.Items.Add(new Separator());
        menu.Items.Add(updates);
        menu.Items.Add(_logs);
        menu.Items.Add(about);
        return menu;
    }

    // How much the logs before today's take, and whether there are any to delete.
    private void ShowLogs()
    {
        var old = AppLogs.OldFiles();
        _logs.Header = old.Count == 0 ? "No old logs" : $"Delete old logs ({AppLogs.Describe(old.Sum(f => f.Length))})";
        _logs.IsEnabled = old.Count > 0;
    }

    private async void OnCheckForUpdates(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window owner) await AppUpdates.CheckNowAsync(owner);
    }

    private void OnDeleteLogs(object? sender, RoutedEventArgs e)
    {
        // Measured before deleting, because the files are gone afterwards; this size is only shown
        // when nothing was skipped.
        var taken = AppLogs.Describe(AppLogs.OldFiles().Sum(f => f.Length));
        var (deleted, skipped) = AppLogs.DeleteOld();
        Said?.Invoke(skipped == 0
            ? $"Deleted {deleted} old log{(deleted == 1 ? "" : "s")}, {taken}."
            : $"Deleted {deleted} old log{(deleted == 1 ? "" : "s")}; {skipped} could not be deleted.");
        ShowLogs();
    }

    private async void OnAbout(object? sender, RoutedEventArgs e)
        => await MessageDialog.ShowAsync(TopLevel.GetTopLevel(this) as Window, "About",
            $"{Tool.Identity.DisplayName} {AppVersion.Current}", Description);
}
