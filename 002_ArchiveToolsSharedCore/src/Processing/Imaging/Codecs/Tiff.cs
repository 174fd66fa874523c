/*
 * Decodes TIFF images into 8-bit BGR, grey or BGRA pixels, plus 16-bit values for deep grey and
 * colour, and writes single-strip TIFF files. On reading, PageOf turns the tags of the first IFD
 * into a Page and refuses layouts the decoder does not handle. Planes then cuts the data into its
 * strips or tiles, decodes each piece in parallel and undoes bit order and prediction. It places
 * every piece into one buffer per plane, and Expand converts those samples to output pixels. Write
 * collects tags in tag order, lays out the header, IFD, long tag values and then the image data,
 * and only then fills in the strip offset.
 */
using System.IO.Compression;

namespace ArchiveTools.Shared.Processing.Imaging.Codecs;

// The Tag Image File Format (http://www.libtiff.org/). What is read is black and white, grey
// and grey with alpha, palette, colour, colour with alpha and CMYK, at 1 to 16 bits, stripped
// or tiled, uncompressed, fax-coded (CCITT), LZW, Deflate, PackBits or JPEG.
public static class Tiff
{
   public static bool Is(ReadOnlySpan<byte> start) => TiffIfd.IsTiff(start);

   /// <summary>
   /// Reads one IFD into a Page, using the TIFF defaults for absent tags: no compression, one
   /// sample, interleaved samples, no predictor, fill order 1 and orientation 1. Contradictory data
   /// throws InvalidDataException; valid data this decoder does not handle throws
   /// PictureRefusedException.
   /// </summary>
   internal static Page PageOf(TiffIfd ifd)
   {
      var p = new Page
      {
         Width = (int)ifd.Number(TiffTag.ImageWidth),
         Height = (int)ifd.Number(TiffTag.ImageLength),
         Compression = (int)ifd.Number(TiffTag.Compression, 1),
         Samples = (int)ifd.Number(TiffTag.SamplesPerPixel, 1),
         Planar = (int)ifd.Number(TiffTag.PlanarConfiguration, 1),
         Predictor = (int)ifd.Number(TiffTag.Predictor, 1),
         FillOrder = (int)ifd.Number(TiffTag.FillOrder, 1),
         T4Options = ifd.Number(TiffTag.T4Options),
         Orientation = (int)ifd.Number(TiffTag.Orientation, 1)
      };
      if (p.Width <= 0 || p.Height <= 0)
         throw new InvalidDataException("The TIFF is broken.");

      // An orientation outside 1 to 8 is read as 1, not rejected.
      if (p.Orientation is < 1 or > 8) p.Orientation = 1;

      // A missing BitsPerSample means one bit. Every channel must share one depth, because Expand
      // reads all samples at p.Bits.
      var bits = ifd.Numbers(TiffTag.BitsPerSample) ?? [1];
      if (bits.Distinct().Count() > 1) throw new PictureRefusedException("its channels differ in depth");
      p.Bits = (int)bits[0];
      if (p.Bits is < 1 or > 16) throw new PictureRefusedException($"it is a {p.Bits}-bit TIFF");
      // SampleFormat 1 is unsigned integer, 2 signed integer and 3 floating point; only unsigned
      // is read.
      var format = ifd.Number(TiffTag.SampleFormat, 1);
      if (format == 3) throw new PictureRefusedException("it holds floating-point samples");
      if (format == 2) throw new PictureRefusedException("it holds signed samples");
      // With no PhotometricInterpretation tag, fax compressions 2 to 4 imply 0 (WhiteIsZero),
      // three or more samples imply 2 (RGB), and anything else implies 1 (BlackIsZero).
      p.Photometric = (int)ifd.Number(TiffTag.PhotometricInterpretation,
         p.Compression is 2 or 3 or 4 ? 0 : p.Samples >= 3 ? 2 : 1);
      // ColourSamples counts the samples that carry colour; any samples beyond them are extra.
      // Grey and palette use one, RGB and YCbCr three, and separated (5) uses NumberOfInks, four
      // when the tag is absent.
      p.ColourSamples = p.Photometric switch
      {
         0 or 1 or 3 => 1,
         2 or 6 => 3,
         5 => (int)ifd.Number(TiffTag.NumberOfInks, 4),
         8 or 9 or 10 => throw new PictureRefusedException("it is a CIE Lab TIFF"),
         _ => throw new PictureRefusedException($"its colours are stored in a way this code does not read ({p.Photometric})")
      };
      // Only four inks with InkSet 1, the CMYK ink set, are accepted.
      if (p.Photometric == 5 && (p.ColourSamples != 4 || ifd.Number(TiffTag.InkSet, 1) != 1))
         throw new PictureRefusedException("its inks are not cyan, magenta, yellow and black");
      if (p.Samples < p.ColourSamples)
         throw new InvalidDataException("The TIFF is broken.");
      // YCbCr is only read through JPEG, whose decoder does the colour conversion. Compression 6
      // is the old JPEG scheme.
      if (p.Photometric == 6 && p.Compression != 7) throw new PictureRefusedException("it is stored as YCbCr without JPEG");
      if (p.Compression == 6) throw new PictureRefusedException("it is an old-style JPEG TIFF");

      var extra = ifd.Numbers(TiffTag.ExtraSamples) ?? [];
      // Only the first ExtraSamples value is consulted: 1 is associated (premultiplied) alpha and
      // 2 is unassociated alpha. Any other value, or no tag, means no alpha.
      if (p.Samples > p.ColourSamples && extra.Length >= 1 && extra[0] is 1 or 2)
      {
         p.Alpha = true;
         p.Associated = extra[0] == 1;
      }

      if (p.Photometric == 3)
      {
         // ColorMap holds all reds, then all greens, then all blues, each as 16-bit values. Red is
         // map[i], green map[count + i] and blue map[2 * count + i]; the Bgr is built from them in
         // blue, green, red order.
         var map = ifd.Numbers(TiffTag.ColorMap) ?? throw new InvalidDataException("The palette TIFF has no palette.");
         var count = 1 << p.Bits; // the palette is as deep as the samples, not as its entry count
         // For example, a 4-bit palette needs 16 entries per channel, so at least 48 values.
         if (map.Length < 3 * count) throw new InvalidDataException("The TIFF's palette is short.");
         p.Palette = [.. Enumerable.Range(0, count).Select(i => new Bgr(
            Deep.To8((ushort)map[2 * count + i]),
            Deep.To8((ushort)map[count + i]),
            Deep.To8((ushort)map[i])))];
      }

      (p.DpiX, p.DpiY) = ifd.Resolution();
      return p;
   }

