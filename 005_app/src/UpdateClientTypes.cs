using BRIRENEX.Updates.Contracts;

namespace BRIRENEX.Updates.Client;

public sealed class UpdateClientOptions
{
    public required string BaseUrl { get; init; }
    public required string Product { get; init; }
    public string Component { get; init; } = "app";
    public string Channel { get; init; } = "stable";
    public Version? CurrentVersion { get; init; }
    public string? Os { get; init; }
    public string? Arch { get; init; }
    public string? Kind { get; init; }
    public required IReadOnlyDictionary<string, string> PublicKeys { get; init; }
    public required string StateDirectory { get; init; }
    public bool AllowInsecureHttp { get; init; }
    /// <summary>
    /// The timeout applies to each check request, not to downloads.
    /// </summary>
    public TimeSpan CheckTimeout { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// A value of 1 or less falls back after the first failure at a moved address.
    /// </summary>
    public int FallbackAfterFailures { get; init; } = 5;
    public TimeProvider TimeProvider { get; init; } = TimeProvider.System;
    public HttpMessageHandler? HttpHandler { get; init; }

    internal Version ResolveCurrentVersion() => CurrentVersion ?? System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>
    /// Every platform other than Windows and macOS is reported as "linux".
    /// </summary>
    internal string ResolveOs() => Os ?? (OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux");

    /// <summary>
    /// Architectures other than X86 and Arm64 are reported as "x64".
    /// </summary>
    internal string ResolveArch() => Arch ?? (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture switch
    {
        System.Runtime.InteropServices.Architecture.X86 => "x86",
        System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
        _ => "x64",
    });
}

public enum UpdateCheckOutcome
{
    UpToDate,
    UpdateAvailable,
    // The server could not be reached or returned something we could not use.
    // Callers should treat this as "unknown", never as "no update".
    Failed,
}

public sealed record UpdateCheckResult(UpdateCheckOutcome Outcome, UpdateCheckPayload? Answer, string? Error, string ServiceUrl)
{
    public bool Succeeded => Outcome != UpdateCheckOutcome.Failed;
    public bool UpdateAvailable => Outcome == UpdateCheckOutcome.UpdateAvailable;
    /// <summary>
    /// Answer is non-null whenever the outcome is not Failed, so this access cannot hit null.
    /// </summary>
    public bool Mandatory => UpdateAvailable && Answer!.Mandatory;
    public ReleaseInfo? Latest => UpdateAvailable ? Answer!.Latest : null;

    internal static UpdateCheckResult Fail(string serviceUrl, string error) => new(UpdateCheckOutcome.Failed, null, error, serviceUrl);
}

public sealed record DownloadProgress(long BytesReceived, long TotalBytes)
{
    /// <summary>
    /// Fraction is 0 when the total is unknown or zero. It can pass 1: 150 bytes of an announced
    /// 100 gives 1.5.
    /// </summary>
    public double Fraction => TotalBytes > 0 ? (double)BytesReceived / TotalBytes : 0;
}

public sealed record DownloadedUpdate(string FilePath, ReleaseInfo Release);

public sealed record InstallResult(string Version, int ExitCode, DateTimeOffset FinishedAt, string? LogPath)
{
    public bool Succeeded => ExitCode is 0 or 3010;
    // 3010 = success, reboot required. The caller decides when to reboot; a
    // server update must not surprise its operator.
    public bool RestartRequired => ExitCode == 3010;
    // 1223 and 1602 mean "the user backed out", which is not a failure and
    // should not be reported as one; 1625 (forbidden by system policy) is one.
    public bool Cancelled => ExitCode is 1223 or 1602;
}

public enum MsiUiLevel
{
    Full,        // show the installer's own UI, cancel button and all
    Basic,       // progress bar only, for installs a user kicked off
    BasicNoCancel,
    Silent,      // /qn. For a service installing itself at boot, nobody is watching.
}

public sealed class UpdateException(string message, Exception? inner = null) : Exception(message, inner);

public sealed class DownloadException(string message) : Exception(message);

/// <summary>The client's own reading of version strings: three parts (four when the fourth is set).</summary>
internal static class AppVersion
{
    public static string Normalize(Version version)
        => version.Revision > 0
            ? $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}.{version.Revision}"
            : $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";

    public static bool TryParse(string? text, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        // A leading v is accepted, so "v1.4" reads as 1.4.0.0.
        if (!Version.TryParse(text?.Trim().TrimStart('v', 'V'), out var read)) return false;
        // Missing parts become 0, so 1.4 and 1.4.0 compare equal.
        version = new Version(read.Major, read.Minor, Math.Max(read.Build, 0), Math.Max(read.Revision, 0));
        return true;
    }

    public static Version Parse(string text)
        => TryParse(text, out var version) ? version : throw new FormatException($"'{text}' is not a version.");
}
