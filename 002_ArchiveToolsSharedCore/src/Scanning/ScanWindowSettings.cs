namespace ArchiveTools.Shared.Scanning;

using System.Text.Json.Serialization;

/// <summary>What the scanner windows remember between runs.</summary>
public sealed class ScanWindowSettings
{
    public string ScannerId { get; set; } = "";
    public string ScannerName { get; set; } = "";
    /// <summary>
    /// At the default 600 dpi the descreening blur has sigma 2.
    /// </summary>
    public int Resolution { get; set; } = 600;
    /// <summary>The kind last picked for each mode, on the bed and in the feeder.</summary>
    public Dictionary<ScanMode, ScanKind> BedKinds { get; set; } = [];
    public Dictionary<ScanMode, ScanKind> FeedKinds { get; set; } = [];
    /// <summary>
    /// None is one shared instance. Its properties are init-only, so changes come as copies.
    /// </summary>
    public ScanAdjustments Adjustments { get; set; } = ScanAdjustments.None;
    public Dictionary<string, ScanAdjustments> Profiles { get; set; } = [];
    public bool Duplex { get; set; }
    public ScanMode BedMode { get; set; }
    /// <summary>The scan areas saved, by key.</summary>
    public Dictionary<string, List<ScanArea>> Frames { get; set; } = [];
    /// <summary>The feeder's page size and auto-crop, per scanner by name.</summary>
    public Dictionary<string, FeederPage> Feeder { get; set; } = [];
}

/// <summary>The page size and auto-crop saved for a feeder.</summary>
public sealed class FeederPage
{
    /// <summary>A4 by default.</summary>
    public double Width { get; set; } = 210;
    /// <summary>
    /// Together with the width, 210 by 297 is A4 in millimetres.
    /// </summary>
    public double Height { get; set; } = 297;
    public bool Auto { get; set; }
}