   /// <summary>
   /// Maps the photometric value to a stored kind. Grey at one bit is bilevel, palette is 3,
   /// separated is 5, and RGB and YCbCr both count as RGB.
   /// </summary>
   static PictureHeader HeaderOf(Page p) => new()
   {
      Width = p.Width, Height = p.Height, DpiX = p.DpiX, DpiY = p.DpiY,
      Kind = p.Photometric switch
      {
         0 or 1 => p.Bits == 1 ? StoredKind.Bilevel : StoredKind.Gray,
         3 => StoredKind.Palette,
         5 => StoredKind.Cmyk,
         _ => StoredKind.Rgb
      },
      BitsPerSample = p.Bits, HasAlpha = p.Alpha, Palette = p.Palette, Orientation = p.Orientation
   };

   /// <summary>
   /// Parses only the first IFD and reads no pixel data. Running out of bytes is reported as
   /// corrupt data, like the other parse errors.
   /// </summary>
   public static PictureHeader Header(Stream stream)
   {
      try { return HeaderOf(PageOf(TiffIfd.First(stream))); }
      catch (EndOfStreamException) { throw new InvalidDataException("The TIFF is broken."); }
   }

   /// <summary>
   /// The whole stream is buffered because pieces sit at arbitrary offsets, and Planes slices them
   /// out of one array.
   /// </summary>
   public static DecodedPicture Read(Stream stream)
   {
      using var copy = new MemoryStream();
      stream.CopyTo(copy);
      try { return Decode(copy.ToArray()); }
      catch (EndOfStreamException) { throw new InvalidDataException("The TIFF is broken."); }
   }

   static DecodedPicture Decode(byte[] data)
   {
      var first = TiffIfd.First(new MemoryStream(data, false));
      var p = PageOf(first);
      var header = HeaderOf(p);
      var w = p.Width;
      var jpeg = p.Compression == 7;
      var bits = p.Bits;
      var samples = p.Samples;
      var photometric = p.Photometric;
      var colourSamples = p.ColourSamples;
      var alpha = p.Alpha;

      // A JPEG TIFF's stream is a JPEG's, and 8 bit. YCbCr is converted to RGB the way a JPEG
      // file's is; a planar or CMYK one is refused.
      var transform = Jpeg.Transform.None;
      // A JPEG piece decodes to 8-bit samples with one channel for grey and three otherwise.
      // Samples, photometric and alpha are rewritten to describe that decoded form rather than the
      // tags.
      if (jpeg)
      {
         if (p.Planar == 2) throw new PictureRefusedException("it is a planar JPEG TIFF");
         if (p.Bits != 8) throw new PictureRefusedException($"it is a {p.Bits}-bit JPEG TIFF");
         if (photometric == 5) throw new PictureRefusedException("it is a CMYK TIFF stored as JPEG");
         transform = photometric == 6 ? Jpeg.Transform.YCbCr : Jpeg.Transform.None;
         colourSamples = photometric is 0 or 1 ? 1 : 3;
         samples = colourSamples;
         photometric = photometric is 0 or 1 ? 1 : 2;
         alpha = false;
      }

      // Planar 2 keeps each sample in its own plane, so there are as many planes as samples, with
      // one sample per pixel in each. Otherwise one plane interleaves all samples.
      var planes = p.Planar == 2 ? samples : 1;
      var perPixel = p.Planar == 2 ? 1 : samples;
      // For example, width 10 with three 8-bit samples gives 30 bytes; width 10 at one bit gives
      // (10 + 7) / 8 = 2 bytes.
      var rowBytes = ((long)w * perPixel * bits + 7) / 8;

      // The image splits into the strips or tiles the writer chose to cut it into, each with
      // its own location and length, and a strip can cover fewer rows than it is cut to (the
      // last one does). The pieces are decoded in parallel.
      var tables = jpeg ? first.Bytes(TiffTag.JpegTables) : null;
      // JPEG pieces ignore the stride argument, because their decoded rows are width times the
      // colour channel count.
      var buffers = Planes(data, first, p, planes, perPixel, bits,
         jpeg ? (raw, width, rows, _) => JpegChunk(raw, tables, transform, width, rows, colourSamples)
              : (raw, width, rows, chunkRowBytes) => Decompress(p, raw, width, rows, chunkRowBytes));

      // 16-bit samples follow the file's byte order (Motorola is big-endian). JPEG output is
      // always 8-bit, so byte order does not matter there.
      return Expand(header, p, buffers, (int)rowBytes, bits, samples, colourSamples, photometric, alpha,
         first.Motorola && !jpeg);
   }

