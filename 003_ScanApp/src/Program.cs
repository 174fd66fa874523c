/*
 * Starts the Avalonia desktop app with App and platform detection, sends Avalonia warnings to
 * trace output, and returns the exit code.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Logging;

namespace ScanApp;

public static class Program
{
    [STAThread]
    public static int Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace(LogEventLevel.Warning);
}
