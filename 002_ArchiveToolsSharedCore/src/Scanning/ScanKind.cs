namespace ArchiveTools.Shared.Scanning;

/// <summary>The kind of picture a scan is made into (ScanKinds names and makes them).</summary>
public enum ScanKind
{
    /// <summary>
    /// Auto is also what Name gives for any kind its switch doesn't list.
    /// </summary>
    Auto,
    Colour24,
    Colour48,
    Colour256,
    Colour16,
    Colour8,
    Colour4,
    Colour2,
    Grey8,
    /// <summary>
    /// Grey16Bit keeps sixteen bits a sample, while Grey16 is sixteen grey levels, and the two must
    /// not be confused.
    /// </summary>
    Grey16Bit,
    Grey16,
    Grey4,
    Threshold,
    Dithered,
}

/// <summary>The modes of the scan window, each with its own kinds.</summary>
public enum ScanMode
{
    Colour,
    Grey,
    BlackWhite,
    Auto,
}

/// <summary>What the scanner itself is asked to deliver.</summary>
public enum ScanColour
{
    Colour,
    Colour48,
    Grey,
    Grey16,
    BlackWhite,
    ColourThreshold,
    Auto,
}

/// <summary>How a scanned page is handed over: TIFF (which holds 16 bits) or PNG.</summary>
public enum ScanFormat
{
    Tiff,
    Png,
}

/// <summary>Whether the scanner's cover was up or down when the empty glass was scanned.</summary>
public enum Lid
{
    Open,
    Closed,
}

/// <summary>The scanners of one system, as the scan window talks to them.</summary>
public interface IScanDriver
{
    Task<IReadOnlyList<ScannerInfo>> FindAsync();

    Task<ScannerAbilities?> AbilitiesAsync(string id);

    Task<ScannedPicture> ScanBedAsync(string id, ScanSettings settings, ScanArea? area, IProgress<ScanProgress>? progress, CancellationToken token);

    /// <summary>
    /// Pages reach the caller through the page callback. The result holds the page count and a
    /// fault description, if there was one.
    /// </summary>
    Task<FeedResult> FeedAsync(string id, ScanSettings settings, bool duplex, ScanArea? area, Action<ScannedPicture> page,
        IProgress<ScanProgress>? progress, CancellationToken token);
}

/// <summary>The scanner surface of this machine. The tree holds no WIA scan driver, so it is SANE's on every system.</summary>
public static class Scanners
{
    /// <summary>
    /// Every caller goes through this one property, so the driver is chosen in one place.
    /// </summary>
    public static IScanDriver Driver => SaneScanners.Driver;
}