   // The image, taken apart: each plane's raw pixels at the full image's stride, with what a
   // tile holds past the image's right and bottom edges left out. decode turns one stored
   // piece's bytes into that piece's rows.
   internal static byte[][] Planes(byte[] data, TiffIfd ifd, Page p, int planes, int perPixel, int bits,
      Func<byte[], int, int, int, byte[]> decode)
   {
      var w = p.Width;
      var h = p.Height;
      var bitsPerPixel = perPixel * bits;
      var rowBytes = ((long)w * bitsPerPixel + 7) / 8;
      // Each plane is one array indexed by int, so the plane's size must fit in an int.
      if (rowBytes * h > int.MaxValue) throw new PictureRefusedException("it is too large");
      var buffers = new byte[planes][];
      for (var b = 0; b < planes; b++) buffers[b] = new byte[rowBytes * h];

      // The presence of TileWidth selects tiles. The tile offset and byte count tags fall back to
      // the strip ones.
      bool tiled = ifd.Has(TiffTag.TileWidth);
      int chunkW, chunkH;
      long[] offsets;
      long[] counts;
      int across, down;
      if (tiled)
      {
         chunkW = (int)ifd.Number(TiffTag.TileWidth);
         chunkH = (int)ifd.Number(TiffTag.TileLength);
         if (chunkW <= 0 || chunkH <= 0) throw new InvalidDataException("The TIFF is broken.");
         across = (w + chunkW - 1) / chunkW;
         down = (h + chunkH - 1) / chunkH;
         offsets = ifd.Numbers(TiffTag.TileOffsets) ?? ifd.Numbers(TiffTag.StripOffsets)
            ?? throw new InvalidDataException("The TIFF is broken.");
         counts = ifd.Numbers(TiffTag.TileByteCounts) ?? ifd.Numbers(TiffTag.StripByteCounts)
            ?? throw new InvalidDataException("The TIFF is broken.");
      }
      else
      {
         chunkW = w;
         // A missing RowsPerStrip means one strip for the whole image, and larger values are
         // clamped to the height. For example, h = 100 with 30 rows per strip gives down = 4, and
         // the last strip covers 10 rows.
         chunkH = (int)Math.Clamp(ifd.Number(TiffTag.RowsPerStrip, h), 1, h);
         across = 1;
         down = (h + chunkH - 1) / chunkH;
         offsets = ifd.Numbers(TiffTag.StripOffsets)
            ?? throw new InvalidDataException("The TIFF is broken.");
         counts = ifd.Numbers(TiffTag.StripByteCounts);
         if (counts == null)
         {
            // Without StripByteCounts, only one uncompressed strip is accepted, and its length is
            // taken as the full image size.
            if (offsets.Length != 1 || p.Compression != 1)
               throw new InvalidDataException("The TIFF is broken.");
            counts = [rowBytes * h];
         }
      }
      // Pieces are numbered row by row within a plane, with planes one after another: index =
      // plane * perPlane + row of pieces * across + column.
      var perPlane = across * down;
      if (offsets.Length < perPlane * planes || counts.Length < perPlane * planes)
         throw new InvalidDataException("The TIFF is broken.");
      // The stride of a decoded piece. For tiles this is the full tile width, which can run past
      // the image's right edge.
      var chunkRowBytes = (int)(((long)chunkW * bitsPerPixel + 7) / 8);

      Parallel.For(0, perPlane * planes, index =>
      {
         var plane = index / perPlane;
         var n = index % perPlane;
         var column = n % across;
         var y0 = n / across * chunkH;
         // A tile always decodes its full height, even at the bottom edge. A strip is cut short
         // there, for example 10 rows when y0 = 90 in a 100-row image.
         var rows = tiled ? chunkH : Math.Min(chunkH, h - y0);

         var offset = offsets[index];
         // The length is clipped to the bytes left in the file. A piece with offset 0, an offset
         // past the end or no bytes is skipped, and its area stays zero.
         var length = (int)Math.Min(counts[index], Math.Max(0, data.Length - offset));
         if (offset <= 0 || offset >= data.Length || length <= 0) return;
         // The bytes are copied out so that reversing bits and decoding work on an array private
         // to this piece, leaving data unchanged for the other pieces running in parallel.
         var raw = data.AsSpan((int)offset, length).ToArray();

         // The bits may run low-to-high within each byte.
         if (p.FillOrder == 2)
            for (var i = 0; i < raw.Length; i++) raw[i] = Reverse(raw[i]);
         var chunk = decode(raw, chunkW, rows, chunkRowBytes);
         // Prediction is undone per piece after decompression, using the piece's own stride,
         // before the rows are placed.
         if (p.Predictor == 2) Undifference(chunk, chunkRowBytes, rows, perPixel, bits, ifd.Motorola);
         else if (p.Predictor == 3) throw new PictureRefusedException("it holds floating-point samples");

         // xBytes is the piece's left edge within an image row, and copy clips it at the image's
         // right edge. For example, width 100, tiles 64 wide at 8 bits: column 1 starts at byte 64
         // and copies min(64, 36) = 36 bytes.
         var xBytes = (int)((long)column * chunkW * bitsPerPixel / 8);
         var copy = (int)Math.Min(chunkRowBytes, rowBytes - xBytes);
         // Tile rows below the image's bottom edge are dropped.
         for (var y = 0; y < rows && y0 + y < h; y++)
            Buffer.BlockCopy(chunk, y * chunkRowBytes, buffers[plane], (int)((y0 + y) * rowBytes) + xBytes, copy);
      });
      return buffers;
   }

