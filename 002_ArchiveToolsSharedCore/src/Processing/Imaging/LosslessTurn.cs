/*
 * Turns TIFF, PNG and JPG pictures by quarter turns and saves them in place, or gives the reason
 * it will not. Refusal checks the extension, existence and read-only flag, and for a TIFF the
 * single page compression found by Compression. Turn repeats that check and throws on any reason.
 * JPGs and JPEG-coded TIFFs go through TurnJpeg, which moves coded blocks; other pictures are
 * decoded and their pages' pixels turned. Each result is first written to a new file beside the
 * original and checked by reading it back, and only then does Replace move it over the original.
 */
using ArchiveTools.Shared.Processing.Imaging.Codecs;

namespace ArchiveTools.Shared.Processing.Imaging;

public static partial class LosslessTurn
{
    /// <summary>
    /// Compared with Path.GetExtension lowered by ToLowerInvariant, so ".TIF" matches as well.
    /// </summary>
    public static readonly IReadOnlyList<string> Extensions = [".tif", ".tiff", ".png", ".jpg", ".jpeg"];

    /// <summary>
    /// Gives the one compression code shared by the kept TIFF pages: -1 when TiffPages reports
    /// grouped (Refusal words this as BigTIFF), null when pages differ, 1 when no page is kept. For
    /// example [8, 32946] gives 8 and [5, 8] gives null. Open and parse errors propagate; Refusal
    /// catches the read and data ones.
    /// </summary>
    internal static int? Compression(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        (bool grouped, IReadOnlyList<int> kept) = StoredPicture.TiffPages(stream);

        if (grouped)
        {
            return -1;
        }

        int? compression = null;

        foreach (int value in kept)
        {
            // 32946 counts as 8, so pages with either code match each other rather than looking
            // mixed.
            int normalised = value == 32946 ? 8 : value;

            if (compression.HasValue && compression.Value != normalised)
            {
                return null;
            }

            compression = normalised;
        }

        return compression ?? 1;
    }

    /// <summary>
    /// Null when StoredPicture can write this compression again; otherwise the reason shown by
    /// Refusal, with codes 6 and 2 worded on their own and any other code named by number.
    /// </summary>
    private static string? Writable(int compression)
    {
        if (StoredPicture.Writable(compression))
        {
            return null;
        }

        switch (compression)
        {
            case 6: return "it holds a JPG in the old way of TIFF 6.0, which cannot be written again";
            case 2: return "its compression, CCITT 1D, cannot be written again";
        }

        return $"its compression ({compression}) cannot be written again";
    }

