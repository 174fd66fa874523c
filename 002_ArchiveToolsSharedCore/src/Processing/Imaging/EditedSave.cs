using System.Linq;
using ArchiveTools.Shared.Processing.Imaging.Codecs;

namespace ArchiveTools.Shared.Processing.Imaging;

public static class EditedSave
{
	public static string? Save(string path, PictureEdit edit)
	{
		if (edit.IsEmpty) return null;
		// A turn with nothing else goes through the lossless turn alone and returns its result,
		// with no temporary made here.
		if (edit.OnlyTurns) return LosslessTurn.Turn(path, edit.Quarters);
		var refusal = LosslessTurn.Refusal(path);
		// This refuses before any temporary is made, so nothing is left behind.
		if (refusal != null) throw new InvalidOperationException("It is not saved: " + refusal + ".");
		var temporary = LosslessTurn.Temporary(path);
		var extension = Path.GetExtension(path).ToLowerInvariant();
		try
		{
			string? loss = null;
			var jpeg = extension is ".jpg" or ".jpeg";
			// A TIFF holding a JPEG goes through the JPEG path too, flagged as a TIFF so it is
			// wrapped again.
			if (jpeg || LosslessTurn.IsJpegTiff(path)) loss = SaveJpeg(path, temporary, edit, tiff: !jpeg);
			else SavePixels(path, temporary, edit);
			// The temporary is written and verified before it replaces the original. The finally
			// removes it if it was left over, whether this step failed or not.
			LosslessTurn.Replace(temporary, path);
			return loss;
		}
		finally { if (File.Exists(temporary)) File.Delete(temporary); }
	}

	/// <summary>The crop as the picture was stored, before its turns put it upright; null
	/// when it was stored upright yet.</summary>
	private static PlaneTransform? ToStored(int orientation, int storedWidth, int storedHeight) =>
		orientation == 1 ? null :
			JpegTurn.Dihedral.Orientation(orientation).Placed(storedWidth, storedHeight).Inverted();

	private static void SameSize(PictureEdit edit, int width, int height)
	{
		if (edit.Width != width || edit.Height != height)
			throw new IOException($"The picture on disk is {width} × {height} pixels, not as it "
				+ "was shown. Nothing is saved.");
	}

	// ---- a picture saved pixel by pixel, PNG or TIFF, over every sample kind ----

	private static void SavePixels(string path, string temporary, PictureEdit edit)
	{
		var stored = LosslessTurn.Stored(File.ReadAllBytes(path), "saved");
		if (stored.Pages.Count != 1)
			throw new InvalidOperationException("It is not saved: it is a TIFF of several pages.");
		var page = stored.Pages[0];
		var orientation = PictureFile.Orientation(path);
		// The crop as it was stored, before its turns put it upright.
		var toStored = ToStored(orientation, page.Pixels.Width, page.Pixels.Height);
		var shown = JpegTurn.Dihedral.Orientation(orientation);
		var total = shown.Then(JpegTurn.Dihedral.Quarters(edit.AllQuarters));
		// And it is the size the picture has to have on disk, or nothing is saved.
		if (shown.Transpose) SameSize(edit, page.Pixels.Height, page.Pixels.Width);
		else SameSize(edit, page.Pixels.Width, page.Pixels.Height);
		var edited = Edited(page, edit, toStored);
		page.Replace(edited, total.Transpose);
		// Written upright, with no orientation to undo it on the way back in: a still
		// sideways page would count as written twice, and be turned twice over.
		if (orientation != 1) page.Upright();
		LosslessTurn.WriteNew(temporary, stored.Write());
		LosslessTurn.Verify(temporary, stored);
	}