   /// <summary>
   /// Mirrors the bit order of a byte by swapping nibbles, then bit pairs, then single bits. For
   /// example, 0x01 becomes 0x80 and 0xC0 becomes 0x03.
   /// </summary>
   internal static byte Reverse(byte value)
   {
      value = (byte)(((value & 0xF0) >> 4) | ((value & 0x0F) << 4));
      value = (byte)(((value & 0xCC) >> 2) | ((value & 0x33) << 2));
      return (byte)(((value & 0xAA) >> 1) | ((value & 0x55) << 1));
   }

   /// <summary>
   /// Turns one stored piece into rows of rowBytes each, asking every decoder for rowBytes * rows
   /// bytes.
   /// </summary>
   internal static byte[] Decompress(Page p, byte[] raw, int width, int rows, int rowBytes)
   {
      var expected = rowBytes * rows;
      switch (p.Compression)
      {
         case 1:
            // Uncompressed data is trimmed if it is too long and zero-padded if it is too short.
            return raw.Length >= expected
               ? raw.Length == expected ? raw : raw[..expected]
               : BlockCopy(raw, expected);
         case 2 or 3 or 4:
         {
            // Fax coding only carries one-bit, one-sample images.
            if (p.Bits != 1 || p.Samples != 1) throw new InvalidDataException("The fax-coded TIFF is broken.");
            var mode = p.Compression switch
            {
               2 => CcittDecoder.Mode.ModifiedHuffman,
               3 => CcittDecoder.Mode.Group3,
               _ => CcittDecoder.Mode.Group4
            };
            // The first flag comes from T4Options bit 0, which TIFF uses for two-dimensional
            // coding. The second comes from bit 2, the fill-bits option, and is always set for
            // Modified Huffman, whose rows TIFF starts on byte boundaries.
            var grid = CcittDecoder.Decode(raw, width, rows, mode,
               (p.T4Options & 1) != 0, p.Compression == 2 || (p.T4Options & 0x4) != 0, false);
            // Each nonzero grid cell sets its bit, most significant bit first, in a row of
            // rowBytes bytes.
            var bitmap = new byte[expected];
            for (var y = 0; y < rows; y++)
               for (var x = 0; x < width; x++)
                  if (grid[y * width + x] != 0) bitmap[y * rowBytes + (x >> 3)] |= (byte)(0x80 >> (x & 7));
            return bitmap;
         }
         case 5:
            return TiffLzw.Decode(raw, expected);
         // Both codes hold zlib-wrapped Deflate. Reading stops at the expected size or at the end
         // of the stream. If the stream turns out corrupt after some output, that output is kept
         // and the rest stays zero; corruption before any output still throws.
         case 8 or 32946:
         {
            var inflated = new byte[expected];
            using var stream = new ZLibStream(new MemoryStream(raw, false), CompressionMode.Decompress);
            var at = 0;
            try
            {
               while (at < expected)
               {
                  var read = stream.Read(inflated, at, expected - at);
                  if (read == 0) break;
                  at += read;
               }
            }
            catch (InvalidDataException) when (at > 0) { }
            return inflated;
         }
         case 32773:
            return PackBits.Decode(raw, expected);
         default:
            throw new PictureRefusedException($"it is compressed in a way this code does not read ({p.Compression})");
      }

      static byte[] BlockCopy(byte[] raw, int expected)
      {
         var padded = new byte[expected];
         raw.CopyTo(padded, 0);
         return padded;
      }
   }

   // A piece of JPEG: the TIFF's shared tables are slipped in ahead of the piece's own
   // segments, in place of its SOI, so the piece reads as a whole JPEG file.
   static byte[] JpegChunk(byte[] raw, byte[]? tables, Jpeg.Transform transform,
      int width, int rows, int channels)
   {
      var stream = raw;
      if (tables != null && tables.Length > 4 && raw.Length > 2)
      {
         // The tables' last two bytes, their EOI marker, and the piece's first two bytes, its SOI,
         // are dropped. For example, 100 bytes of tables and a 5000-byte piece give 5096 bytes.
         stream = new byte[tables.Length - 2 + raw.Length - 2];
         Buffer.BlockCopy(tables, 0, stream, 0, tables.Length - 2);
         Buffer.BlockCopy(raw, 2, stream, tables.Length - 2, raw.Length - 2);
      }
      // The decoded size can differ from the piece's. Rows and columns are copied up to the
      // smaller of the two sizes, and the rest of the output stays zero.
      var pixels = Jpeg.Samples(stream, transform, out var chunkW, out var chunkH, out var got);
      var chunkRow = width * channels;
      var copyRow = Math.Min(chunkW, width) * channels;
      var output = new byte[chunkRow * rows];
      if (got != channels) throw new InvalidDataException("The JPEG in the TIFF does not match it.");
      for (var y = 0; y < Math.Min(chunkH, rows); y++)
         Buffer.BlockCopy(pixels, y * chunkW * channels, output, y * chunkRow, copyRow);
      return output;
   }

