using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text.Json;
using BRIRENEX.Updates.Contracts;

namespace BRIRENEX.Updates.Client;

/// <summary>
/// Überprüft auf Updates, lädt sie, ohne UI und ohne Stille:
/// — der Antwort wird erst geglaubt, wenn eine der eingebauten Signaturen sie öffnet,
/// — das Paket wird gehasht, bevor es irgendwohin gelegt wird.
/// </summary>
public sealed class UpdateClient : IDisposable
{
    private readonly UpdateClientOptions _options;
    private readonly string _compiledBaseUrl;
    private readonly Version _current;
    private readonly HttpClient _http;
    /// <summary>
    /// The gate lets only one CheckAsync of this instance at a time read and write the endpoint
    /// file.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public UpdateClient(UpdateClientOptions options)
    {
        _options = options;
        _compiledBaseUrl = ServiceUrls.Normalize(options.BaseUrl, options.AllowInsecureHttp)
            ?? throw new ArgumentException($"'{options.BaseUrl}' is not a usable service address (https, no query).", nameof(options));
        if (options.PublicKeys.Count == 0)
            throw new ArgumentException("At least one public key is needed.", nameof(options));

        _current = options.ResolveCurrentVersion();
        // A handler passed in is not disposed with this client; its owner disposes it.
        _http = options.HttpHandler is null ? new HttpClient() : new HttpClient(options.HttpHandler, disposeHandler: false);
        // Kein Timeout auf der Leitung: Pakete sind groß; Timeouts macht der Aufrufer je nach Aktion.
        _http.Timeout = Timeout.InfiniteTimeSpan;
        // TryParseAdd skips a malformed agent string instead of throwing from the constructor.
        _http.DefaultRequestHeaders.UserAgent.TryParseAdd(
            $"{options.Product}/{AppVersion.Normalize(_current)} ({options.ResolveOs()}; {options.ResolveArch()}) " +
            $"BRIRENEX.Updates.Client/{typeof(UpdateClient).Assembly.GetName().Version?.ToString(3)}");
    }

    /// <summary>Versions-String der laufenden Anwendung.</summary>
    public string CurrentVersion => AppVersion.Normalize(_current);

    /// <summary>Die Adresse, an die die nächste Anfrage geht — nach einem Umzug die neue.</summary>
    public string ServiceUrl => EndpointState.Load(EndpointPath, _compiledBaseUrl).MovedTo ?? _compiledBaseUrl;

    private string EndpointPath => Path.Combine(_options.StateDirectory, "update-endpoint.json");
    private string DownloadsDir => Path.Combine(_options.StateDirectory, "downloads");
    private string LogsDir => Path.Combine(_options.StateDirectory, "logs");
    private string LastInstallPath => Path.Combine(_options.StateDirectory, "last-install.json");

    // ----- Prüfen -----

