using System;
using System.Linq;
using System.Threading.Tasks;

namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>Grayscale images, and the filters built on them.</summary>
internal static class Gray
{
	/// <summary>The lightest value in each window of <paramref name="width"/> by
	/// <paramref name="height"/> pixels; what lies past the picture counts as
	/// <paramref name="outside"/>.</summary>
	public static GrayImage Lightest(GrayImage source, int width, int height, byte outside = 0) =>
		Filter(source, width, height, lightest: true, outside);

	/// <summary>The darkest value in each window; what lies past the picture counts as
	/// <paramref name="outside"/>, light unless told otherwise.</summary>
	public static GrayImage Darkest(GrayImage source, int width, int height, byte outside = 255) =>
		Filter(source, width, height, lightest: false, outside);

	/// <summary>The separable running max (or min, when darkest) over a window: the rows
	/// first, then the columns of the result.</summary>
	private static GrayImage Filter(GrayImage source, int bw, int bh, bool lightest, byte outside)
	{
		// The filter is split in two because the lightest or darkest value over a rectangle equals
		// that of each row's window taken again down the columns. The cost then grows with the
		// image, not with the window area.
		var w = source.Width;
		var h = source.Height;
		var across = new byte[w * h];
		// Each iteration writes only its own row of across, so the rows can run in parallel
		// without locking.
		Parallel.For(0, h, y =>
		{
			// One line at a time, so the filter's positions are an array it indexes.
			var line = new byte[w];
			Array.Copy(source.Pixels, y * w, line, 0, w);
			Array.Copy(Running(line, bw, lightest, outside), 0, across, y * w, w);
		});
		var down = new byte[w * h];
		// The columns pass reads across only after every row is done, and each iteration writes
		// only its own column of down.
		Parallel.For(0, w, x =>
		{
			// A column is gathered into its own array because Running works on one contiguous
			// line.
			var line = new byte[h];
			for (var y = 0; y < h; y++) line[y] = across[y * w + x];
			var filtered = Running(line, bh, lightest, outside);
			for (var y = 0; y < h; y++) down[y * w + x] = filtered[y];
		});
		return new GrayImage(w, h, down);
	}

	/// <summary>One line of it: the widest (or narrowest) value in a window of size pixels
	/// centred on each position, computed a block at a time from the running max (or min)
	/// counted up and down from the block's own ends - two passes however wide the window.
	/// Material past the ends counts as <paramref name="outside"/>.</summary>
	private static byte[] Running(byte[] line, int size, bool lightest, byte outside)
	{
		var n = line.Length;
		// For an even size the window is not centred. With size 4 and pad 2, position i covers
		// original pixels i-2 to i+1.
		var pad = size / 2;
		// The line with what the windows hang over at its ends filled with the outside value.
		var extended = new byte[n + size];
		Array.Fill(extended, outside);
		Array.Copy(line, 0, extended, pad, n);
		var from = new byte[extended.Length];
		var upto = new byte[extended.Length];
		// The picture as it is before or after each position of the block, counted within
		// the block, both ways.
		for (var i = 0; i < extended.Length; i++)
			from[i] = i % size == 0 ? extended[i] : Pick(from[i - 1], extended[i], lightest);
		// upto restarts at the last position of every block of size, and at the array's end. It
		// runs back to the block's start, mirroring from, which restarts at each block's start.
		for (var i = extended.Length - 1; i >= 0; i--)
			upto[i] = i == extended.Length - 1 || (i + 1) % size == 0 ? extended[i]
				: Pick(upto[i + 1], extended[i], lightest);
		var filtered = new byte[n];
		for (var i = 0; i < n; i++)
		{
			var slid = i; // The window of position i reaches back to here...
			var far = i + size - 1; // ...and on to here, both inside the extended line.
			// A window of size positions spans at most two blocks. upto[i] covers i to the end of
			// its block, and from[far] covers the start of far's block up to far. With size 3 and
			// i = 1, this is (e1, e2) against (e3).
			filtered[i] = Pick(upto[slid], from[Math.Min(far, extended.Length - 1)], lightest);
		}
		return filtered;
	}