   /// <summary>
   /// Reverses horizontal differencing: each sample gets the already restored value of the same
   /// channel one pixel to the left added to it, wrapping at the sample size. At 8 bits, the stored
   /// row 10, 5, 250 with one sample per pixel becomes 10, 15, 9, since 265 wraps to 9.
   /// </summary>
   static void Undifference(byte[] chunk, int rowBytes, int rows, int perPixel, int bits, bool motorola)
   {
      if (bits == 8)
      {
         for (var y = 0; y < rows; y++)
         {
            var row = y * rowBytes;
            for (var x = perPixel; x < rowBytes; x++) chunk[row + x] += chunk[row + x - perPixel];
         }
         return;
      }
      if (bits == 16)
      {
         for (var y = 0; y < rows; y++)
         {
            var row = y * rowBytes;
            // 16-bit samples are read and written back in the file's byte order.
            int Get(int at) => motorola ? chunk[row + at * 2] << 8 | chunk[row + at * 2 + 1]
                                        : chunk[row + at * 2] | chunk[row + at * 2 + 1] << 8;
            for (var x = perPixel; x < rowBytes / 2; x++)
            {
               var v = (ushort)(Get(x) + Get(x - perPixel));
               if (motorola) { chunk[row + x * 2] = (byte)(v >> 8); chunk[row + x * 2 + 1] = (byte)v; }
               else { chunk[row + x * 2] = (byte)v; chunk[row + x * 2 + 1] = (byte)(v >> 8); }
            }
         }
         return;
      }
      // Depths other than 8 and 16 are refused with the predictor.
      throw new PictureRefusedException($"it uses the predictor at {bits} bits");
   }

   static DecodedPicture Expand(PictureHeader header, Page p, byte[][] buffers, int rowBytes, int bits,
      int samples, int colourSamples, int photometric, bool alpha, bool motorola)
   {
      var w = p.Width;
      var h = p.Height;
      var planar = buffers.Length > 1;
      // Sample s of pixel x in row y comes from plane s at index x when the data is planar, and
      // from index x * samples + s otherwise. 8-bit and 16-bit samples are read directly; other
      // depths are read bit by bit.
      int Sample(int y, int x, int s)
      {
         var buffer = buffers[planar ? s : 0];
         var index = planar ? x : x * samples + s;
         var at = y * rowBytes;
         return bits switch
         {
            8 => buffer[at + index],
            16 => motorola ? buffer[at + index * 2] << 8 | buffer[at + index * 2 + 1]
                           : buffer[at + index * 2] | buffer[at + index * 2 + 1] << 8,
            _ => Bits(buffer, at, index * bits, bits)
         };
      }

      var max = (1 << bits) - 1;
      // Scales a sample to 0 to 255. For example, a 4-bit sample 7 with max 15 gives (1785 + 7) /
      // 15 = 119.
      byte EightBit(int v) => bits == 8 ? (byte)v : bits == 16 ? Deep.To8((ushort)v) : (byte)((v * 255 + max / 2) / max);
      // Output is 4 channels with alpha, 1 channel for grey and for a palette whose header reports
      // grey, and 3 channels otherwise.
      var channels = alpha ? 4 : photometric is 0 or 1 || photometric == 3 && header.IsGray ? 1 : 3;
      if ((long)w * h * channels > int.MaxValue) throw new PictureRefusedException("it is too large");
      var pixels = new byte[w * h * channels];
      // Full 16-bit values are kept alongside the 8-bit pixels only for 16-bit grey and RGB, in
      // the same channel order.
      var deep = bits == 16 && photometric is 0 or 1 or 2 ? new ushort[w * h * channels] : null;
      var palette = p.Palette;

      Parallel.For(0, h, y =>
      {
         for (var x = 0; x < w; x++)
         {
            var at = (y * w + x) * channels;
            int r;
            int g;
            int b;
            switch (photometric)
            {
               case 0:
               {
                  // WhiteIsZero is inverted so that larger values are lighter.
                  var v = max - Sample(y, x, 0);
                  r = g = b = v;
                  break;
               }
               case 1:
               {
                  var v = Sample(y, x, 0);
                  r = g = b = v;
                  break;
               }
               case 3:
               {
                  var i = Sample(y, x, 0);
                  // An index past the palette's end is drawn black.
                  var c = i < palette.Length ? palette[i] : Bgr.Black;
                  r = c.R; g = c.G; b = c.B;
                  break;
               }
               case 5: // CMYK
               {
                  var k = Sample(y, x, 3);
                  // Each channel is (max − ink) × (max − K) / max. For example, at 8 bits C = 0
                  // and K = 128 give red = 255 × 127 / 255 = 127.
                  r = (int)((long)(max - Sample(y, x, 0)) * (max - k) / max);
                  g = (int)((long)(max - Sample(y, x, 1)) * (max - k) / max);
                  b = (int)((long)(max - Sample(y, x, 2)) * (max - k) / max);
                  break;
               }
               default:
               {
                  r = Sample(y, x, 0);
                  g = Sample(y, x, 1);
                  b = Sample(y, x, 2);
                  break;
               }
            }
            // Alpha is the first sample after the colour samples. Without alpha, pixels are fully
            // opaque.
            var a = alpha ? Sample(y, x, colourSamples) : max;
            if (alpha && p.Associated)
            {
               // Premultiplied colour is divided back out; a fully transparent pixel comes out
               // black.
               static int Unpremultiply(int c, int a, int max) => a == 0 ? 0 : (int)Math.Min(max, ((long)c * max + a / 2) / a);
               // For example, c = 64 and a = 128 at 8 bits give (16320 + 64) / 128 = 128.
               r = Unpremultiply(r, a, max); g = Unpremultiply(g, a, max); b = Unpremultiply(b, a, max);
            }
            if (channels == 1)
            {
               // Palette colours are already 8-bit, so they are stored without scaling.
               pixels[at] = photometric == 3 ? (byte)r : EightBit(r);
               if (deep != null) deep[at] = (ushort)r;
            }
            else
            {
               // Output pixels are ordered blue, green, red, then alpha.
               pixels[at] = photometric == 3 ? (byte)b : EightBit(b);
               pixels[at + 1] = photometric == 3 ? (byte)g : EightBit(g);
               pixels[at + 2] = photometric == 3 ? (byte)r : EightBit(r);
               if (deep != null)
               {
                  deep[at] = (ushort)b;
                  deep[at + 1] = (ushort)g;
                  deep[at + 2] = (ushort)r;
               }
               if (channels == 4)
               {
                  pixels[at + 3] = EightBit(a);
                  if (deep != null) deep[at + 3] = (ushort)a;
               }
            }
         }
      });

      return new DecodedPicture { Header = header, Channels = channels, Pixels = pixels, Deep = deep };
   }

