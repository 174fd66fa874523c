namespace BRIRENEX.Updates.Client;

/// <summary>
/// Was als Adresse des Update-Dienstes taugt.
/// <para>
/// Eine neue Adresse kann die Anwendung auf zwei Wegen bekommen: schon im Bau, oder — unterwegs —
/// aus der Antwort des Dienstes. Die zweite geht nur durch die eingebaute Signatur, denn keinen anderen
/// Glauben gibt es hier: Geglaubt wird, was von einem <i>eingebauten</i> Schlüssel geöffnet wird.
/// </para>
/// </summary>
internal static class ServiceUrls
{
    /// <summary>Prüft und normiert eine Dienstadresse — <see langword="null"/>, wenn sie nichts taugt.</summary>
    public static string? Normalize(string? url, bool allowHttp)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        // Plain http passes only when allowHttp is set; every other scheme fails.
        if (uri.Scheme != Uri.UriSchemeHttps && (!allowHttp || uri.Scheme != Uri.UriSchemeHttp)) return null;
        // Credentials, a query or a fragment reject the whole address rather than being stripped,
        // so nothing is silently cut off.
        if (uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0) return null;
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    /// <summary>Dieselbe Adresse? (Unabhängig von einem angehängten Schrägstrich.)</summary>
    public static bool Same(string? a, string? b)
        => string.Equals(Normalize(a, true) ?? a, Normalize(b, true) ?? b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Darf von dort ein Paket geladen werden? (https, sofern der Test nicht ausdrücklich anderes sagt.)</summary>
    public static bool IsAllowedDownload(string url, bool allowHttp)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || allowHttp && uri.Scheme == Uri.UriSchemeHttp);
}