	private static byte Pick(byte a, byte b, bool lightest) =>
		lightest ? Math.Max(a, b) : Math.Min(a, b);

	/// <summary>A white image of the given size with a one-pixel black frame along its
	/// edges.</summary>
	public static GrayImage Framed(int w, int h)
	{
		var framed = new GrayImage(w, h);
		// The whole image starts white, so only the edge pixels need setting after.
		Array.Fill(framed.Pixels, (byte)255);
		for (var x = 0; x < w; x++)
		{
			framed[x, 0] = 0;
			framed[x, h - 1] = 0;
		}
		for (var y = 0; y < h; y++)
		{
			framed[0, y] = 0;
			framed[w - 1, y] = 0;
		}
		return framed;
	}

	/// <summary>Lowers <paramref name="seed"/> towards the mask: each pixel takes the darkest
	/// of itself and its neighbours already passed, but never falls below the mask. Two
	/// raster passes, repeated until nothing changes.</summary>
	public static void SeedFill(GrayImage seed, GrayImage mask)
	{
		var w = seed.Width;
		var h = seed.Height;
		var s = seed.Pixels;
		var m = mask.Pixels;
		// No pixel may start below the mask, or the lowering passes could leave it there.
		for (var i = 0; i < s.Length; i++) if (s[i] < m[i]) s[i] = m[i];
		bool raised;
		do
		{
			raised = false;
			// The forward pass takes the left, upper-left, upper and upper-right neighbours, which
			// were already updated this pass. The backward pass takes the other four, so together
			// they cover all eight neighbours.
			for (var y = 0; y < h; y++)
				for (var x = 0; x < w; x++)
				{
					var at = y * w + x;
					var v = s[at];
					if (x > 0) v = Math.Min(v, s[at - 1]);
					if (y > 0)
					{
						v = Math.Min(v, s[at - w]);
						if (x > 0) v = Math.Min(v, s[at - w - 1]);
						if (x < w - 1) v = Math.Min(v, s[at - w + 1]);
					}
					// The mask is a floor: no pixel is taken below it.
					v = Math.Max(v, m[at]);
					// The loop ends because values only fall and can never fall below the mask.
					if (v != s[at]) { s[at] = v; raised = true; }
				}
			for (var y = h - 1; y >= 0; y--)
				for (var x = w - 1; x >= 0; x--)
				{
					var at = y * w + x;
					var v = s[at];
					if (x < w - 1) v = Math.Min(v, s[at + 1]);
					if (y < h - 1)
					{
						v = Math.Min(v, s[at + w]);
						if (x < w - 1) v = Math.Min(v, s[at + w + 1]);
						if (x > 0) v = Math.Min(v, s[at + w - 1]);
					}
					v = Math.Max(v, m[at]);
					if (v != s[at]) { s[at] = v; raised = true; }
				}
		} while (raised);
	}
}

/// <summary>An 8-bit grayscale image held as a bare array of bytes. Pixel <c>i</c> is row
/// <c>i / Width</c>.</summary>
public sealed class GrayImage
{
	/// <summary>
	/// A passed array is kept as it is, not copied, so changes made through either side show in
	/// both.
	/// </summary>
	public GrayImage(int width, int height, byte[]? pixels = null)
	{
		Width = width;
		Height = height;
		Pixels = pixels ?? new byte[width * height];
		if (Pixels.Length != width * height)
			throw new ArgumentException("Pixel count does not match the size");
	}

	public int Width { get; }
	public int Height { get; }
	public byte[] Pixels { get; }

	public byte this[int x, int y]
	{
		get => Pixels[y * Width + x];
		set => Pixels[y * Width + x] = value;
	}

	public int[] Histogram()
	{
		var counts = new int[256];
		// counts has one slot per byte value, so every pixel has a slot.
		foreach (var v in Pixels) counts[v]++;
		return counts;
	}

	public byte Darkest()
	{
		// An image with no pixels reports 255.
		byte darkest = 255;
		foreach (var v in Pixels) if (v < darkest) darkest = v;
		return darkest;
	}
}