   /// <summary>
   /// Reads count bits starting at a bit offset from row, most significant first. For example, the
   /// 4-bit sample with index 3 starts at bit 12, which is the low nibble of byte 1.
   /// </summary>
   static int Bits(byte[] buffer, int row, int bit, int count)
   {
      var v = 0;
      for (var i = 0; i < count; i++, bit++)
         v = (v << 1) | (buffer[row + (bit >> 3)] >> (7 - (bit & 7)) & 1);
      return v;
   }

   /// <summary>
   /// Writes a little-endian file with one IFD and one strip, which holds the whole image. Short,
   /// Long and Rational store a tag's type, count and value bytes; the sorted dictionary keeps the
   /// entries in ascending tag order.
   /// </summary>
   public static void Write(Stream output, int width, int height, PixelLayout layout, byte[] pixels,
      TiffCompression compression, ushort[]? deep = null, IReadOnlyList<Bgr>? palette = null,
      int bits = 8, double dpiX = 0, double dpiY = 0, int jpegQuality = 90)
   {
      var entries = new SortedDictionary<ushort, (ushort Type, uint Count, byte[] Value)>();
      void Short(ushort tag, params int[] v)
         => entries[tag] = (3, (uint)v.Length, v.SelectMany(x => new[] { (byte)x, (byte)(x >> 8) }).ToArray());
      void Long(ushort tag, uint v) => entries[tag] = (4, 1, BitConverter.GetBytes(v));
      void Rational(ushort tag, params (uint Num, uint Den)[] v)
         => entries[tag] = (5, (uint)v.Length,
            v.SelectMany(x => BitConverter.GetBytes(x.Num).Concat(BitConverter.GetBytes(x.Den))).ToArray());
      Long(TiffTag.ImageWidth, (uint)width);
      Long(TiffTag.ImageLength, (uint)height);
      byte[] data;
      int compressed;
      // Maps the requested compression to its TIFF code; any value not listed is written as
      // Deflate, code 8.
      switch (compression)
      {
         case TiffCompression.None:
            compressed = 1;
            break;
         case TiffCompression.CcittG4:
            compressed = 4;
            break;
         case TiffCompression.Lzw:
            compressed = 5;
            break;
         case TiffCompression.Jpeg:
            compressed = 7;
            break;
         case TiffCompression.Packbits:
            compressed = 32773;
            break;
         default:
            compressed = 8;
            break;
      }

      if (compression == TiffCompression.CcittG4 && layout != PixelLayout.Bilevel)
         throw new ArgumentException("CCITT Group 4 is for black and white only.", nameof(compression));
      if (compression == TiffCompression.Jpeg && layout is not (PixelLayout.Gray8 or PixelLayout.Bgr24))
         throw new ArgumentException("JPEG is for grey and colour only.", nameof(compression));

      // The whole image is encoded as a single JPEG stream. Colour is tagged as YCbCr with 2 × 2
      // subsampling and a reference black and white.
      if (compression == TiffCompression.Jpeg)
      {
         var colour = layout == PixelLayout.Bgr24;
         data = Jpeg.Encode(width, height, layout, pixels, jpegQuality, []);
         Short(TiffTag.BitsPerSample, colour ? new[] { 8, 8, 8 } : new[] { 8 });
         Short(TiffTag.PhotometricInterpretation, colour ? 6 : 1);
         Short(TiffTag.SamplesPerPixel, colour ? 3 : 1);
         if (colour)
         {
            Short(TiffTag.YCbCrSubsampling, 2, 2);
            Rational(TiffTag.ReferenceBlackWhite, (0, 1), (255, 1), (128, 1), (255, 1), (128, 1), (255, 1));
         }
      }
      else if (layout == PixelLayout.Bilevel)
      {
         // Bilevel input rows are (width + 7) / 8 bytes. Because the file is tagged WhiteIsZero,
         // every input bit is inverted, both for the fax grid and for the packed rows.
         var rowBytes = (width + 7) / 8;
         Short(TiffTag.BitsPerSample, 1);
         // White is zero.
         Short(TiffTag.PhotometricInterpretation, 0);
         Short(TiffTag.SamplesPerPixel, 1);
         if (compression == TiffCompression.CcittG4)
         {
            var grid = new byte[width * height];
            for (var y = 0; y < height; y++)
               for (var x = 0; x < width; x++)
                  grid[y * width + x] = (byte)(pixels[y * rowBytes + (x >> 3)] >> (7 - (x & 7)) & 1 ^ 1);
            data = CcittG4.Encode(grid, width, height);
         }
         else
         {
            var inverted = new byte[rowBytes * height];
            for (var i = 0; i < inverted.Length; i++) inverted[i] = (byte)~pixels[i];
            if ((width & 7) != 0)
            {
               // The bits past the right edge are cleared.
               var keep = (byte)(0xFF << (8 - (width & 7)));
               for (var y = 0; y < height; y++) inverted[y * rowBytes + rowBytes - 1] &= keep;
            }
            data = Compress(inverted, compression, rowBytes);
         }
      }
      else
      {
         // Palette images below 4 bits are repacked to 4 bits per index; for example, 2-bit input
         // becomes 4-bit.
         if (layout == PixelLayout.Indexed && bits < 4)
         {
            pixels = Repacked(pixels, width, height, bits, 4);
            bits = 4;
         }
         // Samples per pixel, bits per sample and photometric value for each layout. Any layout
         // not listed is written as 16-bit RGB.
         var (perPixel, depth, photo) = layout switch
         {
            PixelLayout.Gray8 => (1, 8, 1),
            PixelLayout.Bgr24 => (3, 8, 2),
            PixelLayout.Bgra32 => (4, 8, 2),
            PixelLayout.Indexed => (1, bits, 3),
            PixelLayout.Gray16 => (1, 16, 1),
            _ => (3, 16, 2)
         };
         Short(TiffTag.BitsPerSample, Enumerable.Repeat(depth, perPixel).ToArray());
         Short(TiffTag.PhotometricInterpretation, photo);
         Short(TiffTag.SamplesPerPixel, perPixel);
         // ExtraSamples 2 marks the fourth sample as unassociated alpha.
         if (layout == PixelLayout.Bgra32) Short(TiffTag.ExtraSamples, 2);
         if (layout == PixelLayout.Indexed)
         {
            // Palette colours are widened from 8 to 16 bits by multiplying by 257, so 255 becomes
            // 65535. Entries beyond the given palette stay zero.
            var count = 1 << bits;
            var map = new int[3 * count];
            for (var i = 0; i < count && i < palette.Count; i++)
            {
               map[i] = palette[i].R * 257;
               map[count + i] = palette[i].G * 257;
               map[2 * count + i] = palette[i].B * 257;
            }
            Short(TiffTag.ColorMap, map);
         }
         var rows = Rows(width, height, layout, pixels, deep, bits);
         // rows.Length / height is the row stride, which PackBits uses to encode row by row.
         data = Compress(rows, compression, rows.Length / height);
      }

      Short(TiffTag.Compression, compressed);
      Long(TiffTag.StripOffsets, 0); // filled in once the layout of the file is known
      Long(TiffTag.RowsPerStrip, (uint)height);
      Long(TiffTag.StripByteCounts, (uint)data.Length);
      Short(TiffTag.PlanarConfiguration, 1);
      if (dpiX > 0 && dpiY > 0)
      {
         // Resolution is stored as hundredths of a unit, with ResolutionUnit 2 meaning inches. For
         // example, 300 dpi is written as 30000/100.
         Rational(TiffTag.XResolution, ((uint)Math.Round(dpiX * 100), 100));
         Rational(TiffTag.YResolution, ((uint)Math.Round(dpiY * 100), 100));
         Short(TiffTag.ResolutionUnit, 2);
      }

      // The IFD holds a 2-byte count, 12 bytes per entry and a 4-byte next-IFD offset, and it
      // starts at byte 8. Values longer than four bytes follow the IFD, each padded to an even
      // length. For example, 13 entries give an IFD of 162 bytes, so the first long value is at
      // 170.
      var ifdSize = 2 + 12 * entries.Count + 4;
      var dataOffset = (uint)(8 + ifdSize);
      var big = new List<byte[]>(); // the values that do not fit in four bytes
      var bigOffsets = new Dictionary<ushort, uint>();
      foreach (var (tag, value) in entries)
         if (value.Value.Length > 4)
         {
            bigOffsets[tag] = dataOffset;
            big.Add(value.Value);
            dataOffset += (uint)(value.Value.Length + 1 & ~1);
         }
      var imageOffset = dataOffset;
      // The strip offset is known only after the long values are placed. Its value fits in four
      // bytes, so it stays inside its entry, and the entry count does not change.
      entries[TiffTag.StripOffsets] = (4, 1, BitConverter.GetBytes(imageOffset));

      using var file = new BinaryWriter(output, System.Text.Encoding.ASCII, true);
      file.Write("II"u8);
      file.Write((ushort)42);
      file.Write(8u);
      file.Write((ushort)entries.Count);
      foreach (var (tag, value) in entries)
      {
         file.Write(tag);
         file.Write(value.Type);
         file.Write(value.Count);
         // A value of four bytes or fewer is stored in the entry itself, left-aligned and
         // zero-padded.
         if (bigOffsets.TryGetValue(tag, out var at)) file.Write(at);
         else { var buffer = new byte[4]; value.Value.CopyTo(buffer, 0); file.Write(buffer); }
      }
      file.Write(0u); // no further page
      // Long values are written in the same tag order their offsets were assigned in, with the
      // same padding bytes.
      foreach (var value in big)
      {
         file.Write(value);
         if (value.Length % 2 != 0) file.Write((byte)0);
      }
      file.Write(data);
   }

