namespace ArchiveTools.Shared.Scanning;

using System.Runtime.Versioning;
using ArchiveTools.Shared.Processing.Imaging;

/// <summary>What a scanner window needs of its host.</summary>
public interface IScanHost
{
    /// <summary>
    /// The window reads and changes Settings and calls SaveSettings to keep them between runs.
    /// </summary>
    ScanWindowSettings Settings { get; }
    void SaveSettings();
    /// <summary>Whether the rulers show inches.</summary>
    bool Inches { get; }
    /// <summary>Whether the host can keep a picture of this kind.</summary>
    bool Holds(ScanKind kind);
    /// <summary>The name the next scan would get.</summary>
    string NextName { get; }
    /// <summary>Writes the picture; the path it went to, or null.</summary>
    string? Write(Raster picture);
    /// <summary>Writes the deep picture; the path it went to, or null.</summary>
    string? Write(DeepRaster picture);
    /// <summary>The glass setting to use, or null where there is none.</summary>
    string? GlassSetting => null;
}
