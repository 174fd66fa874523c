/*
 * Checks an update service for a newer version of the tool, offers it to the user, downloads it
 * and then either runs the installer or replaces the running executable. OnStartupAsync first
 * reports the result of the last install, then runs a quiet check when automatic updates are on
 * and the last check is more than 24 hours old; CheckNowAsync is the user's manual check. Both
 * lead to OfferAsync, which downloads behind a progress dialog and, after the main window agrees
 * to close, hands over and shuts the app down. All calls share one cached client, which is rebuilt
 * when the channel or service URL changes, and each successful check saves its time to the
 * settings.
 */
using Avalonia.Controls;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Views;
using static ArchiveTools.Shared.Views.Themed;
using BRIRENEX.Updates.Client;

namespace ArchiveTools.Shared.Infrastructure;

/// <summary>
/// Checks for a new version and installs it, on a schedule and on demand.
/// </summary>
public static class AppUpdates
{
    /// <summary>
    /// Set by the host. When true, the client is built with the portable kind and updates replace
    /// the executable instead of running an installer. A client already cached is not rebuilt when
    /// this changes.
    /// </summary>
    public static bool Portable { get; set; }

    /// <summary>
    /// Portable and Windows can install an update, a packaged build on another operating system
    /// makes the user download it themselves.
    /// </summary>
    private static bool CanInstall => Portable || OperatingSystem.IsWindows();

    /// <summary>
    /// Passed as the client's Kind only when Portable is true; otherwise Kind is null.
    /// </summary>
    const string PortableKind = "portable";

    // The update service's address comes from a setting; a build with none set does not check.
    static string? ServiceUrl => Environment.GetEnvironmentVariable(Tool.Identity.UpdateProduct.ToUpperInvariant() + "_UPDATE_URL");

    static string DisplayName => Tool.Identity.DisplayName;

