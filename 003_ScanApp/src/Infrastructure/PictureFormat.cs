/*
 * Builds an output format from the settings and writes scanned pictures into the destination
 * folder without replacing existing files. Each picture is first written to a temporary file with
 * a unique name. That file is then moved onto the first free numbered name; if another file has
 * taken that name by then, the picture is written again under the following name. Plain and deep
 * rasters take separate write paths because deep pictures cannot go to JPG. Write returns the
 * written path and the name after it, which callers keep as the next base name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Processing.Pdf;
using ArchiveTools.Shared.Scanning;

namespace ScanApp.Infrastructure;

public sealed record PictureFormat(
	FileFormat Format,
	TiffCompression BlackWhite, TiffCompression Grey, TiffCompression Colour,
	PdfCompression Pdf, int JpgQuality)
{
	public static readonly IReadOnlyDictionary<FileFormat, string> Extensions = new Dictionary<FileFormat, string>
	{
		[FileFormat.Tiff] = ".tif",
		[FileFormat.Png] = ".png",
		[FileFormat.Jpg] = ".jpg",
		[FileFormat.Pdf] = ".pdf"
	};

	public static PictureFormat From(AppSettings s) => new(s.Format,
		s.TiffBlackWhite, s.TiffGrey, s.TiffColour, s.PdfCompression, s.JpgQuality);

	/// <summary>
	/// Format values other than the four keys above throw on this lookup.
	/// </summary>
	public string Extension => Extensions[Format];
}

public static class PictureFiles
{
	/// <summary>The files the next two pictures will be written to, without any of them being written.</summary>
	public static (string Front, string Back) NextTwo(string folder, string baseName, string extension)
	{
		// Only looks names up, so files created before the actual write can shift which name that
		// write ends up using.
		var free = NameCounter.Of(baseName).Free(folder, extension).Take(2).ToList();
		return (free[0].Name + extension, free[1].Name + extension);
	}

	public static (string Path, string Next) Write(
		Raster picture, string folder, string baseName, PictureFormat format, string producer) =>
		Write(path => WriteFile(picture, path, format, producer), folder, baseName, format);

	public static (string Path, string Next) Write(
		DeepRaster picture, string folder, string baseName, PictureFormat format, string producer) =>
		Write(path => WriteFile(picture, path, format, producer), folder, baseName, format);

	private static (string Path, string Next) Write(
		Action<string> writeFile, string folder, string baseName, PictureFormat format)
	{
		var extension = format.Extension;
		var counter = NameCounter.Of(baseName);
		while (true)
		{
			// Free is asked again on every pass, so after a clash the search starts from the name
			// after the one that was taken.
			var name = counter.Free(folder, extension).First();
			var path = Path.Combine(folder, name.Name + extension);
			// The GUID keeps concurrent writers off the same temporary file, and the .writing
			// extension differs from any picture extension.
			var writing = Path.Combine(folder, $"{name.Name}.{Guid.NewGuid():N}.writing");
			try
			{
				writeFile(writing);
				// File.Move without overwrite throws IOException when the target exists. The
				// filter catches only that case, so other IO errors propagate; the counter then
				// moves past the taken name and the loop writes the picture again.
				try { File.Move(writing, path); return (path, name.Next.Name); }
				catch (IOException) when (File.Exists(path)) { counter = name.Next; }
			}
			finally
			{
				// Removes the temporary file after a failed write, a failed move or a clash; after
				// a successful move it no longer exists.
				if (File.Exists(writing)) File.Delete(writing);
			}
		}
	}

	private static void WriteFile(DeepRaster picture, string path, PictureFormat format, string producer)
	{
		// && binds tighter than ||, so this rejects plain JPG and PDF with JPG compression;
		// ScanHost.Holds tests the same combination for deep kinds.
		if (format.Format == FileFormat.Jpg || format.Format == FileFormat.Pdf && format.Pdf == PdfCompression.Jpg)
			throw new InvalidOperationException(
				"JPG holds 8 bits a channel: 16-bit grey and 48-bit colour are written as TIFF, PNG or PDF Lossless.");
		if (format.Format == FileFormat.Pdf)
		{
			using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
			PicturePdf.Write(picture, stream, producer, DateTime.Now);
			return;
		}
		PictureFile.Write(picture, path, new OutputFile(format.Format switch
		{
			FileFormat.Png => OutputFormat.Png,
			_ => OutputFormat.Tiff
		}, format.BlackWhite, format.Grey, format.Colour, format.JpgQuality));
	}

	private static void WriteFile(Raster picture, string path, PictureFormat format, string producer)
	{
		if (format.Format == FileFormat.Pdf)
		{
			using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
			// The JPG quality goes to the PDF writer only for JPG compression; any other PDF
			// compression passes null.
			PicturePdf.Write(picture, stream, format.Pdf == PdfCompression.Jpg ? format.JpgQuality : null,
				producer, DateTime.Now);
			return;
		}
		var output = new OutputFile(format.Format switch
		{
			FileFormat.Png => OutputFormat.Png,
			FileFormat.Jpg => OutputFormat.Jpeg,
			_ => OutputFormat.Tiff
		}, format.BlackWhite, format.Grey, format.Colour, format.JpgQuality);
		PictureFile.Write(picture, path, output);
	}
}