   // Rows of samples from bits wide, repacked as rows of samples to bits wide, high bits first.
   static byte[] Repacked(byte[] pixels, int width, int height, int from, int to)
   {
      // For example, 2-bit samples repacked to 4 bits: x = 2 goes to byte 1 shifted left 4, and x
      // = 3 goes to byte 1 with no shift.
      var source = (width * from + 7) / 8;
      var target = (width * to + 7) / 8;
      var result = new byte[target * height];
      for (var y = 0; y < height; y++)
         for (var x = 0; x < width; x++)
         {
            var sample = Bits(pixels, y * source, x * from, from);
            result[y * target + x * to / 8] |= (byte)(sample << (8 - to - x * to % 8));
         }
      return result;
   }

   /// <summary>
   /// Produces the stored rows: grey is copied, palette rows are cut to the packed size, 8-bit
   /// colour is swapped to RGB order, and 16-bit layouts are built from deep.
   /// </summary>
   static byte[] Rows(int width, int height, PixelLayout layout, byte[] pixels, ushort[]? deep, int bits) =>
      layout switch
      {
         PixelLayout.Gray8 => (byte[])pixels.Clone(),
         PixelLayout.Indexed => pixels.Length == ((width * bits + 7) / 8) * height
            ? (byte[])pixels.Clone() : pixels[..(((width * bits + 7) / 8) * height)],
         PixelLayout.Bgr24 or PixelLayout.Bgra32 => Swapped(pixels, layout == PixelLayout.Bgra32 ? 4 : 3),
         _ => Deepen(width * height, layout == PixelLayout.Gray16 ? 1 : 3, deep)
      };

