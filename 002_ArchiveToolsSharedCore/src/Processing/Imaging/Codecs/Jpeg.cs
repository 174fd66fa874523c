/*
 * Decodes JPEG bytes into interleaved 8-bit pixels, and encodes grey or BGR pixels into a baseline
 * JPEG. Reading buffers the whole stream and walks the marker segments up to the first scan to
 * learn the size, components, density, Adobe transform and EXIF orientation. JpegBlocks then
 * supplies the coefficient blocks, which are dequantised, inverse-transformed, upsampled to full
 * size, converted to RGB and swapped into BGR order. Writing converts BGR to YCbCr and halves the
 * chroma both ways. It then applies a floating-point forward transform and quantises with divisors
 * that also cancel the transform's scaling, before JpegBlocks builds the file. The lookup tables
 * are filled once by the static constructor and are only read afterwards, including from parallel
 * loops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ArchiveTools.Shared.Processing.Imaging.Codecs;

/// <summary>
/// Reads and writes JPEG. It reads grey, three-component and four-component (CMYK or YCCK)
/// pictures, and writes baseline grey or 4:2:0 colour.
/// </summary>
public static partial class Jpeg
{
    /// <summary>
    /// Per-byte colour contributions in 16.16 fixed point. CrR and CbB are already rounded and
    /// shifted down, while CrG and CbG stay unshifted so that YccToRgb can add them and shift only
    /// once.
    /// </summary>
    private static readonly int[] CrR = new int[256];
    private static readonly int[] CbB = new int[256];
    private static readonly int[] CrG = new int[256];
    private static readonly int[] CbG = new int[256];

    /// <summary>
    /// ConstBits is the number of fraction bits in the F multipliers below, so 4433 stands for
    /// 4433/8192, about 0.5412. Pass1Bits is the extra precision kept in the workspace between the
    /// column and row passes.
    /// </summary>
    private const int ConstBits = 13;
    private const int Pass1Bits = 2;

    private const int F0298631336 = 2446;
    private const int F0390180644 = 3196;
    private const int F0541196100 = 4433;
    private const int F0765366865 = 6270;
    private const int F0899976223 = 7373;
    private const int F1175875602 = 9633;
    private const int F1501321110 = 12299;
    private const int F1847759065 = 15137;
    private const int F1961570560 = 16069;
    private const int F2053119869 = 16819;
    private const int F2562915447 = 20995;
    private const int F3072711026 = 25172;

    /// <summary>
    /// Base quantisation tables in row-major order, as Divisors reads them. Scaled adjusts them for
    /// the chosen quality.
    /// </summary>
    private static readonly int[] LumaTable =
    {
        16, 11, 10, 16, 24, 40, 51, 61,
        12, 12, 14, 19, 26, 58, 60, 55,
        14, 13, 16, 24, 40, 57, 69, 56,
        14, 17, 22, 29, 51, 87, 80, 62,
        18, 22, 37, 56, 68, 109, 103, 77,
        24, 35, 55, 64, 81, 104, 113, 92,
        49, 64, 78, 87, 103, 121, 120, 101,
        72, 92, 95, 98, 112, 100, 103, 99,
    };

    private static readonly int[] ChromaTable =
    {
        17, 18, 24, 47, 99, 99, 99, 99,
        18, 21, 26, 66, 99, 99, 99, 99,
        24, 26, 56, 99, 99, 99, 99, 99,
        47, 66, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99,
    };

    /// <summary>
    /// Per-frequency scale factors that the float forward transform leaves in its outputs. Divisors
    /// divides each coefficient by Aan[row] * Aan[col] * 8 together with its quantiser.
    /// </summary>
    private static readonly double[] Aan =
    {
        1.0, 1.387039845, 1.306562965, 1.175875602, 1.0, 0.785694958, 0.5411961, 0.275899379,
    };

    static Jpeg()
    {
        for (int i = 0; i < 256; i++)
        {
            // Cb and Cr are stored offset by 128. For i = 255 the offset is 127, so CrR becomes
            // (91881 * 127 + 32768) >> 16 = 178, the amount added to red.
            int centred = i - 128;
            CrR[i] = (Fix(1.402) * centred + 32768) >> 16;
            CbB[i] = (Fix(1.772) * centred + 32768) >> 16;
            CrG[i] = -Fix(0.71414) * centred;
            // The +32768 is the rounding bias for the green sum, carried by CbG so that the sum is
            // rounded only once.
            CbG[i] = -Fix(0.34414) * centred + 32768;
        }
    }

    /// <summary>
    /// Converts to 16.16 fixed point, rounded to nearest; Fix(0.5) is 32768.
    /// </summary>
    private static int Fix(double x) => (int)(x * 65536.0 + 0.5);

    /// <summary>
    /// Requires the start-of-image marker followed by the 0xFF that begins the next marker, so at
    /// least three bytes are needed.
    /// </summary>
    public static bool Is(ReadOnlySpan<byte> start) =>
        start.Length >= 3 && start[0] == 0xFF && start[1] == 0xD8 && start[2] == 0xFF;

    /// <summary>
    /// One component maps to grey, four to CMYK and any other count to RGB. The bit depth is always
    /// reported as 8.
    /// </summary>
    private static PictureHeader HeaderOf(Markers m) => new PictureHeader
    {
        Width = m.Width,
        Height = m.Height,
        DpiX = m.DpiX,
        DpiY = m.DpiY,
        Kind = m.Components switch
        {
            1 => StoredKind.Gray,
            4 => StoredKind.Cmyk,
            _ => StoredKind.Rgb,
        },
        BitsPerSample = 8,
        Orientation = m.Orientation,
    };

    /// <summary>
    /// Reads only the marker segments before the first scan and decodes no pixels. The stream is
    /// left positioned after them.
    /// </summary>
    public static PictureHeader Header(Stream stream) => HeaderOf(Walk(stream));

    /// <summary>
    /// An Adobe value of -1 means no Adobe segment was seen. Three components stay untransformed
    /// when the Adobe transform byte is 0, or when there is neither an Adobe nor a JFIF segment and
    /// the component ids are 'R','G','B'. In every other three-component case they are treated as
    /// YCbCr. Four components are YCCK only when the Adobe byte is 2.
    /// </summary>
    private static Transform TransformOf(Markers m)
    {
        switch (m.Components)
        {
            case 1:
                return Transform.None;
            case 3:
                if (m.Adobe == 0)
                    return Transform.None;
                if (m.Adobe < 0 && !m.Jfif && m.Ids is { Length: 3 } ids && ids[0] == 'R' && ids[1] == 'G' && ids[2] == 'B')
                    return Transform.None;
                return Transform.YCbCr;
            case 4:
                return m.Adobe == 2 ? Transform.Ycck : Transform.Cmyk;
            default:
                throw new PictureRefusedException($"it is a JPG of {m.Components} components");
        }
    }

    /// <summary>
    /// Copies the input into memory, because both the marker walk and JpegBlocks.Read need the
    /// bytes from the start.
    /// </summary>
    public static DecodedPicture Read(Stream stream)
    {
        byte[] data;
        using (var buffer = new MemoryStream())
        {
            stream.CopyTo(buffer);
            data = buffer.ToArray();
        }

        // The walk reads a separate read-only MemoryStream over the same bytes, so the array
        // handed to Samples is unchanged.
        Markers markers = Walk(new MemoryStream(data, false));
        PictureHeader header = HeaderOf(markers);
        byte[] samples = Samples(data, TransformOf(markers), out int width, out int height, out int channels);

        // Samples emits R,G,B. Swapping the first and third byte of each pixel gives BGR, and each
        // parallel row touches only its own bytes.
        if (channels == 3)
        {
            Parallel.For(0, height, y =>
            {
                int at = y * width * 3;
                for (int x = 0; x < width; x++, at += 3)
                    (samples[at], samples[at + 2]) = (samples[at + 2], samples[at]);
            });
        }

        return new DecodedPicture { Header = header, Channels = channels, Pixels = samples };
    }

    /// <summary>
    /// Returns rows of width * channels bytes with no padding. A four-component picture comes back
    /// as three channels.
    /// </summary>
    internal static byte[] Samples(byte[] data, Transform transform, out int width, out int height, out int channels)
    {
        JpegBlocks blocks;
        try
        {
            blocks = JpegBlocks.Read(data);
        }
        catch (JpegRefusedException e)
        {
            throw new PictureRefusedException(e.Why);
        }

        width = blocks.Width;
        height = blocks.Height;
        byte[][] planes = Planes(blocks);
        int w = width;
        int h = height;
        int count = blocks.Components.Count;
        channels = count == 1 ? 1 : 3;

        // The size is checked in long arithmetic before allocating. For example, 50000 x 20000 x 3
        // is 3,000,000,000, which is over int.MaxValue and is refused.
        if ((long)w * h * channels > int.MaxValue)
            throw new PictureRefusedException("it is too large");
        byte[] output = new byte[w * h * channels];

        if (count == 1)
        {
            // Planes are already cropped to width x height by Upsample, so a grey image is a
            // straight copy.
            Buffer.BlockCopy(planes[0], 0, output, 0, w * h);
            return output;
        }

        if (count is not (3 or 4))
            throw new PictureRefusedException($"it is a JPG of {count} components");

        // The transform chosen from the markers is brought in line with the component count
        // JpegBlocks found. A CMYK kind cannot apply to three planes, and a raw or YCbCr choice on
        // four planes becomes CMYK.
        if (count == 3 && (transform is Transform.Cmyk or Transform.Ycck))
            transform = Transform.YCbCr;
        if (count == 4 && (transform is Transform.None or Transform.YCbCr))
            transform = Transform.Cmyk;

        Parallel.For(0, h, y =>
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                int i = row + x;
                int o = i * 3;
                int r, g, b;
                switch (transform)
                {
                    case Transform.None:
                        r = planes[0][i];
                        g = planes[1][i];
                        b = planes[2][i];
                        break;
                    case Transform.YCbCr:
                        (r, g, b) = YccToRgb(planes[0][i], planes[1][i], planes[2][i]);
                        break;
                    default:
                    {
                        int cyan, magenta, yellow;
                        if (transform == Transform.Cmyk)
                        {
                            cyan = planes[0][i];
                            magenta = planes[1][i];
                            yellow = planes[2][i];
                        }
                        else
                        {
                            // For YCCK the first three planes are converted as YCbCr, and each
                            // result is complemented to give the ink.
                            var (yr, yg, yb) = YccToRgb(planes[0][i], planes[1][i], planes[2][i]);
                            cyan = 255 - yr;
                            magenta = 255 - yg;
                            yellow = 255 - yb;
                        }
                        // The fourth plane scales each value by black/255, rounded. For example,
                        // cyan 200 with black 128 gives (25600 + 127) / 255 = 100.
                        int black = planes[3][i];
                        r = (cyan * black + 127) / 255;
                        g = (magenta * black + 127) / 255;
                        b = (yellow * black + 127) / 255;
                        break;
                    }
                }
                output[o] = (byte)r;
                output[o + 1] = (byte)g;
                output[o + 2] = (byte)b;
            }
        });

        return output;
    }

    /// <summary>
    /// The 128 offset is folded into the tables, so y = 100, cb = 128, cr = 128 gives 100,100,100
    /// after CbG's bias is shifted away.
    /// </summary>
    private static (int, int, int) YccToRgb(int y, int cb, int cr) =>
        (Clamp(y + CrR[cr]), Clamp(y + ((CbG[cb] + CrG[cr]) >> 16)), Clamp(y + CbB[cb]));

    private static int Clamp(int v) => v < 0 ? 0 : v > 255 ? 255 : v;

    /// <summary>
    /// For each component, every block is inverse-transformed into a plane that spans whole blocks.
    /// That plane is then resampled to the picture's width and height.
    /// </summary>
    private static byte[][] Planes(JpegBlocks blocks)
    {
        int maxH = blocks.MaxH;
        int maxV = blocks.MaxV;
        var planes = new byte[blocks.Components.Count][];

        for (int n = 0; n < blocks.Components.Count; n++)
        {
            JpegBlocks.Component c = blocks.Components[n];
            ushort[] quant = blocks.Quant[c.Table]
                ?? throw new InvalidDataException("The JPG names a quantisation table it does not have.");
            int stride = c.BlocksWide * 8;
            byte[] plane = new byte[stride * c.BlocksHigh * 8];

            // Block rows run in parallel, each with its own stack workspace, and each writes a
            // separate 8-row strip of the plane.
            Parallel.For(0, c.BlocksHigh, by =>
            {
                Span<int> ws = stackalloc int[64];
                for (int bx = 0; bx < c.BlocksWide; bx++)
                    InverseDct(c.Blocks.AsSpan((by * c.BlocksWide + bx) * 64, 64), quant, ws, plane, by * 8 * stride + bx * 8, stride);
            });

            // Only components whose factors divide the largest factors evenly are resampled.
            if (maxH % c.H != 0 || maxV % c.V != 0)
                throw new PictureRefusedException("its colour is sampled in a way this code does not read");

            // This is the part of the plane that holds picture data, rounded up: width 101 with H
            // = 1 and maxH = 2 gives 51 columns. Upsample never reads past it.
            int dw = (blocks.Width * c.H + maxH - 1) / maxH;
            int dh = (blocks.Height * c.V + maxV - 1) / maxV;
            planes[n] = Upsample(plane, stride, dw, dh, maxH / c.H, maxV / c.V, blocks.Width, blocks.Height);
        }

        return planes;
    }

    /// <summary>
    /// Integer two-pass inverse transform that dequantises in the column pass. Columns go into the
    /// workspace with Pass1Bits of extra precision, and rows go to the output with the 128 level
    /// shift and clamping.
    /// </summary>
    private static void InverseDct(ReadOnlySpan<short> coef, ushort[] quant, Span<int> ws, byte[] output, int at, int stride)
    {
        // Columns.
        for (int col = 0; col < 8; col++)
        {
            // When only row 0 of a column is non-zero, the column is constant. The DC value is
            // shifted by Pass1Bits to match what the full path would produce: (dc << ConstBits)
            // descaled by ConstBits - Pass1Bits.
            if (coef[8 + col] == 0 && coef[16 + col] == 0 && coef[24 + col] == 0 && coef[32 + col] == 0 &&
                coef[40 + col] == 0 && coef[48 + col] == 0 && coef[56 + col] == 0)
            {
                int dc = coef[col] * quant[col] << Pass1Bits;
                for (int row = 0; row < 8; row++)
                    ws[row * 8 + col] = dc;
                continue;
            }

            // Even part: rows 2 and 6 go through the rotation, and rows 0 and 4 through the
            // sum-and-difference step.
            int z2 = coef[16 + col] * quant[16 + col];
            int z3 = coef[48 + col] * quant[48 + col];
            int z1 = (z2 + z3) * F0541196100;
            int tmp2 = z1 + z3 * -F1847759065;
            int tmp3 = z1 + z2 * F0765366865;

            z2 = coef[col] * quant[col];
            z3 = coef[32 + col] * quant[32 + col];
            int tmp0 = z2 + z3 << ConstBits;
            int tmp1 = z2 - z3 << ConstBits;

            int tmp10 = tmp0 + tmp3;
            int tmp13 = tmp0 - tmp3;
            int tmp11 = tmp1 + tmp2;
            int tmp12 = tmp1 - tmp2;

            Odd(coef[56 + col] * quant[56 + col], coef[40 + col] * quant[40 + col],
                coef[24 + col] * quant[24 + col], coef[8 + col] * quant[8 + col],
                out tmp0, out tmp1, out tmp2, out tmp3);

            // Keeps Pass1Bits fraction bits for the row pass. Each output pairs an even term with
            // an odd term into mirror positions 0/7, 1/6, 2/5 and 3/4.
            ws[col] = Descale(tmp10 + tmp3, ConstBits - Pass1Bits);
            ws[56 + col] = Descale(tmp10 - tmp3, ConstBits - Pass1Bits);
            ws[8 + col] = Descale(tmp11 + tmp2, ConstBits - Pass1Bits);
            ws[48 + col] = Descale(tmp11 - tmp2, ConstBits - Pass1Bits);
            ws[16 + col] = Descale(tmp12 + tmp1, ConstBits - Pass1Bits);
            ws[40 + col] = Descale(tmp12 - tmp1, ConstBits - Pass1Bits);
            ws[24 + col] = Descale(tmp13 + tmp0, ConstBits - Pass1Bits);
            ws[32 + col] = Descale(tmp13 - tmp0, ConstBits - Pass1Bits);
        }

        // Rows.
        const int RowShift = ConstBits + Pass1Bits + 3;
        // RowShift removes ConstBits, the Pass1Bits carried from the columns and three more bits
        // for the divide by 8 of the two-dimensional transform.
        for (int row = 0; row < 8; row++)
        {
            Span<int> w = ws.Slice(row * 8, 8);
            int o = at + row * stride;

            int z2 = w[2];
            int z3 = w[6];
            int z1 = (z2 + z3) * F0541196100;
            int tmp2 = z1 + z3 * -F1847759065;
            int tmp3 = z1 + z2 * F0765366865;

            int tmp0 = w[0] + w[4] << ConstBits;
            int tmp1 = w[0] - w[4] << ConstBits;

            int tmp10 = tmp0 + tmp3;
            int tmp13 = tmp0 - tmp3;
            int tmp11 = tmp1 + tmp2;
            int tmp12 = tmp1 - tmp2;

            Odd(w[7], w[5], w[3], w[1], out tmp0, out tmp1, out tmp2, out tmp3);

            output[o] = Limit(Descale(tmp10 + tmp3, RowShift));
            output[o + 7] = Limit(Descale(tmp10 - tmp3, RowShift));
            output[o + 1] = Limit(Descale(tmp11 + tmp2, RowShift));
            output[o + 6] = Limit(Descale(tmp11 - tmp2, RowShift));
            output[o + 2] = Limit(Descale(tmp12 + tmp1, RowShift));
            output[o + 5] = Limit(Descale(tmp12 - tmp1, RowShift));
            output[o + 3] = Limit(Descale(tmp13 + tmp0, RowShift));
            output[o + 4] = Limit(Descale(tmp13 - tmp0, RowShift));
        }
    }

    /// <summary>
    /// Odd-part rotation shared by both passes. It takes the inputs in the order 7, 5, 3, 1 and
    /// returns the terms that are added to and subtracted from the even part.
    /// </summary>
    private static void Odd(int t0, int t1, int t2, int t3, out int tmp0, out int tmp1, out int tmp2, out int tmp3)
    {
        int z1 = t0 + t3;
        int z2 = t1 + t2;
        int z3 = t0 + t2;
        int z4 = t1 + t3;
        int z5 = (z3 + z4) * F1175875602;

        t0 *= F0298631336;
        t1 *= F2053119869;
        t2 *= F3072711026;
        t3 *= F1501321110;
        z1 *= -F0899976223;
        z2 *= -F2562915447;
        z3 *= -F1961570560;
        z4 *= -F0390180644;

        z3 += z5;
        z4 += z5;

        tmp0 = t0 + z1 + z3;
        tmp1 = t1 + z2 + z4;
        tmp2 = t2 + z2 + z3;
        tmp3 = t3 + z1 + z4;
    }

    /// <summary>
    /// Addition binds tighter than the shift, so this computes (x + half) &gt;&gt; n, rounding to
    /// nearest. For example, 12 with n = 3 gives 16 &gt;&gt; 3 = 2.
    /// </summary>
    private static int Descale(int x, int n) => x + (1 << (n - 1)) >> n;

    /// <summary>
    /// Keeps the low 10 bits as a signed value from -512 to 511, adds the 128 level shift and
    /// clamps to a byte. For example, -200 stays -200 and becomes -72, which clamps to 0, while 200
    /// becomes 328, which clamps to 255.
    /// </summary>
    private static byte Limit(int x)
    {
        x &= 1023;
        if (x >= 512)
            x -= 1024;
        x += 128;
        return (byte)(x < 0 ? 0 : x > 255 ? 255 : x);
    }

    /// <summary>
    /// Enlarges a plane by the integer factors hx and vx. At clamps every read to the dw x dh data
    /// area, so edge samples are repeated.
    /// </summary>
    private static byte[] Upsample(byte[] plane, int stride, int dw, int dh, int hx, int vx, int width, int height)
    {
        byte[] output = new byte[width * height];

        int At(int x, int y) => plane[Math.Clamp(y, 0, dh - 1) * stride + Math.Clamp(x, 0, dw - 1)];

        // At 1:1 each row is copied, dropping the block padding beyond the width.
        if (hx == 1 && vx == 1)
        {
            for (int row = 0; row < height; row++)
                Buffer.BlockCopy(plane, row * stride, output, row * width, width);
            return output;
        }

        // Blends three parts of the nearer source row with one part of the row above (even output
        // rows) or below (odd rows), then does the same across columns. The weights total 16, and
        // the biases 8 and 7 alternate the rounding; a flat 100 gives (1200 + 400 + 8) >> 4 = 100.
        if (hx == 2 && vx == 2 && dw > 2)
        {
            Parallel.For(0, height, y =>
            {
                int r = y >> 1;
                int near = (y & 1) == 0 ? r - 1 : r + 1;
                int Column(int sx) => At(sx, r) * 3 + At(sx, near);

                int line = y * width;
                for (int x = 0; x < width; x++)
                {
                    int sx = x >> 1;
                    int here = Column(sx);
                    output[line + x] = (x & 1) == 0
                        ? (byte)(here * 3 + Column(sx - 1) + 8 >> 4)
                        : (byte)(here * 3 + Column(sx + 1) + 7 >> 4);
                }
            });
            return output;
        }

        // Horizontal-only version: the weights total 4 and the biases are 1 and 2.
        if (hx == 2 && vx == 1 && dw > 2)
        {
            Parallel.For(0, height, y =>
            {
                int line = y * width;
                for (int x = 0; x < width; x++)
                {
                    int sx = x >> 1;
                    int here = At(sx, y) * 3;
                    output[line + x] = (x & 1) == 0
                        ? (byte)(here + At(sx - 1, y) + 1 >> 2)
                        : (byte)(here + At(sx + 1, y) + 2 >> 2);
                }
            });
            return output;
        }

        // Vertical-only version with the same weights. Even rows lean on the row above and odd
        // rows on the row below.
        if (hx == 1 && vx == 2)
        {
            Parallel.For(0, height, y =>
            {
                int r = y >> 1;
                bool even = (y & 1) == 0;
                int line = y * width;
                for (int x = 0; x < width; x++)
                    output[line + x] = (byte)(At(x, r) * 3 + At(x, even ? r - 1 : r + 1) + (even ? 1 : 2) >> 2);
            });
            return output;
        }

        // Any other ratio, or a data area two samples wide or narrower, repeats the nearest
        // sample.
        Parallel.For(0, height, y =>
        {
            int line = y * width;
            int sy = y / vx;
            for (int x = 0; x < width; x++)
                output[line + x] = (byte)At(x / hx, sy);
        });
        return output;
    }

    /// <summary>
    /// Quality is clamped to 1 through 100 and turned into a percentage scale, then each entry is
    /// clamped to 1 through 255. Quality 75 gives scale 50, so 16 becomes (800 + 50) / 100 = 8, and
    /// quality 100 gives scale 0, so every entry becomes 1.
    /// </summary>
    private static ushort[] Scaled(int[] table, int quality)
    {
        quality = Math.Clamp(quality, 1, 100);
        int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
        return table.Select(q => (ushort)Math.Clamp((q * scale + 50) / 100, 1, 255)).ToArray();
    }

    public static void Write(Stream output, int width, int height, PixelLayout layout, byte[] pixels, int quality, double dpiX = 0, double dpiY = 0)
    {
        // A 14-byte JFIF APP0 body. The two thumbnail-size bytes at the end stay zero.
        byte[] jfif = new byte[14];
        "JFIF\0"u8.CopyTo(jfif);
        // Version bytes 1 and 1.
        jfif[5] = 1;
        jfif[6] = 1;

        // Units byte 1 means dots per inch, and each density is written big-endian after rounding
        // and clamping. For example, 299.6 becomes 300, written as 0x01 0x2C.
        if (dpiX > 0 && dpiY > 0)
        {
            int x = (int)Math.Clamp(Math.Round(dpiX), 1d, 65535d);
            int y = (int)Math.Clamp(Math.Round(dpiY), 1d, 65535d);
            jfif[7] = 1;
            jfif[8] = (byte)(x >> 8);
            jfif[9] = (byte)x;
            jfif[10] = (byte)(y >> 8);
            jfif[11] = (byte)y;
        }
        else
        {
            // With no DPI the units byte stays 0 and both densities are 1, giving a 1:1 aspect
            // ratio only.
            jfif[9] = 1;
            jfif[11] = 1;
        }

        var kept = new List<(byte, byte[])> { (0xE0, jfif) };
        output.Write(Encode(width, height, layout, pixels, quality, kept));
    }

    /// <summary>
    /// Bgr24 is encoded as YCbCr 4:2:0 with luma in table slot 0 and chroma in slot 1. Gray8 is
    /// encoded as one full-size component using slot 0.
    /// </summary>
    internal static byte[] Encode(int width, int height, PixelLayout layout, byte[] pixels, int quality, List<(byte, byte[])> kept)
    {
        if (layout != PixelLayout.Gray8 && layout != PixelLayout.Bgr24)
            throw new ArgumentException("A JPG is grey or colour.", nameof(layout));

        bool colour = layout == PixelLayout.Bgr24;
        ushort[] luma = Scaled(LumaTable, quality);
        ushort[] chroma = Scaled(ChromaTable, quality);
        int sampling = colour ? 2 : 1;

        var tables = new ushort[4][];
        tables[0] = luma;
        if (colour)
            tables[1] = chroma;

        byte[][] planes = new byte[colour ? 3 : 1][];
        if (!colour)
        {
            // Grey pixels are used in place, without a copy.
            planes[0] = pixels;
        }
        else
        {
            planes[0] = new byte[width * height];
            planes[1] = new byte[width * height];
            planes[2] = new byte[width * height];

            // Fixed-point YCbCr weights. The luma weights add up to 65536, so white gives 255. The
            // chroma weights of each row sum to zero, so any grey gives Cb = Cr = 128.
            int r0 = Fix(0.299);
            int g0 = Fix(0.587);
            int b0 = Fix(0.114);
            int r1 = Fix(0.16874);
            int g1 = Fix(0.33126);
            int half = Fix(0.5);
            int g2 = Fix(0.41869);
            int b2 = Fix(0.08131);
            // 128 << 16 adds the chroma offset, and 32767 rounds just under half.
            const int ChromaBias = (128 << 16) + 32767;

            Parallel.For(0, height, y =>
            {
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    int blue = pixels[i * 3];
                    int green = pixels[i * 3 + 1];
                    int red = pixels[i * 3 + 2];
                    planes[0][i] = (byte)((r0 * red + g0 * green + b0 * blue + 32768) >> 16);
                    planes[1][i] = (byte)((-r1 * red - g1 * green + half * blue + ChromaBias) >> 16);
                    planes[2][i] = (byte)((half * red - g2 * green - b2 * blue + ChromaBias) >> 16);
                }
            });
        }

        var components = new List<JpegBlocks.Component>();
        for (int n = 0; n < planes.Length; n++)
        {
            // Luma uses the full sampling factor and chroma uses 1. expand is then 2 for chroma in
            // colour mode, and dw and dh give the size of the halved plane.
            int factor = n == 0 ? sampling : 1;
            (int wide, int high) = JpegBlocks.GridFor(width, height, factor, factor, sampling, sampling);
            short[] blocks = new short[wide * high * 64];
            float[] divisors = Divisors(n == 0 ? luma : chroma);
            byte[] plane = planes[n];
            int expand = sampling / factor;
            int dw = (width + expand - 1) / expand;
            int dh = (height + expand - 1) / expand;

            Parallel.For(0, high, by =>
            {
                float[] block = new float[64];
                for (int bx = 0; bx < wide; bx++)
                {
                    for (int row = 0; row < 8; row++)
                    {
                        // Rows and columns of padding blocks past the data repeat the last row or
                        // column.
                        int y = Math.Min(by * 8 + row, dh - 1);
                        for (int col = 0; col < 8; col++)
                        {
                            // In the halved case the column is not clamped here, because Down
                            // clamps its source coordinates.
                            int x = expand == 1 ? Math.Min(bx * 8 + col, dw - 1) : bx * 8 + col;
                            block[row * 8 + col] = (expand == 1 ? plane[y * width + x] : Down(plane, width, height, x, y)) - 128;
                        }
                    }

                    ForwardDct(block);

                    int at = (by * wide + bx) * 64;
                    for (int i = 0; i < 64; i++)
                        blocks[at + i] = (short)((int)(block[i] * divisors[i] + 16384.5f) - 16384);
                }
            });

            // Component ids are 1, 2 and 3, with luma on table 0 and chroma on table 1.
            components.Add(new JpegBlocks.Component
            {
                Id = n + 1,
                H = factor,
                V = factor,
                Table = n == 0 ? 0 : 1,
                BlocksWide = wide,
                BlocksHigh = high,
                Blocks = blocks,
            });
        }

        return JpegBlocks.Make(width, height, components, tables, kept).Write();
    }

    /// <summary>
    /// Averages the 2x2 source pixels behind sample (x, y), clamping them to the picture. The bias
    /// alternates between 1 and 2 with column parity: a sum of 402 gives 100 at even x and 101 at
    /// odd x.
    /// </summary>
    private static int Down(byte[] plane, int width, int height, int x, int y)
    {
        int x0 = Math.Min(x * 2, width - 1);
        int x1 = Math.Min(x * 2 + 1, width - 1);
        int y0 = Math.Min(y * 2, height - 1);
        int y1 = Math.Min(y * 2 + 1, height - 1);
        return plane[y0 * width + x0] + plane[y0 * width + x1] + plane[y1 * width + x0] + plane[y1 * width + x1] + 1 + (x & 1) >> 2;
    }

    /// <summary>
    /// Multiplying a forward-transform output by its divisor quantises it and cancels the Aan
    /// scaling. For example, a DC quantiser of 16 gives 1/128.
    /// </summary>
    private static float[] Divisors(ushort[] table)
    {
        float[] divisors = new float[64];
        for (int row = 0; row < 8; row++)
            for (int col = 0; col < 8; col++)
                divisors[row * 8 + col] = (float)(1.0 / (table[row * 8 + col] * Aan[row] * Aan[col] * 8.0));
        return divisors;
    }

    /// <summary>
    /// In-place float transform. Pass 0 runs along rows (step 1) and pass 1 down columns (step 8),
    /// and the results remain scaled by Aan and 8.
    /// </summary>
    private static void ForwardDct(float[] d)
    {
        for (int pass = 0; pass < 2; pass++)
        {
            for (int line = 0; line < 8; line++)
            {
                int s = pass == 0 ? line * 8 : line;
                int step = pass == 0 ? 1 : 8;

                float tmp0 = d[s] + d[s + 7 * step];
                float tmp7 = d[s] - d[s + 7 * step];
                float tmp1 = d[s + step] + d[s + 6 * step];
                float tmp6 = d[s + step] - d[s + 6 * step];
                float tmp2 = d[s + 2 * step] + d[s + 5 * step];
                float tmp5 = d[s + 2 * step] - d[s + 5 * step];
                float tmp3 = d[s + 3 * step] + d[s + 4 * step];
                float tmp4 = d[s + 3 * step] - d[s + 4 * step];

                float tmp10 = tmp0 + tmp3;
                float tmp13 = tmp0 - tmp3;
                float tmp11 = tmp1 + tmp2;
                float tmp12 = tmp1 - tmp2;

                d[s] = tmp10 + tmp11;
                d[s + 4 * step] = tmp10 - tmp11;

                float z1 = (tmp12 + tmp13) * 0.70710677f;
                d[s + 2 * step] = tmp13 + z1;
                d[s + 6 * step] = tmp13 - z1;

                tmp10 = tmp4 + tmp5;
                tmp11 = tmp5 + tmp6;
                tmp12 = tmp6 + tmp7;

                float z5 = (tmp10 - tmp12) * 0.38268343f;
                float z2 = 0.5411961f * tmp10 + z5;
                float z4 = 1.306563f * tmp12 + z5;
                float z3 = tmp11 * 0.70710677f;

                float z11 = tmp7 + z3;
                float z13 = tmp7 - z3;

                d[s + 5 * step] = z13 + z2;
                d[s + 3 * step] = z13 - z2;
                d[s + step] = z11 + z4;
                d[s + 7 * step] = z11 - z4;
            }
        }
    }

    // The segments up to the first scan: the frame's size and components, the JFIF and Adobe
    // segments, and the EXIF orientation.
    private static Markers Walk(Stream stream)
    {
        // Next throws when the stream ends before the first scan.
        var m = new Markers();
        int Next() => stream.ReadByte() is var b and >= 0 ? b : throw new InvalidDataException("The JPG ends early.");
        if (Next() != 0xFF || Next() != 0xD8) throw new PictureRefusedException("it is not a JPG");
        bool framed = false;
        while (true)
        {
            if (Next() != 0xFF) throw new InvalidDataException("The JPG is broken.");
            int marker = Next();
            while (marker == 0xFF) marker = Next();
            // TEM, RST0 through RST7 and SOI have no length field.
            if (marker is 0x01 or (>= 0xD0 and <= 0xD8)) continue;
            // End of image or start of scan ends the walk, so scan data is never read here.
            if (marker is 0xD9 or 0xDA) break;
            // The big-endian length counts its own two bytes.
            int length = Next() << 8 | Next();
            if (length < 2) throw new InvalidDataException("The JPG is broken.");
            var body = new byte[length - 2];
            stream.ReadExactly(body);
            switch (marker)
            {
                // Units byte 1 is dots per inch and 2 is dots per centimetre, so 118 per
                // centimetre becomes 299.72. Units 0 leaves the DPI at 0.
                case 0xE0 when body.Length >= 12 && body.AsSpan(0, 5).SequenceEqual("JFIF\0"u8):
                {
                    m.Jfif = true;
                    int x = body[8] << 8 | body[9], y = body[10] << 8 | body[11];
                    if (body[7] == 1) (m.DpiX, m.DpiY) = (x, y);
                    else if (body[7] == 2) (m.DpiX, m.DpiY) = (x * 2.54, y * 2.54);
                    break;
                }
                case 0xE1 when JpegTurn.Exif.Is(body):
                    // EXIF orientations outside 1 through 8 fall back to 1.
                    m.Orientation = JpegTurn.Exif.Orientation(body) is var o and >= 1 and <= 8 ? o : 1;
                    break;
                case 0xEE when body.Length >= 12 && body.AsSpan(0, 5).SequenceEqual("Adobe"u8):
                    m.Adobe = body[11];
                    break;
                // Start-of-frame markers, excluding 0xC4, 0xC8 and 0xCC. Byte 0, the precision, is
                // skipped. Missing id bytes read as 0, and a later frame overwrites the values of
                // an earlier one.
                case >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC) when body.Length >= 6:
                    m.Height = body[1] << 8 | body[2];
                    m.Width = body[3] << 8 | body[4];
                    m.Components = body[5];
                    m.Ids = Enumerable.Range(0, m.Components).Select(i => 6 + 3 * i < body.Length ? body[6 + 3 * i] : (byte)0).ToArray();
                    framed = true;
                    break;
            }
        }
        // A frame header with a non-zero size is required.
        if (!framed || m.Width <= 0 || m.Height <= 0) throw new InvalidDataException("The JPG is broken.");
        return m;
    }

    /// <summary>
    /// Orientation starts at 1. Adobe starts at -1 so that TransformOf can tell when no Adobe
    /// segment was seen.
    /// </summary>
    private sealed class Markers
    {
        public int Width;
        public int Height;
        public int Components;
        public double DpiX;
        public double DpiY;
        public bool Jfif;
        public byte[] Ids = Array.Empty<byte>();
        public int Orientation = 1;
        public int Adobe = -1;
    }

    /// <summary>
    /// How Samples turns the decoded planes into RGB.
    /// </summary>
    internal enum Transform
    {
        None = 0,
        YCbCr = 1,
        Cmyk = 2,
        Ycck = 3,
    }
}