    /// <summary>Why a picture cannot be turned or saved in its place, or null when it can.</summary>
    public static string? Refusal(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();

        // Checks run in this order, so a file that is missing and also has a wrong extension is
        // reported as the wrong type.
        if (!Extensions.Contains(extension))
        {
            return "it is not a TIFF, PNG or JPG";
        }

        if (!File.Exists(path))
        {
            return "it is not there";
        }

        // Refused here because a turn replaces the file in place.
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly))
        {
            return "it is read-only";
        }

        // JPGs are judged wholly by JpegTurn; PNGs are accepted at this stage, and any decode
        // failure shows only later in Turn.
        if (extension is ".jpg" or ".jpeg")
        {
            return JpegTurn.Refusal(path);
        }

        if (extension is ".png")
        {
            return null;
        }

        try
        {
            // -1 is the grouped result of Compression; 7 hands the TIFF to JpegTiffTurn, which
            // decides for itself; any other single code goes to Writable.
            return Compression(path) switch
            {
                null => "its pages are compressed in different ways",
                -1 => "it is a BigTIFF, which is not written again",
                7 => JpegTiffTurn.Refusal(path),
                int compression => Writable(compression),
            };
        }
        catch (Exception caught) when (caught is InvalidDataException or EndOfStreamException or IOException)
        {
            // Only read and data errors become a reason; other exceptions reach the caller.
            return "it cannot be read";
        }
    }

    /// <summary>
    /// Returns JpegTurn's Trimmed text for JPG-coded pictures, null otherwise. Throws
    /// InvalidOperationException on a refusal and IOException when the written copy fails its
    /// check; in either case Replace is never reached, so the original is unchanged.
    /// </summary>
    public static string Turn(string path, int quarters)
    {
        // Maps any integer to 0..3: -1 gives ((-1 % 4) + 4) % 4 = 3, and 5 gives 1.
        quarters = ((quarters % 4) + 4) % 4;

        if (quarters == 0)
        {
            // A whole number of turns touches nothing, not even the refusal check.
            return null;
        }

        string why = Refusal(path);

        if (why is not null)
        {
            throw new InvalidOperationException($"It is not turned: {why}.");
        }

        string temporary = Temporary(path);
        string extension = Path.GetExtension(path).ToLowerInvariant();

        try
        {
            // For a JPG extension the || short-circuits; otherwise IsJpegTiff opens the file again
            // to read its compression.
            if (extension is ".jpg" or ".jpeg" || IsJpegTiff(path))   // writes its blocks, not the pixels
            {
                string trimmed = TurnJpeg(path, temporary, quarters, tiff: extension is not (".jpg" or ".jpeg"));
                Replace(temporary, path);
                return trimmed;
            }

            StoredPicture picture = Stored(File.ReadAllBytes(path), "turned");

            foreach (StoredPage page in picture.Pages)
            {
                // Odd quarter counts swap width and height, so the page is told it is transposed.
                page.Replace(page.Pixels.Turned(quarters), transposed: quarters % 2 == 1);
            }

            // Written, read back and compared before Replace, so a failed check throws while the
            // original is still untouched.
            WriteNew(temporary, picture.Write());
            Verify(temporary, picture);
            Replace(temporary, path);
            return null;
        }
        finally
        {
            // After a successful Replace the temporary name is gone; after any failure this
            // removes the rejected copy.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// done completes the message, as in "It is not turned: ..."; only PictureRefusedException is
    /// rewrapped.
    /// </summary>
    internal static StoredPicture Stored(byte[] data, string done)
    {
        try
        {
            return StoredPicture.Read(data);
        }
        catch (PictureRefusedException caught)
        {
            throw new InvalidOperationException($"It is not {done}: {caught.Message}.");
        }
    }

    /// <summary>
    /// A dot-prefixed name beside the original, such as .scan.tif followed by 32 hex digits and
    /// .tmp, so the final Replace or Move stays within one directory.
    /// </summary>
    internal static string Temporary(string path)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        return Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
    }

    /// <summary>
    /// CreateNew throws if the name already exists, so no existing file is overwritten here.
    /// </summary>
    internal static void WriteNew(string temporary, byte[] bytes)
    {
        using FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
    }

    internal static bool IsJpegTiff(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        // A TIFF whose pages differ (null) counts as 0 here, so it is not taken as JPEG-coded.
        return extension is ".tif" or ".tiff" && Compression(path).GetValueOrDefault() == 7;
    }

    /// <summary>
    /// The result's Blocks are what the written file must match, and Trimmed is passed back to
    /// Turn.
    /// </summary>
    private static string TurnJpeg(string path, string temporary, int quarters, bool tiff)
    {
        byte[] data = File.ReadAllBytes(path);
        JpegTurn.Result result;
        byte[] changed;

        try
        {
            if (tiff)
            {
                (changed, result) = JpegTiffTurn.Turn(data, quarters);
            }
            else
            {
                result = JpegTurn.Turn(data, quarters);
                changed = result.Jpeg;
            }
        }
        catch (JpegRefusedException caught)
        {
            // Codec refusals become the same exception type that Turn throws for a Refusal reason.
            throw new InvalidOperationException($"It is not turned: {caught.Why}.");
        }

        WriteNew(temporary, changed);
        CheckJpeg(temporary, result.Blocks, tiff);
        return result.Trimmed;
    }

    /// <summary>
    /// Runs two checks on the written file: its re-read blocks must equal the intended blocks, and
    /// a full decode must give the intended width and height. Any failure is an IOException.
    /// </summary>
    internal static void CheckJpeg(string temporary, JpegBlocks meant, bool tiff)
    {
        byte[] bytes = File.ReadAllBytes(temporary);

        // Until this, the edited picture exists only as our blocks; written again, read again, it must
        // be the same coefficients.
        JpegBlocks written = JpegBlocks.Read(tiff ? JpegTiffTurn.JpegOf(bytes) : bytes);

        if (!JpegTurn.SameBlocks(written, meant))
        {
            throw new IOException("Written again, its blocks would not be the same.");
        }

        DecodedPicture picture;

        try
        {
            picture = PictureFile.Decode(new MemoryStream(bytes, writable: false));
        }
        catch (Exception caught) when (caught is InvalidDataException or PictureRefusedException or EndOfStreamException)
        {
            throw new IOException("Written again, it could not be read.");
        }

        if (picture.Width != meant.Width || picture.Height != meant.Height)
        {
            throw new IOException("Written again, it would be another size.");
        }
    }

    /// <summary>
    /// Quarters are normalised as in Turn. For 1, turned (0,0) takes source (0, height - 1), the
    /// bottom-left, so each quarter is a clockwise turn. Rows are packed and padded to whole bytes.
    /// </summary>
    public static byte[] TurnPixels(
        byte[] pixels, int width, int height, int bitsPerPixel, int quarters,
        out int newWidth, out int newHeight, out int newStride)
    {
        quarters = ((quarters % 4) + 4) % 4;
        // Bits per row rounded up to whole bytes: width 10 at 1 bit gives (10 + 7) / 8 = 2.
        int stride = (width * bitsPerPixel + 7) / 8;
        int newW = quarters % 2 == 1 ? height : width;
        int newH = quarters % 2 == 1 ? width : height;
        int outStride = (newW * bitsPerPixel + 7) / 8;
        // A new array starts zeroed, which the |= writes below rely on.
        byte[] turned = new byte[outStride * newH];

        // Maps a position in the turned image to the position in the source image.
        (int sx, int sy) Source(int x, int y) => quarters switch
        {
            1 => (y, height - 1 - x),
            2 => (width - 1 - x, height - 1 - y),
            3 => (width - 1 - y, x),
            _ => (x, y)
        };

        if (bitsPerPixel % 8 == 0)
        {
            // Whole bytes: copy them.
            int bytes = bitsPerPixel / 8;

            // Each iteration writes only its own row, and every row starts on a whole-byte stride,
            // so no two iterations touch the same byte.
            Parallel.For(0, newH, y =>
            {
                int o = y * outStride;

                for (int x = 0; x < newW; x++)
                {
                    (int sx, int sy) = Source(x, y);
                    Buffer.BlockCopy(pixels, sy * stride + sx * bytes, turned, o, bytes);
                    o += bytes;
                }
            });
        }
        else if (bitsPerPixel is 1 or 2 or 4)
        {
            // Sub-byte samples: read and write one sample at a time.
            int mask = (1 << bitsPerPixel) - 1;

            Parallel.For(0, newH, y =>
            {
                for (int x = 0; x < newW; x++)
                {
                    (int sx, int sy) = Source(x, y);
                    int source = sy * stride;
                    int s = sx * bitsPerPixel;
                    // Samples are packed from the high bit: at 2 bits, sx = 3 gives s = 6, byte 0
                    // and shift 8 - 2 - 6 = 0, the lowest two bits.
                    int v = (pixels[source + (s >> 3)] >> (8 - bitsPerPixel - (s & 7))) & mask;

                    int destination = y * outStride;
                    int d = x * bitsPerPixel;
                    turned[destination + (d >> 3)] |= (byte)(v << (8 - bitsPerPixel - (d & 7)));
                }
            });
        }
        else
        {
            // A value that spans two bytes: bit by bit.
            Parallel.For(0, newH, y =>
            {
                for (int x = 0; x < newW; x++)
                {
                    (int sx, int sy) = Source(x, y);
                    // Other depths, such as 12 bits, may straddle bytes.
                    long value = Get(pixels, sy * stride, sx, bitsPerPixel);
                    Put(turned, y * outStride, x, bitsPerPixel, value);
                }
            });
        }

        newWidth = newW;
        newHeight = newH;
        newStride = outStride;
        return turned;
    }

    /// <summary>
    /// Reads bits bits high bit first, starting at bit x * bits of the row; a long offset keeps x *
    /// bits from overflowing int. At 12 bits, x = 1 starts at byte 1, bit 4 from the top.
    /// </summary>
    internal static long Get(byte[] pixels, int row, int x, int bits)
    {
        long value = 0;
        long s = (long)x * bits;

        for (int i = 0; i < bits; i++)
        {
            value = (value << 1) | ((pixels[row + (int)(s >> 3)] >> (7 - (int)(s & 7))) & 1);
            s++;
        }

        return value;
    }

    /// <summary>
    /// Uses the same offsets as Get but only sets bits, so the target bits must start at zero.
    /// </summary>
    internal static void Put(byte[] pixels, int row, int x, int bits, long value)
    {
        long s = (long)x * bits;

        for (int i = bits - 1; i >= 0; i--)
        {
            if (((value >> i) & 1) != 0)
            {
                pixels[row + (int)(s >> 3)] |= (byte)(0x80 >> (int)(s & 7));
            }

            s++;
        }
    }

    /// <summary>
    /// Compares the written file page by page with the meant picture: page count, compression and
    /// interlacing, size, resolution within 0.01, palette (null counts as empty) and pixels.
    /// </summary>
    internal static void Verify(string written, StoredPicture meant)
    {
        StoredPicture redone;

        try
        {
            redone = StoredPicture.Read(File.ReadAllBytes(written));
        }
        catch (Exception caught) when (caught is InvalidDataException or PictureRefusedException or EndOfStreamException)
        {
            throw new IOException("Written again, it could not be read.");
        }

        if (redone.Pages.Count != meant.Pages.Count)
        {
            throw new IOException("Written again, it would not hold every page.");
        }

        for (int i = 0; i < meant.Pages.Count; i++)
        {
            StoredPage after = redone.Pages[i];
            StoredPage before = meant.Pages[i];

            if (after.Compression != before.Compression || after.Interlaced != before.Interlaced)
            {
                throw new IOException("Written again, it would be compressed otherwise.");
            }

            if (after.Pixels.Width != before.Pixels.Width || after.Pixels.Height != before.Pixels.Height)
            {
                throw new IOException("Written again, it would be another size.");
            }

            if (Math.Abs(after.DpiX - before.DpiX) > 0.01 || Math.Abs(after.DpiY - before.DpiY) > 0.01)
            {
                throw new IOException("Written again, it would have another resolution.");
            }

            if (!(after.Palette ?? []).SequenceEqual(before.Palette ?? []))
            {
                throw new IOException("Written again, it would have other colours.");
            }

            if (!after.Pixels.Same(before.Pixels))
            {
                throw new IOException("Written again, its pixels would not be the same.");
            }
        }
    }

    /// <summary>
    /// No backup is kept. If File.Replace is unsupported or fails with an I/O error while both
    /// files still exist, an overwriting Move is used instead; otherwise the exception propagates.
    /// </summary>
    internal static void Replace(string temporary, string path)
    {
        try
        {
            File.Replace(temporary, path, null, ignoreMetadataErrors: true);
        }
        catch (Exception caught) when (caught is PlatformNotSupportedException or IOException
            && File.Exists(temporary) && File.Exists(path))
        {
            File.Move(temporary, path, overwrite: true);
        }
    }
}
