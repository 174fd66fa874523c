using System;

namespace ArchiveTools.Shared.Scanning;

/// <summary>A single scanned image.</summary>
/// <param name="Data">Raw encoded image bytes as returned by the scanner.</param>
/// <param name="Extension">File extension of the image.</param>
public sealed record ScannedPicture(byte[] Data, string Extension);

/// <summary>Progress snapshot published during a scan.</summary>
public readonly record struct ScanProgress(int Page, int Percent);

/// <summary>Outcome of a feeder probe: the page count and a fault description.</summary>
public sealed record FeedResult(int Pages, string? Fault);

/// <summary>Requested device settings for a scan.</summary>
public sealed record ScanSettings(int Dpi, ScanColour Colour, ScanFormat Format)
{
	public bool ScanAhead { get; init; }

	/// <summary>
	/// Brightness and Contrast are nullable, so settings can carry no value for them. Like
	/// ScanAhead, they are set only at creation or through with.
	/// </summary>
	public int? Brightness { get; init; }

	public int? Contrast { get; init; }
}