    /// <summary>
    /// Fragt den Dienst. Kommt der Verzug zustand, dann an der bekannten Adresse; nach
    /// <see cref="UpdateClientOptions.FallbackAfterFailures"/> Anfragen an der einprogrammierten zurück.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        // The wait sits outside try, so a cancelled wait does not release a gate it never took.
        await _gate.WaitAsync(ct);
        try
        {
            var state = EndpointState.Load(EndpointPath, _compiledBaseUrl);
            var url = state.MovedTo ?? _compiledBaseUrl;

            var result = await CheckAtAsync(url, ct);
            if (!result.Succeeded)
            {
                // At the compiled address no failures are counted, since there is nowhere to fall
                // back to.
                if (state.MovedTo is null) return result; // Einprogrammierte Adresse und es geht nicht — das ist der Ausfall.

                state.ConsecutiveFailures++;
                // With the default of 5, failures one to four at the moved address are only
                // counted, and the fifth in a row falls back.
                if (state.ConsecutiveFailures < _options.FallbackAfterFailures)
                {
                    // The count is saved so it survives restarts of the app.
                    TrySave(state);
                    return result;
                }

                // Zu oft gescheitert: zurück zur einprogrammierten Adresse, auf die der Bau zeigte.
                state.MovedTo = null;
                state.MovedAt = null;
                state.ConsecutiveFailures = 0;
                TrySave(state);
                url = _compiledBaseUrl;
                // The compiled address is asked within the same call, so a fallback costs no extra
                // check.
                result = await CheckAtAsync(url, ct);
                if (!result.Succeeded) return result;
            }

            // Nur bis hierher kommt eine Antwort, die von einem eingebauten Schlüssel geöffnet wurde.
            var service = ServiceUrls.Normalize(result.Answer!.Service.BaseUrl, _options.AllowInsecureHttp);
            // A reset failure count must also be written, even when the address did not change.
            var changed = state.ConsecutiveFailures != 0;
            state.ConsecutiveFailures = 0;

            // An unusable or missing service address in the answer leaves the current address as
            // it is.
            if (service is not null && !ServiceUrls.Same(service, url))
            {
                // Stimmt sie mit der einprogrammierten überein, ist kein Umzug passiert, nur eine andere Schreibweise.
                state.MovedTo = ServiceUrls.Same(service, _compiledBaseUrl) ? null : service;
                state.MovedAt = _options.TimeProvider.GetUtcNow();
                changed = true;
            }
            if (changed) TrySave(state);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<UpdateCheckResult> CheckAtAsync(string serviceUrl, CancellationToken ct)
    {
        // The normalized version is sent; the answer has to echo exactly this string (checked
        // below).
        var address = serviceUrl
            + UpdateApi.LatestPath(_options.Product, _options.Component)
            + $"?current={Uri.EscapeDataString(CurrentVersion)}&os={_options.ResolveOs()}&arch={_options.ResolveArch()}" +
              $"&channel={Uri.EscapeDataString(_options.Channel)}" + (_options.Kind is null ? "" : $"&kind={Uri.EscapeDataString(_options.Kind)}");

        // The timeout covers the headers and the body read; the caller's token still cancels on
        // its own.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(_options.CheckTimeout);

        SignedEnvelope? envelope;
        try
        {
            using var response = await _http.GetAsync(address, timeout.Token);
            if (!response.IsSuccessStatusCode)
                return UpdateCheckResult.Fail(serviceUrl, $"The update service answered {(int)response.StatusCode} {response.ReasonPhrase}.");
            envelope = await response.Content.ReadFromJsonAsync(UpdateJson.Default.SignedEnvelope, timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the timeout lands here; cancellation by the caller propagates as an exception.
            return UpdateCheckResult.Fail(serviceUrl, "The update service did not answer in time.");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException)
        {
            // NotSupportedException covers a response whose content type cannot be read as JSON.
            return UpdateCheckResult.Fail(serviceUrl, $"The update service could not be reached: {ex.Message}");
        }

        // Hier — und nur hier — kommt irgendetwas zurück, das geglaubt werden darf.
        if (envelope is null || !envelope.TryOpen<UpdateCheckPayload>(_options.PublicKeys, out var payload))
            return UpdateCheckResult.Fail(serviceUrl, "The update answer is not signed by a trusted key.");

        // A null maxAge means one day, so a valid but older signed answer is refused.
        if (!payload.IsFresh(_options.TimeProvider.GetUtcNow(), null))
            return UpdateCheckResult.Fail(serviceUrl, "The update answer is outdated (or this computer's clock is wrong).");
        // Only Channel ignores case; product, component and version must match exactly, so a reply
        // echoing "1.2" fails when CurrentVersion is "1.2.0".
        if (payload.Product != _options.Product || payload.Component != _options.Component ||
            !string.Equals(payload.Channel, _options.Channel, StringComparison.OrdinalIgnoreCase) || payload.Current != CurrentVersion)
            return UpdateCheckResult.Fail(serviceUrl, "The update answer was meant for a different app or version.");

        // Das Paket kommt nicht nur vom eigenen Dienst, sondern auch woanders her — dann muss es besonders sein.
        var latest = payload.Latest;
        // An update is offered only when the server says so and the offered version parses higher
        // than the running one; an unparsable or equal version counts as up to date.
        if (latest is not null && AppVersion.TryParse(latest.Version, out var offered) && offered > _current && payload.UpdateAvailable)
        {
            // A disallowed download address turns the whole check into a failure rather than an
            // offer.
            if (!ServiceUrls.IsAllowedDownload(latest.Artifact.Url, _options.AllowInsecureHttp))
                return UpdateCheckResult.Fail(serviceUrl, "The update's download address is not https.");
            return new UpdateCheckResult(UpdateCheckOutcome.UpdateAvailable, payload, null, serviceUrl);
        }

        return new UpdateCheckResult(UpdateCheckOutcome.UpToDate, payload, null, serviceUrl);
    }

    private void TrySave(EndpointState state)
    {
        // Den Merker kann die Anwendung auf ein gerade verstöpseltes Netz nicht versprechen.
        try { state.Save(EndpointPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // ----- Laden -----

    /// <summary>
    /// Lädt ein Paket in den Cache und prüft seine Prüfsumme, bevor es etwas ausführt.
    /// Steht dort schon eines, dessen Prüfsumme stimmt, wird es nicht neu geladen.
    /// </summary>
    public async Task<DownloadedUpdate> DownloadAsync(ReleaseInfo release, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        // This rejects "v1.2.0" and "1.2", which normalize to "1.2.0"; text that is no version at
        // all throws FormatException. The version goes into the log file name.
        if (release.Version != AppVersion.Normalize(AppVersion.Parse(release.Version)))
            throw new ArgumentException($"'{release.Version}' is not a plain version.", nameof(release));
        var artifact = release.Artifact;
        if (!ApiQuery.Safe(artifact.FileName))
            throw new DownloadException("The update's file name is not a plain file name.");
        if (!ServiceUrls.IsAllowedDownload(artifact.Url, _options.AllowInsecureHttp))
            throw new DownloadException("The update's download address is not https.");

        Directory.CreateDirectory(DownloadsDir);
        var target = Path.Combine(DownloadsDir, artifact.FileName);

        // Schon da und stimmt die Prüfsumme → nichts laden.
        if (File.Exists(target) && string.Equals(await Sha256Async(target, ct), artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            return Keep();

        // Bytes go to ".part" first, so the target name only ever holds a file whose hash matched.
        var temp = target + ".part";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, artifact.Url);
            // ResponseHeadersRead streams the body instead of buffering the whole package in
            // memory.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                throw new DownloadException($"The update's download locations answered {(int)response.StatusCode} {response.ReasonPhrase}.");

            // The total comes from Content-Length, else the announced size; neither is checked
            // against the bytes read.
            var total = response.Content.Headers.ContentLength ?? artifact.Size;
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                var buffer = new byte[64 * 1024];
                long read = 0;
                int n;
                while ((n = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, n), ct);
                    read += n;
                    progress?.Report(new DownloadProgress(read, total));
                }
            }

            // Hashing comes after the using blocks close, so every written byte is on disk.
            var actual = await Sha256Async(temp, ct);
            if (!string.Equals(actual, artifact.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new DownloadException("The downloaded file does not match its checksum — it was not installed.");

            File.Move(temp, target, overwrite: true);
            return Keep();
        }
        finally
        {
            // This deletes the part file on failure or cancel; after a successful move it no
            // longer exists.
            if (File.Exists(temp))
            {
                try { File.Delete(temp); } catch (IOException) { }
            }
        }

        // Keep removes every other file in the downloads folder, comparing paths
        // case-insensitively.
        DownloadedUpdate Keep()
        {
            // Eine alte herunterladen darf die offene nicht löschen — die wird eben gestartet.
            foreach (var f in Directory.EnumerateFiles(DownloadsDir))
            {
                if (!string.Equals(f, target, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(f); } catch (IOException) { }
                }
            }
            return new DownloadedUpdate(target, release);
        }
    }

    private static async Task<string> Sha256Async(string path, CancellationToken ct)
    {
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(input, ct);
        // The hash is lowercase hex; the comparisons ignore case, so an uppercase checksum also
        // matches.
        return Convert.ToHexStringLower(hash);
    }

    // ----- Installieren -----

    /// <summary>
    /// Startet die Installation eines geladenen Pakets. Das Ergebnis steht danach in <see cref="GetLastInstallResult"/>.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public void LaunchInstaller(DownloadedUpdate update, MsiInstallOptions? options = null)
    {
        // The log folder is created here because the helper script does not create it before
        // msiexec writes there.
        Directory.CreateDirectory(LogsDir);
        var o = options ?? new MsiInstallOptions();
        // Version always comes from the release, even when the options already carry one.
        MsiInstaller.Launch(update.FilePath, o with
        {
            LogPath = o.LogPath ?? Path.Combine(LogsDir, $"update-{update.Release.Version}.log"),
            ResultPath = o.ResultPath ?? LastInstallPath,
            Version = update.Release.Version,
        });
    }

    /// <summary>Ergebnis des letzten Updates, wenn die Anwendung danach neu gestartet wurde.</summary>
    public InstallResult? GetLastInstallResult() => MsiInstaller.ReadResult(LastInstallPath);

    /// <summary>Das Ergebnis vom letzten Update verwerfen, nachdem es gelesen wurde.</summary>
    public void ClearLastInstallResult()
    {
        // A missing file does not throw here, so clearing twice is harmless.
        try { File.Delete(LastInstallPath); } catch (IOException) { }
    }

    public void Dispose()
    {
        _http.Dispose();
        _gate.Dispose();
    }
}
