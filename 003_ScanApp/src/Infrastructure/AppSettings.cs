/*
 * Holds the settings the app keeps between runs: output folder and base file name, file format and
 * its compression, display and update options, and one entry per scanner id. Each ScannerSettings
 * entry keeps the glass size and levels the scanner reported next to the user's own values.
 * ScanDriver compares the reported values with the scanner's report and lets the user's values
 * override them.
 */
using System;
using System.Collections.Generic;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Scanning;

namespace ScanApp.Infrastructure;

public sealed class AppSettings : IToolSettings
{
	public ColorScheme ColorScheme { get; set; }
	public DateTime LastUpdateCheck { get; set; }
	public Units Units { get; set; }
	public string Destination { get; set; } = "";
	/// <summary>
	/// This is the base name for the next picture; after each write, ScanHost replaces it with the
	/// name that follows the one just used.
	/// </summary>
	public string FileName { get; set; } = "pic0001";
	public FileFormat Format { get; set; }
	public TiffCompression TiffBlackWhite { get; set; } = TiffCompression.Packbits;
	public TiffCompression TiffGrey { get; set; } = TiffCompression.Lzw;
	public TiffCompression TiffColour { get; set; } = TiffCompression.Lzw;
	public int JpgQuality { get; set; } = 90;
	public PdfCompression PdfCompression { get; set; }
	/// <summary>
	/// In the JSON this dictionary is read and written under the name "Glass", not "Scanners".
	/// </summary>
	[System.Text.Json.Serialization.JsonPropertyName("Glass")]
	public Dictionary<string, ScannerSettings> Scanners { get; set; } = new();
	public ScanWindowSettings Scan { get; set; } = new();
	public bool ScanAhead { get; set; }
	public int AlbumThumbSize { get; set; } = 180;
	public bool AutoUpdate { get; set; } = true;
	public string UpdateChannel { get; set; } = "stable";
}

public sealed class ScannerSettings
{
	public string Name { get; set; } = "";
	/// <summary>
	/// The glass as the scanner said it was.
	/// </summary>
	public double SaidWidth { get; set; }
	public double SaidHeight { get; set; }
	/// <summary>
	/// What the user set it to; 0 is not set.
	/// </summary>
	public double Width { get; set; }
	public double Height { get; set; }
	/// <summary>
	/// Null when the scanner reported no such level; ScanDriver.Keep compares it with each new
	/// report to decide whether to save.
	/// </summary>
	public ScannerLevel? SaidBrightness { get; set; }
	public ScannerLevel? SaidContrast { get; set; }
	/// <summary>
	/// ScanDriver.Levels copies these onto every scan for this scanner, even when they are null.
	/// </summary>
	public int? Brightness { get; set; }
	public int? Contrast { get; set; }
}
