/*
 * Starts the scan program. Initialize adds the house theme. Once the framework is ready, the
 * program registers itself as a tool, makes its folders, opens a log file that rolls daily, loads
 * and applies its settings, and only then marks itself started. On a desktop lifetime it shows the
 * main window, checks for updates once that window opens, and flushes the log when the program
 * exits.
 */
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Theme;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using ScanApp.Infrastructure;
using Serilog;

namespace ScanApp;

/// <summary>The program: its theme, its settings, its log, and its main window.</summary>
public sealed class App : Application
{
    /// <summary>
    /// This holds defaults until the settings are loaded, and is then replaced by the loaded
    /// instance.
    /// </summary>
    public static AppSettings Settings { get; private set; } = new();

    /// <summary>Whether the program itself started; windows built without it, as in tests, write no settings.</summary>
    public static bool Started { get; private set; }

    /// <summary>The windows' icon. Missing art: none.</summary>
    public static WindowIcon? Icon => null;

    public static void SaveSettings()
    {
        // Before Started is set, saving does nothing, so defaults can never overwrite the settings
        // file.
        if (Started) SettingsStore.Save(Settings, SettingsJson.Default.AppSettings);
    }

    public override void Initialize() => Styles.Add(new HouseTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        // The lambda reads Settings each time it is called, so it sees the loaded instance that
        // replaces the default a few steps later.
        Tool.Register(new ToolIdentity("ScanApp", "ScanApp", "ScanApp", "ScanApp"), () => Settings, SaveSettings);
        AppPaths.EnsureCreated();
        Log.Logger = new LoggerConfiguration().WriteTo.File(AppLogs.RollingFile, rollingInterval: RollingInterval.Day).CreateLogger();
        Settings = SettingsStore.Load(SettingsJson.Default.AppSettings);
        ColorSchemes.Apply(Settings.ColorScheme);
        // This is set only after loading, so no save can happen while Settings still holds
        // defaults.
        Started = true;
        Log.Information("ScanApp {Version} started", AppVersion.Current);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var main = new MainWindow();
            main.Opened += async (_, _) => await AppUpdates.OnStartupAsync();
            desktop.MainWindow = main;
            // Flushing on exit writes out log events still buffered for the file.
            desktop.Exit += (_, _) => Log.CloseAndFlush();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
