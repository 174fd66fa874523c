using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace ArchiveTools.Shared.Processing.Imaging.Codecs;

/// <summary>
/// An image's stored pixel data: the geometry and the planes as the decoder read them, before any colour transform has been applied.
/// </summary>
/// <remarks>
/// <para>
/// It holds what the image is <i>made of</i>, nothing more:
/// </para>
/// <list type="bullet">
///   <item><description><b><see cref="Width"/> and <see cref="Height"/></b> — its dimensions.</description></item>
///   <item><description><b><see cref="BitsPerSample"/></b> — bits per sample within one plane.</description></item>
///   <item><description><b><see cref="Samples"/></b> — values per pixel: 1 for a grayscale or palette image, 3 for RGB, 4 for RGBA.</description></item>
///   <item><description><b><see cref="Planes"/></b> — one byte array per plane.</description></item>
///   <item><description><b><see cref="BigEndian"/></b> — the byte order of multi-byte samples.</description></item>
/// </list>
/// <para>
/// Where the samples are a palette index, the data still holds the <b>indices</b>; this does not carry the palette.
/// <see cref="BitsPerPixel"/> is <c>BitsPerSample * Samples</c> (a small type may pack several pixels into a byte, so that is not
/// <c>Samples * byte</c>); <see cref="Stride"/> is one row, rounded up to a whole byte.
/// </para>
/// <para>
/// <see cref="Turned"/> reflows the planes for an exact rotation; <see cref="With"/> keeps the sample layout with new dimensions and
/// planes. <see cref="Same"/> compares two images pixel for pixel past any row padding.
/// </para>
/// <para>
/// There is deliberately no colour conversion here. Samples are stored as given.
/// </para>
/// </remarks>
public sealed class StoredPixels
{
	/// <summary>
	/// Holds the supplied geometry and planes.
	/// </summary>
	public StoredPixels(int width, int height, int bitsPerSample, int samples, IReadOnlyList<byte[]> planes, bool bigEndian)
	{
		Width = width;
		Height = height;
		BitsPerSample = bitsPerSample;
		Samples = samples;
		Planes = planes;
		BigEndian = bigEndian;
	}

	/// <summary>Gets the width of the image, in pixels.</summary>
	public int Width
	{ get; }

	/// <summary>Gets the height of the image, in pixels.</summary>
	public int Height
	{ get; }

	/// <summary>Gets the bits per sample within one plane.</summary>
	public int BitsPerSample
	{ get; }

	/// <summary>Gets the sample count per pixel: 1 for grayscale or indexed, 3 for RGB, 4 for RGBA.</summary>
	public int Samples
	{ get; }

	/// <summary>Gets the pixel data, one array per plane. A small type may pack several pixels into a byte.</summary>
	public IReadOnlyList<byte[]> Planes
	{ get; }

	/// <summary>Gets a value indicating whether multi-byte samples are big-endian.</summary>
	public bool BigEndian
	{ get; }

	/// <summary>Gets the bits per pixel within a plane: what a pixel occupies, which is not <c>Samples * byte</c> for a small type.</summary>
	public int BitsPerPixel => BitsPerSample * Samples;

	/// <summary>Gets the byte length of one row, rounded up to a whole byte.</summary>
	public int Stride => (int)(((long)Width * BitsPerPixel + 7) / 8);

	/// <summary>
	/// Reflows the planes for an exact rotation of <paramref name="quarters"/> quarter turns.
	/// </summary>
	/// <param name="quarters">The rotation in quarter turns.</param>
	/// <returns>The same image, rotated; <see cref="Samples"/> and the byte order are unchanged.</returns>
	public StoredPixels Turned(int quarters)
	{
		// w and h start at the current size, so an image with no planes keeps its dimensions.
		// Otherwise each plane's turn writes the same rotated size into them, and the last one
		// stands.
		int w = Width, h = Height;

		// Every plane is turned with the whole pixel width, BitsPerSample times Samples, even when
		// one plane holds one sample per pixel.
		byte[][] turned = [.. Planes.Select(p => LosslessTurn.TurnPixels(p, Width, Height, BitsPerPixel, quarters, out w, out h, out _))];

		return new StoredPixels(w, h, BitsPerSample, Samples, turned, BigEndian);
	}

	/// <summary>
	/// Returns this pixel data's sample layout at the new dimensions with the new planes.
	/// </summary>
	public StoredPixels With(int width, int height, IReadOnlyList<byte[]> planes) => new StoredPixels(width, height, BitsPerSample, Samples, planes, BigEndian);

	/// <summary>Compares two images pixel for pixel: geometry, sample layout, and every plane past any row padding.</summary>
	/// <param name="other">The image to compare against.</param>
	public bool Same(StoredPixels other)
	{
		// Byte order only counts once samples span more than one byte, so two 8-bit images that
		// differ only in BigEndian compare equal.
		if (Width != other.Width || Height != other.Height || BitsPerSample != other.BitsPerSample || Samples != other.Samples || Planes.Count != other.Planes.Count
			|| (BitsPerSample > 8 && BigEndian != other.BigEndian))
		{
			return false;
		}

		// Example: 5 pixels at 1 bit give full 0, tail 5 and edge 0xF8, so only the top five bits
		// of each row's one byte are compared.
		long bits = (long)Width * BitsPerPixel;
		int full = (int)(bits / 8);          // bytes covered by whole pixels
		int tail = (int)(bits % 8);          // bits spilling into the next byte within the row
		int edge = tail == 0 ? 0 : ((0xFF << (8 - tail)) & 0xFF);   // the bits of that byte inside the row
		int stride = Stride;

		for (int p = 0; p < Planes.Count; p++)
		{
			byte[] a = Planes[p], b = other.Planes[p];

			for (int row = 0; row < Height; row++)
			{
				// Both images are read at this stride, which is the other's too because width and
				// layout already matched; a plane shorter than Height rows of Stride bytes makes
				// AsSpan throw.
				int start = row * stride;

				if (!a.AsSpan(start, full).SequenceEqual(b.AsSpan(start, full)))
				{
					return false;
				}

				// A pixel can split a byte; the bits past the end of the row are padding and do not count.
				if (tail != 0 && ((a[start + full] ^ b[start + full]) & edge) != 0)
				{
					return false;
				}
			}
		}

		return true;
	}
}
