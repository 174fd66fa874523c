using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;

namespace ScanApp.Tests;

// The one headless session the window tests share, running the program's own App on its own UI thread, with the
// user's folders (settings, logs, cache, trash) in a folder of the tests'.
public static class Ui
{
    public static readonly string Home = Directory.CreateTempSubdirectory("scanapp-home").FullName;
    static readonly HeadlessUnitTestSession Session;

    static Ui()
    {
        // These are set before the session starts so the App puts its settings, logs and cache
        // under Home. The XDG variables take precedence over HOME.
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Path.Combine(Home, ".cache"));
        Session = HeadlessUnitTestSession.StartNew(typeof(Entry));
    }

    // Apart from Ui, whose initialiser waits for the session that calls this.
    static class Entry
    {
        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>
    /// Session.Dispatch wants a result, so 0 is returned. Window tests must run through this to be
    /// on the session's UI thread.
    /// </summary>
    public static Task Run(Func<Task> body) => Session.Dispatch(async () => { await body(); return 0; }, CancellationToken.None);

    // Lets the layout and the bindings catch up with what was just done.
    public static Task Settle() => Task.Delay(30);

    /// <summary>
    /// Raising ClickEvent runs the Click handlers without any pointer input.
    /// </summary>
    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    // The dialog a window opened over itself, once it is open.
    public static async Task<T> Owned<T>(Window owner) where T : Window
    {
        // Polls 200 times at 10 ms each, about two seconds, before giving up.
        for (int i = 0; i < 200; i++)
        {
            if (owner.OwnedWindows.OfType<T>().FirstOrDefault() is { IsVisible: true } found)
            {
                await Settle();
                return found;
            }
            await Task.Delay(10);
        }
        throw new TimeoutException($"No {typeof(T).Name} opened.");
    }
}
