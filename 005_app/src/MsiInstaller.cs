using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;

namespace BRIRENEX.Updates.Client;

/// <summary>
/// This is a record, so callers fill unset values with `with` and leave the caller's instance
/// unchanged.
/// </summary>
public sealed record MsiInstallOptions
{
    /// <summary><c>/qb</c> = einfaches Fortschrittsfenster.</summary>
    public MsiUiLevel UiLevel { get; init; } = MsiUiLevel.Basic;
    /// <summary>Die Anwendung danach wieder starten.</summary>
    public bool Relaunch { get; init; } = true;
    /// <summary>Was neu starten wird; standardmäßig die laufende Anwendung selbst.</summary>
    public string? RelaunchPath { get; init; }
    public string? RelaunchArguments { get; init; }
    /// <summary>Auf dieses Prozess-Ende warten, bevor installiert wird — sonst sind die Dateien der Anwendung noch in Gebrauch.</summary>
    public int? WaitForProcessId { get; init; }
    /// <summary>MSI-Protokoll; ohne würde ein Ablehnen des Pakets ohne Spur bleiben.</summary>
    public string? LogPath { get; init; }
    /// <summary>Die Anwendung kommt nach der Installation vielleicht nicht mehr selbst zurück — dann sagt die hier, was gelaufen ist.</summary>
    public string? ResultPath { get; init; }
    /// <summary>Wird ins Ergebnis geschrieben, damit nach einem Neustart zu erkennen ist, <i>welches</i> Paket es war.</summary>
    public string? Version { get; init; }
    /// <summary>Nur fürs Testen; im Betrieb immer <c>msiexec.exe</c> aus dem System.</summary>
    internal string MsiexecPath { get; init; } = "msiexec.exe";
}

/// <summary>
/// Startet die Installation <b>losgelöst</b>, von einem Hilfsprozess.
/// <para>
/// Das ist der eigentliche Punkt: Die Anwendung, die das Update auslöst, wird von MSI ersetzt —
/// solange sie läuft, sind ihre Dateien in Gebrauch. Hier startet die Anwendung nur einen
/// unabhängigen Hilfsprozess und kehrt sofort zurück.
/// </para>
/// <para>
/// Der Hilfsprozess wartet, bis die Anwendung weg ist, spielt das Paket mit Fortschrittsfenster
/// ein und schreibt danach, was herauskam. Weil genau das überlebt, kann die Anwendung beim
/// nächsten Start von selbst erzählen, wie das Update ausgegangen ist.
/// </para>
/// </summary>
public static class MsiInstaller
{
    /// <summary>Startet die Installation und kehrt sofort zurück; <see cref="MsiInstallOptions.WaitForProcessId"/> ohne Angabe wartet auf <b>diesen</b> Prozess.</summary>
    [SupportedOSPlatform("windows")]
    public static void Launch(string msiPath, MsiInstallOptions? options = null)
    {
        var o = options ?? new MsiInstallOptions();
        if (!File.Exists(msiPath)) throw new UpdateException($"{msiPath} doesn't exist.");
        // The path becomes absolute because it is written into a script that another process runs.
        msiPath = Path.GetFullPath(msiPath);

        // Der Ersatz soll dieselbe Anwendung wieder hochbringen, nicht das Installationsprogramm selbst.
        var relaunch = o with
        {
            RelaunchPath = o.RelaunchPath ?? Environment.ProcessPath,
            WaitForProcessId = o.WaitForProcessId ?? Environment.ProcessId,
        };

        // The script gets the filled-in copy, so the wait and relaunch default to this process.
        var script = BuildScript(msiPath, relaunch);

        // Vollständig verborgen und von der aufrufenden Anwendung abgetrennt: kein Fenster, kein Konsolenkind.
        var startInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        try
        {
            // The handle is released at once; nothing waits for the helper, which goes on after
            // this process exits.
            using var _ = Process.Start(startInfo) ?? throw new UpdateException("The installer could not be started.");
        }
        catch (Win32Exception ex)
        {
            throw new UpdateException($"The installer could not be started: {ex.Message}", ex);
        }
    }

