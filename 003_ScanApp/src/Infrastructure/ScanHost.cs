/*
 * Connects the shared scan window to this app's settings and to PictureFiles. The _writing lock
 * serializes name lookups and writes, so two writes never start from the same base name, and each
 * stored FileName follows the file just written. Settings are saved by posting to the UI thread,
 * not inside the lock.
 */
using System;
using System.IO;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Scanning;
using Avalonia.Threading;

namespace ScanApp.Infrastructure;

public sealed class ScanHost : IScanHost
{
	private readonly object _writing = new();
	public ScanWindowSettings Settings => App.Settings.Scan;
	public void SaveSettings() => App.SaveSettings();
	public bool Inches => App.Settings.Units == Units.Inches;

	public string GlassSetting => "Settings, Scanning";

	public bool Holds(ScanKind kind) => Holds(App.Settings, kind);

	/// <summary>
	/// With JPG output (plain, or PDF with JPG compression), a kind is held only if it is not
	/// Colour8, ScanKinds.Count gives 0 for it and it is not deep. Every other format holds any
	/// kind.
	/// </summary>
	public static bool Holds(AppSettings settings, ScanKind kind) =>
		settings.Format != FileFormat.Jpg
		&& !(settings.Format == FileFormat.Pdf && settings.PdfCompression == PdfCompression.Jpg)
		|| kind != ScanKind.Colour8
		&& ScanKinds.Count(kind) == 0 && !ScanKinds.Deep(kind);

	public string NextName
	{
		get
		{
			// Locked so the name is not read while a write is changing FileName.
			lock (_writing)
				return PictureFiles.NextTwo(App.Settings.Destination, App.Settings.FileName, PictureFormat.From(App.Settings).Extension).Front;
		}
	}

	public string Write(Raster picture) => Written((folder, name, format, producer) =>
		PictureFiles.Write(picture, folder, name, format, producer));

	public string Write(DeepRaster picture) => Written((folder, name, format, producer) =>
		PictureFiles.Write(picture, folder, name, format, producer));

	private string Written(
		Func<string, string, PictureFormat, string, (string Path, string Name)> write)
	{
		lock (_writing)
		{
			var (path, next) = write(App.Settings.Destination, App.Settings.FileName,
				PictureFormat.From(App.Settings), "ScanApp " + AppVersion.Current);
			// The name after the written one becomes the base name for the next picture.
			App.Settings.FileName = next;
			// The save runs later on the UI thread; the new FileName is already in memory for the
			// next write.
			Dispatcher.UIThread.Post(App.SaveSettings);
			return path;
		}
	}
}