	/// <summary>The result of the edit: the cropped, straightened picture, its samples held as
	/// they are stored; the page carries them over anew.</summary>
	private static StoredPixels Edited(StoredPage page, PictureEdit edit,
		PlaneTransform? toStored)
	{
		var px = page.Pixels;
		var width = px.Width;
		var height = px.Height;
		// What no pixel was copied back for is left as the picture offers it.
		if (!edit.Straightened)
		{
			var newPlanes = px.Planes
				.Select(p => EditedPixels.Moved(p, width, height, px.BitsPerPixel, edit, toStored,
					out _, out _, out _)!).ToArray();
			var (newWidth, newHeight) = edit.Size;
			return px.With(newWidth, newHeight, newPlanes);
		}
		// Planes stored apart are refused only for straightening; a plain crop or turn moves each
		// plane.
		if (px.Planes.Count > 1)
			throw new InvalidOperationException(
				"It is not saved: its colours are stored apart, which cannot be straightened.");
		var data = px.Planes[0];
		var palette = page.Palette;
		// A picture held by palette turns through its colours; an average of palette indexes
		// is meaningless, so the indexes are turned back to colours and the colours averaged.
		if (palette != null) return Palette(px, palette, edit, toStored);
		if (px.Samples == 1 && px.BitsPerSample < 8)
		{
			// One sample to a bit or two or four: spread to a byte to turn, then sampled back down.
			// What comes of straightening them by degrees is decided, bold black off bold white.
			var bits = px.BitsPerSample;
			var top = (1 << bits) - 1;
			var white = page.WhiteIsZero;
			var turned = EditedPixels.Bicubic(
				Unpack(data, width, height, bits).Select(v => (byte)((white ? top - v : v) * 255 / top)).ToArray(),
				width, height, 1, edit, toStored, [255], out var w, out var h)
				.Select(g =>
				{
					// One bit is thresholded at the midpoint so a straightened line stays pure
					// black or white; two or four bits round to the nearest level, e.g. 2 bits
					// with g = 170 gives round(170 × 3 / 255) = 2.
					var s = bits == 1 ? g >= 128 ? 1 : 0 : (int)Math.Round(g * top / 255.0);
					return white ? top - s : s;
				}).ToArray();
			return px.With(w, h, [Packed(turned, w, h, bits)]);
		}
		var samples = px.Samples;
		var whites = page.White();
		// 8 or 16 bits a sample: run through as they are, no colours read between.
		if (px.BitsPerSample == 8)
		{
			var pixels = EditedPixels.Bicubic(data, width, height, samples, edit, toStored,
				whites.Select(v => (byte)v).ToArray(), out var w, out var h);
			return px.With(w, h, [pixels]);
		}
		if (px.BitsPerSample != 16)
			throw new InvalidOperationException("It is not saved: its pixels, "
				+ $"{px.BitsPerSample} bits a sample, cannot be straightened.");
		var bigEndian = px.BigEndian;
		var words = new ushort[width * height * samples];
		var stride = px.Stride;
		for (var y = 0; y < height; y++)
			for (var i = 0; i < width * samples; i++)
			{
				// The stride is in bytes and may pad a row beyond width × samples × 2.
				var at = y * stride + 2 * i;
				words[y * width * samples + i] = (ushort)(bigEndian
					? data[at] << 8 | data[at + 1] : data[at] | data[at + 1] << 8);
			}
		var edited = EditedPixels.Bicubic(words, width, height, samples, edit, toStored,
			whites.Select(v => (ushort)v).ToArray(), out var wide, out var high);
		var bytes = new byte[edited.Length * 2];
		for (var i = 0; i < edited.Length; i++)
		{
			// The bytes go back in the same order they were read in.
			if (!bigEndian)
			{
				bytes[2 * i] = (byte)edited[i];
				bytes[2 * i + 1] = (byte)(edited[i] >> 8);
			}
			else
			{
				bytes[2 * i] = (byte)(edited[i] >> 8);
				bytes[2 * i + 1] = (byte)edited[i];
			}
		}
		return px.With(wide, high, [bytes]);
	}

