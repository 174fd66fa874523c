namespace ArchiveTools.Shared.Scanning;

/// <summary>A brightness or contrast range - min/max values.</summary>
public sealed record ScannerLevel(int Min, int Max);