    internal static string BuildScript(string msiPath, MsiInstallOptions o)
    {
        // Q builds a PowerShell single-quoted literal by doubling quotes, for example O'Brien
        // becomes 'O''Brien'.
        static string Q(string s) => "'" + s.Replace("'", "''") + "'";
        // Each non-empty fragment ends with a comma because it is spliced into the argument array
        // before '/norestart'. Full adds nothing, so msiexec shows its own UI.
        var ui = o.UiLevel switch
        {
            MsiUiLevel.Full => "",
            MsiUiLevel.BasicNoCancel => "'/qb!',",
            MsiUiLevel.Silent => "'/qn',",
            _ => "'/qb',",
        };
        // The log path is double-quoted inside the literal so msiexec gets one argument even when
        // the path has spaces.
        var log = o.LogPath is null ? "" : $"'/l*v', {Q("\"" + o.LogPath + "\"")},";

        var sb = new StringBuilder();
        sb.AppendLine("$ErrorActionPreference = 'Continue'");
        // After 60 s, or when the process is already gone, the install goes ahead anyway; errors
        // are silenced.
        if (o.WaitForProcessId is { } pid)
            sb.AppendLine($"Wait-Process -Id {pid} -Timeout 60 -ErrorAction SilentlyContinue");
        // -1 remains when msiexec could not be started at all.
        sb.AppendLine("$code = -1");
        sb.AppendLine("try {");
        // With '/norestart' the machine is not rebooted; a needed reboot shows up as exit code
        // 3010.
        sb.AppendLine($"  $p = Start-Process -FilePath {Q(o.MsiexecPath)} -ArgumentList @('/i', {Q("\"" + msiPath + "\"")}, {ui} {log} '/norestart') -Wait -PassThru");
        sb.AppendLine("  $code = $p.ExitCode");
        sb.AppendLine("} catch { $code = -1 }");
        if (o.ResultPath is not null)
        {
            sb.AppendLine("try {");
            // The braces are doubled to escape them in the C# string. The keys are what ReadResult
            // later reads back, and finishedAt is UTC in round-trip format.
            sb.AppendLine($"  @{{ version = {Q(o.Version ?? "")}; exitCode = $code; finishedAt = (Get-Date).ToUniversalTime().ToString('o'); logPath = {(o.LogPath is null ? "$null" : Q(o.LogPath))} }} |");
            sb.AppendLine($"    ConvertTo-Json | Set-Content -LiteralPath {Q(o.ResultPath)} -Encoding UTF8");
            // A failed result write must not stop the relaunch below.
            sb.AppendLine("} catch { }");
        }
        // The relaunch runs whatever the exit code was, including on failure or cancel.
        if (o.Relaunch && o.RelaunchPath is not null)
        {
            var args = string.IsNullOrEmpty(o.RelaunchArguments) ? "" : $" -ArgumentList {Q(o.RelaunchArguments)}";
            sb.AppendLine($"try {{ Start-Process -FilePath {Q(o.RelaunchPath)}{args} }} catch {{ }}");
        }
        sb.AppendLine("exit $code");
        return sb.ToString();
    }

    /// <summary>Das Ergebnis des letzten Installierens lesen; gibt es keines oder ist es nicht lesbar, <see langword="null"/>.</summary>
    public static InstallResult? ReadResult(string path)
    {
        try
        {
            // The result is null when the file is absent or parses to null.
            return File.Exists(path)
                ? JsonSerializer.Deserialize(File.ReadAllText(path), ClientJson.Default.InstallResult)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Ohne Ergebnis darf die Anwendung trotzdem starten — das ist der Hauptzweck.
            return null;
        }
    }
}
