using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Theme;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;

namespace ScanApp.Tests;

// The one headless session the window tests share, on its own UI thread.
public static class Ui
{
    static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(Ui));

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static Task Run(Func<Task> body) => Session.Dispatch(async () => { await body(); return 0; }, CancellationToken.None);

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    // The dialog a window opened over itself, once it is open.
    public static async Task<T> Owned<T>(Window owner) where T : Window
    {
        for (int i = 0; i < 200; i++)
        {
            if (owner.OwnedWindows.OfType<T>().FirstOrDefault() is { } found) return found;
            await Task.Delay(10);
        }
        throw new TimeoutException($"No {typeof(T).Name} opened.");
    }

    public sealed class TestApp : Application
    {
        public override void Initialize() => Styles.Add(new HouseTheme());
    }
}

// Settings for the shared code while no program has registered its own.
public sealed class TestSettings : IToolSettings
{
    public ColorScheme ColorScheme { get; set; }
    public bool AutoUpdate { get; set; }
    public string UpdateChannel { get; set; } = "stable";
    public DateTime LastUpdateCheck { get; set; }

    public static TestSettings Register()
    {
        var settings = new TestSettings();
        Tool.Register(new ToolIdentity("ScanAppTests", "ScanApp", "ScanApp", "ScanApp"), () => settings, () => { });
        return settings;
    }
}