   static byte[] Swapped(byte[] pixels, int per)
   {
      var result = (byte[])pixels.Clone();
      // Swaps the first and third byte of each pixel, turning BGR into RGB and leaving any fourth
      // byte in place.
      for (var i = 0; i < result.Length; i += per) (result[i], result[i + 2]) = (result[i + 2], result[i]);
      return result;
   }

   static byte[] Deepen(int pixels, int per, ushort[]? deep)
   {
      var output = new byte[pixels * per * 2];
      for (var i = 0; i < pixels; i++)
         for (var c = 0; c < per; c++)
         {
            // deep holds colour as blue, green, red, so the channel index is reversed to write
            // RGB. Each value is stored low byte first, to match the little-endian header.
            var v = deep![i * per + (per == 3 ? 2 - c : 0)];
            output[(i * per + c) * 2] = (byte)v;
            output[(i * per + c) * 2 + 1] = (byte)(v >> 8);
         }
      return output;
   }

   /// <summary>
   /// Compresses the rows in the given scheme. PackBits needs the row stride because it encodes row
   /// by row.
   /// </summary>
   internal static byte[] Compress(byte[] rows, TiffCompression compression, int rowBytes = 0)
   {
      switch (compression)
      {
         case TiffCompression.None:
            return rows;
         case TiffCompression.Packbits:
            return PackBits.Encode(rows, rowBytes);
         case TiffCompression.Lzw:
            return TiffLzw.Encode(rows);
         default:
         {
            using var memory = new MemoryStream();
            // The zlib stream leaves memory open, and disposing it writes the final block before
            // ToArray reads the bytes.
            using (var flate = new ZLibStream(memory, CompressionLevel.Optimal, true))
               flate.Write(rows);
            return memory.ToArray();
         }
      }
   }

   /// <summary>
   /// One page's decoded tags. Filled by PageOf, they drive Planes, Decompress and Expand. Planar
   /// is 2 for separate planes, ColourSamples counts only colour samples, and Associated marks
   /// premultiplied alpha.
   /// </summary>
   internal sealed class Page
   {
      public int Width;
      public int Height;
      public int Bits;
      public int Samples;
      public int Compression;
      public int Photometric;
      public int Planar;
      public int Predictor;
      public int FillOrder;
      public int ColourSamples;
      public bool Alpha;
      public bool Associated;
      public long T4Options;
      public double DpiX;
      public double DpiY;
      public int Orientation;
      public Bgr[]? Palette;
   }
}
