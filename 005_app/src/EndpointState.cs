using System.Text.Json;

namespace BRIRENEX.Updates.Client;

/// <summary>
/// Wohin der Dienst zuletzt gewandert ist — eine neue Adresse bekommt diese Anwendung <i>nicht</i> von
/// sich aus, sondern aus einer Antwort, die sie selbst erst gültig nennen kann.
/// <para>
/// Ohne diesen Zustand wäre jeder Umzug vergeblich: Beim nächsten Start würde wieder die
/// einprogrammierte Adresse gefragt.
/// </para>
/// </summary>
internal sealed class EndpointState
{
    /// <summary>
    /// CompiledBaseUrl is stored so a state written by a build pointing elsewhere is dropped on
    /// Load.
    /// </summary>
    public string CompiledBaseUrl { get; set; } = "";
    /// <summary>Wohin der Dienst gezogen ist; <see langword="null"/> = an der einprogrammierten.</summary>
    public string? MovedTo { get; set; }
    public DateTimeOffset? MovedAt { get; set; }
    /// <summary>Fehlschläge hintereinander, seit es diesen Umzug gibt — von der Adresse aus, die zuletzt stimmte.</summary>
    public int ConsecutiveFailures { get; set; }

    public static EndpointState Load(string path, string compiledBaseUrl)
    {
        try
        {
            if (File.Exists(path))
            {
                var state = JsonSerializer.Deserialize(File.ReadAllText(path), ClientJson.Default.EndpointState);
                // Das Paket kann neu installiert worden sein: Dann gilt wieder, wohin der Bau zeigte.
                if (state is not null && ServiceUrls.Same(state.CompiledBaseUrl, compiledBaseUrl)) return state;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        // A missing, unreadable or mismatched file gives a fresh state with no move and zero
        // failures.
        return new EndpointState { CompiledBaseUrl = compiledBaseUrl };
    }

    public void Save(string path)
    {
        // The path must have a folder part; Save does not handle a bare file name.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Erst in eine Datei, dann umbenennen: ein abgebrochenes Schreiben darf nicht wie ein leerer Zustand aussehen.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, ClientJson.Default.EndpointState));
        // With overwrite, the old state is replaced in one rename, so readers see either the old
        // file or the new one.
        File.Move(temp, path, overwrite: true);
    }
}
