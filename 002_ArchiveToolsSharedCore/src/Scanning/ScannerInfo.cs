namespace ArchiveTools.Shared.Scanning;

/// <summary>A scan source as reported to a library's own discovery API.</summary>
public sealed record ScannerInfo(string Id, string Name);