    /// <summary>
    /// Key id to key text, handed to every client built in ClientFor.
    /// </summary>
    static readonly Dictionary<string, string> PublicKeys = new()
    {
        ["2026-01"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEjyBAb+lNw+AzdzWv89jl5ATNx4mt1myLI1j/kTxpcxquzNbbKxaIV193CGe/StFZx1fJJ38Ng1IhPVZTrJrPcw==",
    };

    /// <summary>
    /// Cached client, with the channel and URL it was built for kept alongside so ClientFor can
    /// tell when to rebuild it.
    /// </summary>
    static UpdateClient? _client;
    static string? _clientChannel;
    static string? _clientUrl;

    /// <summary>
    /// The update client for this tool and the chosen channel.
    /// </summary>
    static UpdateClient? Client => ClientFor(Tool.Identity.UpdateProduct, Tool.Settings.UpdateChannel);

    /// <summary>
    /// The update client for a given product and channel.
    /// </summary>
    static UpdateClient? ClientFor(string product, string channel)
    {
        // An unset or empty variable gives null, which every caller takes to mean this build does
        // not check. For example, the product "archiver" reads ARCHIVER_UPDATE_URL.
        if (ServiceUrl is not { Length: > 0 } url) return null;
        // The channel is compared ignoring case, so "Beta" reuses a client built for "beta". The
        // URL is compared exactly, and the product is not compared.
        if (_client == null || !string.Equals(_clientChannel, channel, StringComparison.OrdinalIgnoreCase) || _clientUrl != url)
        {
            _client = new UpdateClient(new UpdateClientOptions
            {
                BaseUrl = url,
                Product = product,
                Channel = channel,
                PublicKeys = PublicKeys,
                StateDirectory = Path.Combine(AppPaths.Root, "updates"),
                Kind = Portable ? PortableKind : null,
            });
            _clientChannel = channel;
            _clientUrl = url;
        }
        return _client;
    }

    /// <summary>
    /// Reports the last install, and starts a check if one is due.
    /// </summary>
    public static async Task OnStartupAsync()
    {
        var client = Client;
        if (client == null) return;
        // The result is cleared before it is reported, so a failed install is shown once and not
        // at every start.
        if (client.GetLastInstallResult() is { } done)
        {
            client.ClearLastInstallResult();
            if (done.Succeeded) Log.Information("Updated to {Version}", done.Version);
            else if (done.Cancelled) Log.Information("The update to {Version} was cancelled", done.Version);
            else
            {
                Log.Warning("The update to {Version} failed with exit code {Code}; installer log: {LogPath}", done.Version, done.ExitCode, done.LogPath);
                await MessageDialog.ShowAsync(MainWindow, DisplayName, $"The update to {done.Version} did not install",
                    $"Windows Installer stopped with error {done.ExitCode}." + (done.LogPath == null ? "" : Environment.NewLine + Environment.NewLine + "Its log: "
 + done.LogPath));
            }
        }
        // For example, a last check 23 hours ago skips this. The call is awaited, and
        // QuietCheckAsync waits 10 seconds first, so startup finishes that much later when a check
        // is due.
        if (Tool.Settings.AutoUpdate && DateTime.UtcNow - Tool.Settings.LastUpdateCheck > TimeSpan.FromHours(24)) await QuietCheckAsync();
    }

    /// <summary>
    /// Checks now, and reports either way.
    /// </summary>
    public static async Task CheckNowAsync(Window owner)
    {
        var client = Client;
        if (client == null)
        {
            await MessageDialog.ShowAsync(owner, "Check for updates", "This build does not check for updates",
                "Only a build made by the installer script checks, once the update service is set up.");
            return;
        }
        UpdateCheckResult result;
        // Cancellation still propagates. Any other exception becomes a failed result carrying its
        // message, so it takes the same reporting path.
        try { result = await client.CheckAsync(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result = new UpdateCheckResult(UpdateCheckOutcome.Failed, null, ex.Message, client.ServiceUrl);
        }
        if (!result.Succeeded)
        {
            Log.Information("Update check failed: {Error}", result.Error);
            await MessageDialog.ShowAsync(owner, "Check for updates", "Could not check for updates", result.Error ?? "");
            return;
        }
        // Only a successful check records the time, so a failed one is retried at the next start.
        Checked();
        if (result.UpdateAvailable) await OfferAsync(owner, result);
        else await MessageDialog.ShowAsync(owner, "Check for updates",
            $"{DisplayName} {client.CurrentVersion} is the latest version", "");
    }

    static async Task QuietCheckAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(10));
        try
        {
            // Every failure here, thrown or returned, is logged at information level and never
            // shown to the user.
            var result = await Client!.CheckAsync();
            if (!result.Succeeded) { Log.Information("Update check failed: {Error}", result.Error); return; }
            Checked();
            // An update found while the main window is hidden or missing is not offered.
            if (result.UpdateAvailable && MainWindow is { IsVisible: true } owner) await OfferAsync(owner, result);
        }
        catch (Exception ex) { Log.Information(ex, "Update check failed"); }
    }

    static void Checked()
    {
        // Stored in UTC to match the comparison in OnStartupAsync, and saved at once.
        Tool.Settings.LastUpdateCheck = DateTime.UtcNow;
        Tool.SaveSettings();
    }

