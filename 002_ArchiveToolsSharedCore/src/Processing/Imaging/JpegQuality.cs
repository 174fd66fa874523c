using ArchiveTools.Shared.Processing.Imaging.Codecs;

namespace ArchiveTools.Shared.Processing.Imaging;

public static class JpegQuality
{
	/// <summary>What a picture with no quality of its own is billed at.</summary>
	public const int Otherwise = 90;

	/// <summary>The quality a JPEG was made at, read off its luma quantisation table;
	/// null when it has no quantisation table at all.</summary>
	public static int? Of(JpegBlocks blocks)
	{
		var stored = blocks.Components.Count == 0 ? null : blocks.Quant[blocks.Components[0].Table];
		if (stored == null) return null;
		var tables = Tables.Value;
		var quality = 0;
		long best = long.MaxValue;
		for (var q = 1; q <= 100; q++)
		{
			long distance = 0;
			for (var i = 0; i < 64; i++) distance += Math.Abs(tables[q][i] - stored[i]);
			// Strict less-than keeps the lowest quality on a tie.
			if (distance < best) { quality = q; best = distance; }
		}
		return quality;
	}

	private static ushort[][] Make()
	{
		// Slot 0 stays empty so each table's index equals its quality.
		var tables = new ushort[101][];
		var flat = Enumerable.Repeat((byte)128, 16 * 16 * 3).ToArray();
		for (var q = 1; q <= 100; q++)
		{
			// Encoding a small flat grey picture at each quality captures this encoder's own luma
			// table for it.
			var encoded = Jpeg.Encode(16, 16, PixelLayout.Bgr24, flat, q, []);
			var blocks = JpegBlocks.Read(encoded);
			tables[q] = blocks.Quant[blocks.Components[0].Table]!;
		}
		return tables;
	}

	private static readonly Lazy<ushort[][]> Tables = new(Make);
}