	/// <summary>A picture held by palette: each pixel turned to its colour, the colours
	/// averaged, and the result turned back into the nearest colours of the same palette.</summary>
	private static StoredPixels Palette(StoredPixels px, IReadOnlyList<StoredColour> colours,
		PictureEdit edit, PlaneTransform? toStored)
	{
		var bits = px.BitsPerSample;
		var width = px.Width;
		var height = px.Height;
		var indexes = Unpack(px.Planes[0], width, height, bits);
		var rgba = new byte[width * height * 4];
		// An empty palette is refused before any index is looked up.
		if (colours.Count == 0) throw new InvalidOperationException(
			"It is not saved: its palette cannot be read.");
		for (var i = 0; i < indexes.Length; i++)
		{
			// An index past the end of the palette takes its last colour rather than failing.
			var colour = colours[Math.Min(indexes[i], colours.Count - 1)];
			(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]) = (colour.B, colour.G, colour.R, colour.A);
		}
		var pixels = EditedPixels.Bicubic(rgba, width, height, 4, edit, toStored, [255, 255, 255, 255],
			out var w, out var h);
		var mapped = new Dictionary<uint, int>();
		var indexed = new int[w * h];
		for (var i = 0; i < indexed.Length; i++)
		{
			var (b, g, r, a) = (pixels[i * 4], pixels[i * 4 + 1], pixels[i * 4 + 2], pixels[i * 4 + 3]);
			// B, G, R and A packed into one key, so each distinct colour is searched for only
			// once.
			var key = b | (uint)g << 8 | (uint)r << 16 | (uint)a << 24;
			if (!mapped.TryGetValue(key, out var index))
			{
				long best = long.MaxValue;
				for (var j = 0; j < colours.Count; j++)
				{
					var colour = colours[j];
					var db = colour.B - b;
					var dg = colour.G - g;
					var dr = colour.R - r;
					var da = colour.A - a;
					var distance = db * db + dg * dg + dr * dr + da * da;
					// A strict less-than keeps the lowest index among equally near colours. The
					// first colour always beats long.MaxValue, so index is always set.
					if (distance < best)
					{
						best = distance;
						index = j;
					}
				}
				mapped[key] = index;
			}
			indexed[i] = index;
		}
		return px.With(w, h, [Packed(indexed, w, h, bits)]);
	}

	// Sub-byte samples, packed high bits first.
	private static int[] Unpack(byte[] pixels, int width, int height, int bits)
	{
		// Each row is padded to whole bytes, e.g. 10 pixels at 1 bit take 2 bytes.
		var rowBytes = (width * bits + 7) / 8;
		var mask = (1 << bits) - 1;
		var values = new int[width * height];
		for (var y = 0; y < height; y++)
			for (var x = 0; x < width; x++)
			{
				var at = x * bits;
				// The shift is 8 − bits − (at & 7), taken before the mask. For example, 2 bits at
				// x = 3 gives at = 6, byte 0 and a shift of 0, which is its lowest two bits.
				values[y * width + x] = pixels[y * rowBytes + (at >> 3)]
					>> 8 - bits - (at & 7) & mask;
			}
		return values;
	}

	private static byte[] Packed(int[] values, int width, int height, int bits)
	{
		var rowBytes = (width * bits + 7) / 8;
		var pixels = new byte[rowBytes * height];
		for (var y = 0; y < height; y++)
			for (var x = 0; x < width; x++)
			{
				var at = x * bits;
				// This ORs into a freshly zeroed array, so each value must already fit in `bits`
				// bits or it spills into its neighbour.
				pixels[y * rowBytes + (at >> 3)] |= (byte)(values[y * width + x] << 8 - bits - (at & 7));
			}
		return pixels;
	}

	// ---- a JPG, or a TIFF holding one: kept whole, or turned pixel by pixel ----

	/// <summary>Written over the old path: what the turn cost, null when none was meant.</summary>
	private static string? SaveJpeg(string path, string temporary, PictureEdit edit, bool tiff)
	{
		var file = File.ReadAllBytes(path);
		var data = tiff ? JpegTiffTurn.JpegOf(file) : file;
		JpegBlocks blocks;
		try { blocks = JpegBlocks.Read(data); }
		catch (JpegRefusedException refusal) { throw new InvalidOperationException(
			"It is not saved: " + refusal.Why + "."); }
		var orientation = PictureFile.Orientation(path);
		// The picture as it is shown, and the plane the edit is in.
		var shown = JpegTurn.Dihedral.Orientation(orientation);
		if (shown.Transpose) SameSize(edit, blocks.Height, blocks.Width);
		else SameSize(edit, blocks.Width, blocks.Height);
		var total = shown.Then(JpegTurn.Dihedral.Quarters(edit.AllQuarters));
		string? loss = null;
		(int H, int V)? subsampled = null;
		JpegBlocks result;
		try
		{
			if (edit.Straightened)
			{
				result = Recoded(data, blocks, edit, orientation, total);
				// Only a recoded picture has new subsampling to pass to the TIFF wrapper; a cut
				// one keeps its own.
				subsampled = (result.Components[0].H, result.Components[0].V);
			}
			else
			{
				(result, loss) = Cut(blocks, edit, total);
			}
		}
		catch (JpegRefusedException refusal) { throw new InvalidOperationException(
			"It is not saved: " + refusal.Why + "."); }
		var turned = result.Write();
		var bytes = tiff ? JpegTiffTurn.Rewrapped(file, turned, result.Width, result.Height,
			total.Transpose, subsampled) : turned;
		LosslessTurn.WriteNew(temporary, bytes);
		LosslessTurn.CheckJpeg(temporary, result, tiff);
		return loss;
	}

	/// <summary>The part the picture holds, straightened by hand, reduced to what a JPG can
	/// be cut to: its blocks cut and turned with them, as the lossless crop and turn do.</summary>
	private static (JpegBlocks Blocks, string? Loss) Cut(JpegBlocks blocks, PictureEdit edit,
		JpegTurn.Dihedral total)
	{
		// With no turn, the blocks pass through unchanged and the turned sizes stay 0, so far and
		// down are 0.
		var (transformed, turnedWidth, turnedHeight) = total == JpegTurn.Dihedral.None
			? (blocks, 0, 0) : JpegTurn.Transform(blocks, total);
		if (total != JpegTurn.Dihedral.None) JpegTurn.TurnMetadata(transformed, total);
		// The edit's plane carries the picture's own turns after it, and the plane it is
		// in is the picture's: the same for which side 0, 0 stands on once they are both done.
		var ahead = total.Direction(1, 0);
		var anEditedRight = total.Direction(0, 1);
		// This is where the old origin lands once turned: a full turned width or height along
		// whichever axis runs backwards, taken off every crop edge.
		var far = (ahead == (-1, 0) ? turnedWidth : 0)
			+ (anEditedRight == (-1, 0) ? turnedHeight : 0);
		var down = (ahead == (0, -1) ? turnedWidth : 0)
			+ (anEditedRight == (0, -1) ? turnedHeight : 0);
		var map = new EditMap(edit);
		var (width, height) = edit.Size;
		if (!map.From(0, 0, out var ax, out var ay) || !map.From(width, height, out var bx, out var by))
			throw new InvalidOperationException(
				"It is not saved: the crop cannot be found on the picture.");
		var placed = new TurnStep(edit.AllQuarters).Forward(edit.Width, edit.Height);
		var first = placed.Apply(ax, ay);
		var second = placed.Apply(bx, by);
		int left = (int)Math.Round(Math.Min(first.X, second.X)) - far;
		int top = (int)Math.Round(Math.Min(first.Y, second.Y)) - down;
		int right = Math.Min((int)Math.Round(Math.Max(first.X, second.X)) - far, transformed.Width);
		int bottom = Math.Min((int)Math.Round(Math.Max(first.Y, second.Y)) - down, transformed.Height);
		var lost = new List<string>();
		if (left < 0) lost.Add(Pixels(-left, "off the left"));
		if (top < 0) lost.Add(Pixels(-top, "off the top"));
		// Negative edges are reported as lost before being clamped; right and bottom were already
		// clamped to the turned size.
		left = Math.Max(0, left);
		top = Math.Max(0, top);
		// The crop has to keep at least one pixel each way after clamping.
		if (right - left < 1 || bottom - top < 1)
			throw new InvalidOperationException(
				"It is not saved: what is kept lies in the pixels a JPG loses to be turned.");
		// On the MCU grid, as a blocks crop asks.
		var mcuW = 8 * transformed.MaxH;
		var mcuH = 8 * transformed.MaxV;
		// This rounds down to the MCU grid, e.g. MaxH 2 gives mcuW 16, so left 20 becomes 16 and
		// those 4 pixels are reported in the loss.
		var alignedLeft = left / mcuW * mcuW;
		var alignedTop = top / mcuH * mcuH;
		if (left > alignedLeft) lost.Add(Pixels(left - alignedLeft, "more on the left"));
		if (top > alignedTop) lost.Add(Pixels(top - alignedTop, "more on the top"));
		// When the crop covers the whole turned picture, no block crop is made and the turned
		// blocks are returned as they are.
		if (alignedLeft == 0 && alignedTop == 0 && right == transformed.Width && bottom == transformed.Height)
			return (transformed, lost.Count == 0 ? null : string.Join(" and ", lost));
		var result = JpegTurn.Crop(transformed, alignedLeft, alignedTop, right - alignedLeft,
			bottom - alignedTop);
		// The old thumbnail shows the picture before; what is kept of it does not.
		var picture = result.Write();
		var kept = JpegTurn.RemadeMetadata(result.Kept, JpegTurn.Dihedral.None, result.Width,
			result.Height, longest => Thumbnail(Decoded(picture), longest));
		// The blocks' own Kept list is refilled in place with the remade segments.
		result.Kept.Clear();
		result.Kept.AddRange(kept);
		return (result, lost.Count == 0 ? null : string.Join(" and ", lost));
	}

	private static string Pixels(int count, string where) =>
		$"{count} pixel{(count == 1 ? "" : "s")} {where}";

	/// <summary>The picture straightened by hand, as a JPEG the same size as before: 8 bits a
	/// sample, no restart markers, and its other segments as the pixels delivered them.</summary>
	private static JpegBlocks Recoded(byte[] jpeg, JpegBlocks blocks, PictureEdit edit,
		int orientation, JpegTurn.Dihedral total)
	{
		if (blocks.Components.Count == 4)
			throw new InvalidOperationException("It is not saved: a CMYK JPG cannot be straightened.");
		// The encoder falls back to a set quality when none can be read from the old tables.
		var quality = JpegQuality.Of(blocks) ?? JpegQuality.Otherwise;
		var picture = Decoded(jpeg);
		var gray = picture.Channels == 1;
		var channels = gray ? 1 : 3;
		// The edit turned by the picture's own turns, against its own size as stored.
		var pixels = EditedPixels.Bicubic(picture.Pixels, picture.Width, picture.Height, channels,
			edit, ToStored(orientation, picture.Width, picture.Height),
			Enumerable.Repeat((byte)255, channels).ToArray(), out var width, out var height);
		var edited = new Raster(width, height, channels, pixels, 0, 0);
		var encoded = Jpeg.Encode(width, height, gray ? PixelLayout.Gray8 : PixelLayout.Bgr24, pixels,
			quality, []);
		var result = JpegBlocks.Read(encoded);
		// The other pictures it holds, the turns by hand among them.
		var kept = JpegTurn.RemadeMetadata(blocks.Kept, total, width, height,
			longest => Thumbnail(edited, longest));
		result.Kept.Clear();
		result.Kept.AddRange(kept);
		return result;
	}

	/// <summary>The JPEG's pixels, as a raster of one or three channels.</summary>
	private static Raster Decoded(byte[] jpeg)
	{
		var encoded = Jpeg.Read(new MemoryStream(jpeg, false));
		// Only gray or three-colour pixels are taken, matching the Gray8 and Bgr24 layouts encoded
		// later.
		if (encoded.Channels is not (1 or 3))
			throw new InvalidOperationException("It is not saved: its colours cannot be read.");
		return new Raster(encoded.Width, encoded.Height, encoded.Channels, encoded.Pixels, 0, 0);
	}

	/// <summary>The little picture other pictures carry: the edited picture, shrunk so its
	/// longest side fits, and saved as a JPEG of its own.</summary>
	private static (byte[] Bytes, int Width, int Height)? Thumbnail(Raster picture, int longest)
	{
		// The clone keeps the shrink from touching the edited raster, which is used again for
		// other thumbnails.
		var shown = picture.Clone();
		shown.ShrinkToFit(longest);
		var layout = shown.Channels == 1 ? PixelLayout.Gray8 : PixelLayout.Bgr24;
		return (Jpeg.Encode(shown.Width, shown.Height, layout, shown.Pixels, 75, []),
			shown.Width, shown.Height);
	}
}