    static async Task OfferAsync(Window owner, UpdateCheckResult result)
    {
        var client = Client!;
        var latest = result.Latest!;
        // Placed ahead of the footer. On the OK-only path it is trimmed, because nothing follows
        // it there.
        var warning = result.Mandatory ? $"This update is required: this version is no longer supported.{Environment.NewLine}{Environment.NewLine}" : "";
        // Where it cannot install, the user only learns of the version, with a single OK button
        // and no download.
        if (!CanInstall)
        {
            await MessageDialog.AskAsync(owner, "Update available", $"{DisplayName} {latest.Version} is available",
                $"You have {client.CurrentVersion}.", "OK", null, null, false, notes: latest.NotesMarkdown,
                footer: warning.TrimEnd());
            return;
        }
        var answer = await MessageDialog.AskAsync(owner, "Update available", $"{DisplayName} {latest.Version} is available",
            $"You have {client.CurrentVersion}.", Portable ? "Update" : "Install", null, "Not now", false, notes: latest.NotesMarkdown,
            footer: warning + (Portable
                ? $"Updating closes {DisplayName} and starts the new version in its place."
                : $"Installing closes {DisplayName}. Windows asks for permission, and it starts again afterwards."));
        if (answer != Answer.Confirm) return;

        DownloadedUpdate? update = null;
        // Sizes are shown in MB of 1048576 bytes. For example, 5242880 of 10485760 bytes reads
        // "5.0 of 10.0 MB" with a fraction of 0.5 reported as 50.
        var dialog = ProgressDialog.Determinate(owner, "Downloading the update",
            async (progress, token) => update = await client.DownloadAsync(latest, new Progress<DownloadProgress>(p => progress.Report(
 new ProgressReport($"{p.BytesReceived / 1048576.0:0.0} of {p.TotalBytes / 1048576.0:0.0} MB", p.Fraction * 100))), token));
        await dialog.RunAsync();
        if (dialog.WasCancelled) return;
        // A finished download that produced no update counts as a failure, as does an error.
        if (dialog.Error != null || update == null)
        {
            Log.Warning(dialog.Error, "The update could not be downloaded");
            await MessageDialog.ShowAsync(owner, "Update", "The update could not be downloaded", dialog.Error?.Message ?? "");
            return;
        }
        if (Portable)
        {
            await ReplaceAndRestartAsync(owner, latest.Version, update);
            return;
        }
        // The installer runs only on Windows, and only after the main window has actually closed.
        if (!OperatingSystem.IsWindows() || !await CloseMainAsync()) return;
        Log.Information("Installing {Version} from {Path}", latest.Version, update.FilePath);
        client.LaunchInstaller(update, null);
        // Shuts down right after launching the installer, so the installer can replace the running
        // files.
        Themed.Shutdown();
    }

    /// <summary>
    /// Starts a helper that copies the new version over the one running and starts it, and closes.
    /// </summary>
    static async Task ReplaceAndRestartAsync(Window? owner, string version, DownloadedUpdate update)
    {
        var exe = Environment.ProcessPath!;
        // Checked before the window closes, so a user who cannot update keeps the app open with
        // their work.
        try { PortableUpdate.CheckWritable(exe); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "The update to {Version} cannot replace {Exe}", version, exe);
            await MessageDialog.ShowAsync(owner, "Update", $"{DisplayName} could not be replaced",
                exe + Environment.NewLine + Environment.NewLine + ex.Message);
            return;
        }
        if (!await CloseMainAsync()) return;
        try
        {
            Log.Information("Starting {Version} from {Path} to replace {Exe}", version, update.FilePath, exe);
            PortableUpdate.StartReplacing(update.FilePath, exe);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "The new version could not be started");
            // There is no owner here, because the main window has already closed.
            await MessageDialog.ShowAsync(null, DisplayName, $"{DisplayName} {version} did not start", ex.Message);
        }
        // Shuts down even when the new version failed to start.
        Themed.Shutdown();
    }

    /// <summary>
    /// Asks the main window to close, and reports whether it did. Its project may have changes to
    /// ask about first, which it decides when it closes.
    /// </summary>
    static async Task<bool> CloseMainAsync()
    {
        // With no main window, closing is treated as done.
        if (MainWindow is not { } main) return true;
        // The window decides about unsaved changes itself. A refusal stops the update before Close
        // is called.
        if (main is IAsksBeforeClosing ask && !await ask.MayCloseAsync()) return false;
        main.Close();
        // Close can still be cancelled by the window, so visibility afterwards tells whether it
        // really closed.
        return !main.IsVisible;
    }
}
