using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>Whether a JPG can be turned without losing anything, how much the turning trims of it, and the picture turned.</summary>
public static class JpegTurn
{
    /// <summary>
    /// Why a JPG cannot be turned without loss, or <c>null</c> when it can.
    /// The refusal is worded for a sentence that belongs to the file, "because {this}".
    /// </summary>
    public static string? Refusal(string path)
    {
        // Only read failures become a refusal; any other exception passes to the caller.
        try
        {
            // FileShare.ReadWrite lets the file be read while another process has it open for
            // writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return JpegBlocks.Refusal(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "it cannot be read";
        }
    }

    // --- The turn ------------------------------------------------------------------------------------

    /// <summary>The turned picture, the picture it is of the source, and what was trimmed (null for nothing).</summary>
    public sealed record Result(byte[] Jpeg, JpegBlocks Blocks, string? Trimmed);

    /// <summary>
    /// Turns a JPG a quarter at a time, clockwise for positive, without decoding its pixels. The turn starts
    /// from the orientation the EXIF gives the picture, so the result is upright with the turn added; the
    /// metadata is turned with it, and what the block grid made it trim is reported.
    /// </summary>
    public static Result Turn(byte[] jpeg, int quarters) => Turn(jpeg, quarters, null);

    /// <summary>
    /// <paramref name="orientationOutside"/>: the EXIF orientation to start from when the caller knows it
    /// from elsewhere. With none, it is read from the picture's own EXIF.
    /// </summary>
    internal static Result Turn(byte[] jpeg, int quarters, int? orientationOutside)
    {
        var source = JpegBlocks.Read(jpeg);
        var exifMarker = source.Kept.FindIndex(k => k.Signature == 0xE1 && Exif.Is(k.Body));
        // An orientation from the caller takes precedence over the picture's own EXIF. With
        // neither, the start is upright.
        var material = orientationOutside is { } o ? Dihedral.Orientation(o)
            : exifMarker >= 0 ? Dihedral.Orientation(Exif.Orientation(source.Kept[exifMarker].Body))
            : Dihedral.None;
        // The EXIF orientation is applied first, then the turn asked for. The metadata's
        // orientation is set to 1 afterwards, since the pixels then carry both.
        var total = material.Then(Dihedral.Quarters(quarters));

        var (turned, droppedWidth, droppedHeight) = Transform(source, total);
        TurnMetadata(turned, total);

        var trimmedList = new List<string>();
        // The trimmed rows are the source's last ones, on its +y side, and the material
        // orientation says where that side shows in the upright picture. Example: orientation 6 is
        // (0,-1,1,0), so (0,1) becomes (-1,0) and the rows are reported off the left.
        if (droppedHeight > 0) trimmedList.Add(Pixels(droppedHeight, Edge(material.Direction(0, 1))));
        if (droppedWidth > 0) trimmedList.Add(Pixels(droppedWidth, Edge(material.Direction(1, 0))));
        var trimmed = trimmedList.Count == 0 ? null : string.Join(" and ", trimmedList);
        return new Result(turned.Write(), turned, trimmed);
    }

    /// <summary>Turns every piece of a turned picture's metadata that says which way up something is.</summary>
    internal static void TurnMetadata(JpegBlocks turned, Dihedral total)
    {
        for (var k = 0; k < turned.Kept.Count; k++)
        {
            var (signature, body) = turned.Kept[k];
            // A JFIF or XMP body is changed in place, but Exif.Turn returns a new array, so the
            // entry is replaced. The bodies are Transform's own copies, so the source picture is
            // not touched.
            if (signature == 0xE0 && Jfif.Is(body)) Jfif.Turn(body, total);
            else if (signature == 0xE1 && Exif.Is(body)) turned.Kept[k] = (signature, Exif.Turn(body, total, turned.Width, turned.Height));
            else if (signature == 0xE1 && Xmp.Is(body)) Xmp.Upright(body);
        }
    }

    /// <summary>
    /// Every piece of metadata that says which way up something is, written as a fresh set for a picture
    /// whose pixels already carry the turn; the pieces handed in are not changed. The EXIF thumbnail is made
    /// afresh by <paramref name="thumbnail"/>, which is handed the longest side wanted; when it cannot make
    /// one, the old thumbnail stays.
    /// </summary>
    internal static List<(byte Signature, byte[] Body)> RemadeMetadata(IEnumerable<(byte Signature, byte[] Body)> kept, Dihedral total,
        int width, int height, Func<int, (byte[] Jpeg, int Width, int Height)?> thumbnail)
    {
        var pieces = new List<(byte Signature, byte[] Body)>();
        foreach (var (signature, source) in kept)
        {
            var body = source.ToArray(); // its own copy: a Jfif/Xmp stands and turns in place
            if (signature == 0xE0 && Jfif.Is(body)) Jfif.Turn(body, total);
            else if (signature == 0xE1 && Exif.Is(body)) body = Exif.Remade(body, total, width, height, thumbnail);
            else if (signature == 0xE1 && Xmp.Is(body)) Xmp.Upright(body);
            pieces.Add((signature, body));
        }
        return pieces;
    }

    /// <summary>
    /// This gives "1 pixel" but "2 pixels".
    /// </summary>
    private static string Pixels(int count, string edge) => $"{count} pixel{(count == 1 ? "" : "s")} off the {edge}";

    private static string Edge((int DX, int DY) direction) => (direction.DX, direction.DY) switch
    {
        (1, 0) => "right",
        (-1, 0) => "left",
        (0, -1) => "top",
        _ => "bottom",
    };

    // --- The coefficient rearrangement ---------------------------------------------------------------------

    /// <summary>
    /// The picture turned by a group element, its block grid whole: along an axis the element flips, the
    /// partial blocks at the source's edge are dropped, and how many pixels of width and of height went is
    /// returned with the picture.
    /// </summary>
    public static (JpegBlocks Blocks, int DroppedWidth, int DroppedHeight) Transform(JpegBlocks source, Dihedral d)
    {
        int wh = source.MaxH, wv = source.MaxV;

        // A flipped axis would carry its partial edge blocks into the middle of the picture, so that axis
        // is trimmed to whole blocks; an axis kept the same way round keeps them.
        bool da = d.Transpose ? d.FlipY : d.FlipX;   // a flip of the source's width
        bool db = d.Transpose ? d.FlipX : d.FlipY;   // a flip of the height
        // Example: width 1001 with MaxH 2 is cut in units of 16 pixels, and 1001 % 16 = 9. A
        // flipped width therefore keeps 992 and reports 9 dropped.
        int width = da ? source.Width - source.Width % (8 * wh) : source.Width;
        int height = db ? source.Height - source.Height % (8 * wv) : source.Height;
        // Along a flipped axis, a picture smaller than one unit of 8×Max pixels would keep
        // nothing.
        if (width == 0 || height == 0)
            throw new JpegRefusedException("it is too small to be turned without loss");

        // On a transpose the destination's width is the source's height, and the sampling maxima
        // change axes with it.
        int w = d.Transpose ? height : width, h = d.Transpose ? width : height, bw = d.Transpose ? wv : wh, bh = d.Transpose ? wh : wv;
        var components = new List<JpegBlocks.Component>();
        foreach (var c in source.Components)
        {
            // Each component's H and V change axes the same way the picture's do.
            int ch = d.Transpose ? c.V : c.H, cv = d.Transpose ? c.H : c.V;
            var (wcW, wcH) = JpegBlocks.GridFor(w, h, ch, cv, bw, bh);

            // The picture's whole blocks of this component, and the whole source blocks they draw from.
            int pw = w / (8 * bw) * ch, ph = h / (8 * bh) * cv;
            var blocks = new short[wcW * wcH * 64];
            var map = Coefficients(d);
            // Each row of blocks writes only its own range of the array, so the rows can run in
            // parallel.
            Parallel.For(0, wcH, by =>
            {
                for (int bx = 0; bx < wcW; bx++)
                {
                    // On a flipped axis the mirror is taken over the whole blocks only, pw or ph
                    // of them, so the trimmed partial blocks are never read.
                    int gx = d.FlipX ? pw - 1 - bx : bx;
                    int gy = d.FlipY ? ph - 1 - by : by;
                    int sx, sy;
                    if (!d.Transpose) { sx = gx; sy = gy; }
                    else { sx = gy; sy = gx; }
                    // Destination blocks past the source's own grid, or past pw or ph on a flipped
                    // axis where gx or gy goes negative, are filled from the nearest edge block.
                    sx = Math.Clamp(sx, 0, c.BlocksWide - 1); sy = Math.Clamp(sy, 0, c.BlocksHigh - 1);
                    var src = (sy * c.BlocksWide + sx) * 64;
                    var dst = (by * wcW + bx) * 64;
                    for (int i = 0; i < 64; i++)
                    {
                        var (k, negate) = map[i];
                        var v = c.Blocks[src + k];
                        blocks[dst + i] = negate ? (short)-v : v;
                    }
                }
            });
            components.Add(new JpegBlocks.Component { Id = c.Id, H = ch, V = cv, Table = c.Table, BlocksWide = wcW, BlocksHigh = wcH, Blocks = blocks });
        }
        // On a transpose, coefficient (v,u) moves to (u,v), so its quantization step must move
        // with it. Flips only negate coefficients and leave the tables as they are. Every table is
        // copied, so the result shares no array with the source.
        var quant = source.Quant.Select(q => q is null ? null : d.Transpose ? TransposeTable(q) : q.ToArray()).ToArray();
        var kept = source.Kept.Select(k => (k.Signature, k.Body.ToArray())).ToList();
        // The dropped counts are in the source's own axes, before the turn, and Turn maps them to
        // edges through the material orientation.
        return (JpegBlocks.Make(w, h, components, quant, kept), source.Width - width, source.Height - height);
    }

    // --- The crop --------------------------------------------------------------------------------------

    /// <summary>
    /// The picture cut at a point the block grid allows (8×max-H), its own pixels and its original
    /// coefficients: each component keeps its H:V relation and its quantization table, so the pixels
    /// stay those of the source.
    /// </summary>
    public static JpegBlocks Crop(JpegBlocks source, int x, int y, int width, int height)
    {
        int wh = source.MaxH, wv = source.MaxV;
        // Example: with MaxH 2 the cut's x must be a multiple of 16, since any other point would
        // split a unit of blocks.
        if (x % (8 * wh) != 0 || y % (8 * wv) != 0)
            throw new ArgumentException("A JPG is cut on the grid of its blocks only.");
        if (x < 0 || y < 0 || width < 1 || height < 1 || x + width > source.Width || y + height > source.Height)
            throw new ArgumentOutOfRangeException(nameof(width), "The cut is not inside the picture.");

        var components = new List<JpegBlocks.Component>();
        foreach (var c in source.Components)
        {
            var (wcW, wcH) = JpegBlocks.GridFor(width, height, c.H, c.V, wh, wv);
            // This is the cut's start in this component's blocks. Example: x = 32 with MaxH 2 is
            // unit 2, which is block 4 of a component with H 2 and block 2 of one with H 1.
            int fromX = x / (8 * wh) * c.H, fromY = y / (8 * wv) * c.V;
            var blocks = new short[wcW * wcH * 64];
            Parallel.For(0, wcH, by =>
            {
                // Padding rows past the source's grid repeat its last row; columns do the same
                // below.
                int sy = Math.Min(fromY + by, c.BlocksHigh - 1);
                for (int bx = 0; bx < wcW; bx++)
                {
                    int sx = Math.Min(fromX + bx, c.BlocksWide - 1);
                    Array.Copy(c.Blocks, (sy * c.BlocksWide + sx) * 64, blocks, (by * wcW + bx) * 64, 64);
                }
            });
            components.Add(new JpegBlocks.Component { Id = c.Id, H = c.H, V = c.V, Table = c.Table, BlocksWide = wcW, BlocksHigh = wcH, Blocks = blocks });
        }
        // A crop moves whole blocks only, so the tables are copied unchanged.
        var quant = source.Quant.Select(q => q is null ? null : q.ToArray()).ToArray();
        return JpegBlocks.Make(width, height, components, quant, source.Kept.Select(k => (k.Signature, k.Body.ToArray())).ToList());
    }

    // --- The equality --------------------------------------------------------------------------------------

    /// <summary>
    /// Two pictures are the same picture when their dimensions, their components and their quantization
    /// tables are the same and their coefficients are the same to the coefficient, over every block that
    /// is part of the picture: blocks past the picture's own edge are padding, and no two encoders are held
    /// to the same numbers there.
    /// </summary>
    public static bool SameBlocks(JpegBlocks a, JpegBlocks b)
    {
        if (a.Width != b.Width || a.Height != b.Height || a.Components.Count != b.Components.Count) return false;
        for (var c = 0; c < a.Components.Count; c++)
        {
            var x = a.Components[c];
            var y = b.Components[c];
            if (x.Id != y.Id || x.H != y.H || x.V != y.V || x.Table != y.Table) return false;
            var qx = a.Quant[x.Table]!;
            var qy = b.Quant[y.Table]!;
            // A table missing on either side counts as a difference.
            if (qx is null || qy is null || !qx.AsSpan().SequenceEqual(qy)) return false;
            // Rows are compared one at a time because the two arrays may be padded to different
            // widths, so each row starts at its own array's stride.
            var (own, ownRows) = a.OwnBlocks(x); // every kept component's own grid, by the same formula
            { // the two pictures' own blocks, not their padded arrays - those differ past the edge
                for (var by = 0; by < ownRows; by++)
                {
                    if (!x.Blocks.AsSpan(by * x.BlocksWide * 64, own * 64).SequenceEqual(y.Blocks.AsSpan(by * y.BlocksWide * 64, own * 64)))
                        return false;
                }
            }
        }
        return true;
    }

    private static (int K, bool Negate)[] Coefficients(Dihedral d)
    {
        var map = new (int K, bool Negate)[64];
        for (var v = 0; v < 8; v++)
            for (var u = 0; u < 8; u++)
            {
                // Transposed, the new coefficient (v,u) is the source's at (u,v); a flip negates the odd
                // frequencies along its own axis.
                int k = d.Transpose ? u * 8 + v : v * 8 + u;
                // This is an XOR, so an odd frequency along both flipped axes is negated twice and
                // keeps its sign. Example: the half turn flips both axes, so (1,1) keeps its sign
                // while (0,1) and (1,0) are negated.
                bool negate = (d.FlipX && (u & 1) == 1) ^ (d.FlipY && (v & 1) == 1);
                map[v * 8 + u] = (k, negate);
            }
        return map;
    }

    private static ushort[] TransposeTable(ushort[] table)
    {
        var t = new ushort[64];
        for (var v = 0; v < 8; v++)
            for (var u = 0; u < 8; u++)
                t[v * 8 + u] = table[u * 8 + v];
        return t;
    }

    // --- The two transforms of the group ------------------------------------------------------------

    /// <summary>
    /// A group element: transpose first, then the two reflections. The eight are the picture turned a
    /// quarter at a time and flipped both ways (the dihedral group).
    /// </summary>
    public readonly record struct Dihedral(bool Transpose, bool FlipX, bool FlipY)
    {
        public static readonly Dihedral None = new(false, false, false);

        /// <summary>A quarter of a turn per step, clockwise for positive (negative is counter-clockwise).</summary>
        public static Dihedral Quarters(int quarters) => ((quarters % 4 + 4) % 4) switch
        {
            1 => new(true, true, false),   // R90: the transpose, then the columns flipped
            2 => new(false, true, true),   // R180: both flips
            3 => new(true, false, true),   // R270
            _ => None,
        };

        /// <summary>
        /// The EXIF Orientation values 2-8 as elements of the group; 1 and anything else is <see cref="None"/>.
        /// </summary>
        public static Dihedral Orientation(int orientation) => orientation switch
        {
            2 => new(false, true, false),
            3 => new(false, true, true),
            4 => new(false, false, true),
            5 => new(true, false, false),
            6 => new(true, true, false),
            7 => new(true, true, true),
            8 => new(true, false, true),
            _ => None,
        };

        private (int A, int B, int C, int D) Matrix()
        {
            // The matrix maps (x,y) to (A·x+B·y, C·x+D·y). Transposed, the new x is fx·y and the
            // new y is fy·x.
            int fx = FlipX ? -1 : 1, fy = FlipY ? -1 : 1;
            return Transpose ? (0, fx, fy, 0) : (fx, 0, 0, fy);
        }

        /// <summary>This element followed by <paramref name="next"/> (the group's own multiplication).</summary>
        public Dihedral Then(Dihedral next)
        {
            var (a, b, c, dd) = Matrix();
            var (e, f, g, h) = next.Matrix();
            // The product of two signed permutation matrices is again one, so exactly one of its
            // diagonal and its anti-diagonal is nonzero, and aa tells which. Example: a quarter
            // then a quarter, (0,-1,1,0) twice, gives aa = -1, ddd = -1 and bb = cc = 0, which is
            // the half turn (false, true, true).
            int aa = e * a + f * c, bb = e * b + f * dd, cc = g * a + h * c, ddd = g * b + h * dd;
            return aa != 0
                ? new Dihedral(false, aa < 0, ddd < 0)
                : new Dihedral(true, bb < 0, cc < 0);
        }

        /// <summary>
        /// The plane transform of this element for a picture of the given size, moved so that the
        /// transformed picture starts at the origin.
        /// </summary>
        public PlaneTransform Placed(int width, int height)
        {
            var (a, b, c, d) = Matrix(); // the picture's own pixel transform at full size
            // These are the x and y of the four corners' images, and shifting by the smallest puts
            // the transformed picture at the origin. Example: a quarter turn, (0,-1,1,0), on 4×3
            // gives corner x values 0, 0, -3 and -3, so the shift is 3.
            var dx = new double[] { 0, a * width, b * height, a * width + b * height };
            var dy = new double[] { 0, c * width, d * height, c * width + d * height };
            return new PlaneTransform(a, c, b, d, -dx.Min(), -dy.Min());
        }

        /// <summary>Which way the direction (<paramref name="x"/>, <paramref name="y"/>) points after this element.</summary>
        public (int DX, int DY) Direction(int x, int y)
        {
            var (a, b, c, d) = Matrix();
            return (a * x + b * y, c * x + d * y);
        }
    }

    // --- The metadata ----------------------------------------------------------------------------------

    /// <summary>
    /// The JFIF, XMP and Exif the transform understands. Only what says which way up the picture is and how
    /// large it is changes; everything else is the photographer's and is not this program's to change.
    /// </summary>
    private static class Jfif
    {
        /// <summary>
        /// Fourteen bytes reach past the density pair at 8-11 that Turn swaps.
        /// </summary>
        public static bool Is(byte[] body) => body.Length >= 14 && body.AsSpan(0, 5).SequenceEqual("JFIF\0"u8);

        /// <summary>The two axes of the pixel density change places when the picture is transposed.</summary>
        public static void Turn(byte[] body, Dihedral d)
        {
            // Only a transpose exchanges the axes, and with them the X density (bytes 8-9) and the
            // Y density (bytes 10-11). Flips leave both as they are.
            if (!d.Transpose) return;
            (body[8], body[9], body[10], body[11]) = (body[10], body[11], body[8], body[9]);
        }
    }

    private static class Xmp
    {
        private const string Header = "http://ns.adobe.com/xap/1.0/\0";

        public static bool Is(byte[] body) => body.Length > Header.Length && body.AsSpan(0, Header.Length).SequenceEqual(Encoding.ASCII.GetBytes(Header));

        /// <summary>Sets every tiff:Orientation in the packet to upright, since the pixels now are.</summary>
        public static void Upright(byte[] body)
        {
            // Latin-1 maps each byte to one char, so an index found in the text is the same index
            // in the body. That lets bytes be patched in place without changing the packet's
            // length.
            var text = Encoding.Latin1.GetString(body);
            foreach (var open in new[] { "tiff:Orientation=\"", "tiff:Orientation='", "<tiff:Orientation>" })
            {
                var from = 0;
                while ((from = text.IndexOf(open, from, StringComparison.Ordinal)) >= 0)
                {
                    var p = from + open.Length;
                    while (p < body.Length && body[p] == ' ') p++;
                    // Only the first digit is rewritten, to '1', so the packet keeps its length.
                    if (p < body.Length && body[p] is >= (byte)'1' and <= (byte)'8') body[p] = (byte)'1';
                    from = p;
                }
            }
        }
    }

    public static class Exif
    {
        /// <summary>
        /// TIFF offsets count from the TIFF header, which starts after the six-byte "Exif\0\0".
        /// </summary>
        private const int Tiff = 6; // past "Exif\0\0"

        public static bool Is(byte[] body) => body.Length >= 14 && body.AsSpan(0, 6).SequenceEqual("Exif\0\0"u8);

        /// <summary>The tag an APP1's Exif says the picture is upright by, 1 when it says nothing it can use.</summary>
        public static int Orientation(byte[] body)
        {
            try
            {
                var reader = new Reader(body);
                var at = reader.Find(reader.First, 0x0112);
                var value = at is { } a ? reader.Value(a) : 1;
                // A value outside 1-8, like a broken directory, is read as upright.
                return value is >= 1 and <= 8 ? (int)value : 1;
            }
            catch (InvalidDataException) { return 1; }
        }

        /// <summary>
        /// The Exif turned: the orientation set to upright, the sizes rewritten, the resolutions swapped on a
        /// transpose, and the thumbnail turned the same way.
        /// </summary>
        public static byte[] Turn(byte[] body, Dihedral d, int width, int height)
        {
            // Edits go to a copy, so a directory that turns out broken part way returns the body
            // untouched.
            var bytes = body.ToArray();
            try
            {
                var reader = new Reader(bytes);
                Directory(reader, reader.First, d, width, height);
                if (reader.Find(reader.First, 0x8769) is { } exif)
                {
                    var at = reader.Value(exif);
                    if (at > 0)
                    {
                        reader.Set(reader.Find((int)at, 0xA002), (uint)width); // PixelXDimension
                        reader.Set(reader.Find((int)at, 0xA003), (uint)height); // PixelYDimension
                    }
                }
                // IFD1 holds the thumbnail, and an offset of 0 means there is none.
                var ifd1 = reader.Next(reader.First);
                return ifd1 > 0 ? Thumbnail(bytes, reader, ifd1, d, old =>
                {
                    // The thumbnail is turned by the same element as the picture, and its new size
                    // comes from the result.
                    var thumb = Transform(JpegBlocks.Read(old), d).Blocks;
                    thumb.Kept.RemoveAll(k => k.Signature != 0xE0); // a thumbnail keeps its JFIF only
                    return (thumb.Write(), thumb.Width, thumb.Height);
                }) : bytes;
            }
            catch (InvalidDataException) { return body; }
        }

        /// <summary>
        /// The Exif of a picture whose pixels already carry the turn: <paramref name="thumbnail"/> is handed
        /// the longest side of the old thumbnail (160 when that cannot be read) and makes the new one; when
        /// it makes none, the old thumbnail stays.
        /// </summary>
        public static byte[] Remade(byte[] body, Dihedral d, int width, int height, Func<int, (byte[] Jpeg, int Width, int Height)?> thumbnail)
        {
            var bytes = body.ToArray();
            try
            {
                var reader = new Reader(bytes);
                Directory(reader, reader.First, d, width, height);
                if (reader.Find(reader.First, 0x8769) is { } exif)
                {
                    var at = reader.Value(exif);
                    if (at > 0)
                    {
                        reader.Set(reader.Find((int)at, 0xA002), (uint)width); // PixelXDimension
                        reader.Set(reader.Find((int)at, 0xA003), (uint)height); // PixelYDimension
                    }
                }
                var ifd1 = reader.Next(reader.First);
                return ifd1 > 0 ? Thumbnail(bytes, reader, ifd1, d, old =>
                {
                    int side; // the old thumbnail's longest side
                    try { var source = JpegBlocks.Read(old); side = Math.Max(source.Width, source.Height); }
                    catch (Exception ex) when (ex is JpegRefusedException or InvalidDataException or IndexOutOfRangeException or ArgumentException) { side = 160; }
                    return thumbnail(side);
                }) : bytes;
            }
            catch (InvalidDataException) { return body; }
        }

        private static void Directory(Reader reader, int at, Dihedral d, int width, int height)
        {
            // Set writes only tags that are present with one SHORT or LONG value; a missing tag is
            // not added.
            reader.Set(reader.Find(at, 0x0112), 1u); // the pixels now are the turned picture, upright
            reader.Set(reader.Find(at, 0x0100), (uint)width); // ImageWidth
            reader.Set(reader.Find(at, 0x0101), (uint)height); // ImageLength
            // The values are swapped only when both entries are RATIONAL.
            if (d.Transpose) reader.Swap(reader.Find(at, 0x011A), reader.Find(at, 0x011B)); // XResolution / YResolution
        }

        /// <summary>
        /// The thumbnail replaced by what <paramref name="make"/> makes of it, with its directory's sizes; the
        /// Exif stays as it was when no new one can be made or it would not fit in the marker.
        /// </summary>
        private static byte[] Thumbnail(byte[] body, Reader reader, int ifd1, Dihedral d, Func<byte[], (byte[] Jpeg, int Width, int Height)?> make)
        {
            var offset = reader.Find(ifd1, 0x0201);
            var length = reader.Find(ifd1, 0x0202);
            if (offset is null || length is null) return body;
            var at = Tiff + (int)reader.Value(offset.Value);
            var size = (int)reader.Value(length.Value);
            // An offset or size that leaves the body leaves the Exif as it was.
            if (at < Tiff || size <= 0 || at + size > body.Length) return body;

            byte[] turned;
            int thumbWidth, thumbHeight;
            try
            {
                // A null from make, or one of the listed exceptions, keeps the old thumbnail.
                if (make(body.AsSpan(at, size).ToArray()) is not { } made) return body;
                (turned, thumbWidth, thumbHeight) = made;
            }
            catch (Exception ex) when (ex is JpegRefusedException or InvalidDataException or IndexOutOfRangeException or ArgumentException)
            {
                return body;
            }

            // When only fill bytes follow the old thumbnail, the new one takes its place; when anything else
            // does, everything stays where it was and the new one is appended after it.
            var tail = body.AsSpan(at + size).IndexOfAnyExcept((byte)0x00, (byte)0xFF) < 0 ? at : body.Length;
            var file = new byte[tail + turned.Length];
            // The APP1 length field is 16 bits and counts its own two bytes, so the body holds at
            // most 65533 bytes. A thumbnail that would pass that leaves the Exif as it was.
            if (file.Length > 0xFFFF - 2) return body; // the EXIF is one APP1 marker and must fit in it
            body.AsSpan(0, tail).CopyTo(file);
            turned.CopyTo(file, tail);
            // The prefix up to tail is copied unchanged, so the entry positions offset and length,
            // found in the old bytes, are the same positions in the new ones.
            var ifd = new Reader(file);
            // The stored offset is again relative to the TIFF header.
            ifd.Set(offset, (uint)(tail - Tiff));
            ifd.Set(length, (uint)turned.Length);
            // The thumbnail's directory gets its own sizes and an upright orientation.
            Directory(ifd, ifd1, d, thumbWidth, thumbHeight);
            return file;
        }

        /// <summary>The small part of TIFF reading the Exif needs: directories, entries, inline values.</summary>
        private sealed class Reader
        {
            private readonly byte[] _data;
            private readonly bool _little;
            public int First { get; }

            public Reader(byte[] data)
            {
                _data = data;
                if (data.Length < 14) throw new InvalidDataException();
                // "II" is little-endian and "MM" big-endian. Anything else, or a magic number
                // other than 42, is not TIFF.
                _little = data[Tiff] == 'I' && data[Tiff + 1] == 'I';
                if (!_little && (data[Tiff] != 'M' || data[Tiff + 1] != 'M')) throw new InvalidDataException();
                if (U16(Tiff + 2) != 42) throw new InvalidDataException();
                First = (int)U32(Tiff + 4);
            }

            /// <summary>
            /// Every read is bounds-checked and throws InvalidDataException, which the callers turn
            /// into leaving the Exif as it was.
            /// </summary>
            private ushort U16(int at) => at < 0 || at + 2 > _data.Length ? throw new InvalidDataException()
                : _little ? BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(at, 2)) : BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(at, 2));

            private uint U32(int at) => at < 0 || at + 4 > _data.Length ? throw new InvalidDataException()
                : _little ? BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(at, 4)) : BinaryPrimitives.ReadUInt32BigEndian(_data.AsSpan(at, 4));

            private void Put16(int at, ushort value)
            {
                var span = _data.AsSpan(at, 2);
                if (_little) BinaryPrimitives.WriteUInt16LittleEndian(span, value);
                else BinaryPrimitives.WriteUInt16BigEndian(span, value);
            }

            private void Put32(int at, uint value)
            {
                var span = _data.AsSpan(at, 4);
                if (_little) BinaryPrimitives.WriteUInt32LittleEndian(span, value);
                else BinaryPrimitives.WriteUInt32BigEndian(span, value);
            }

            /// <summary>The entry of a tag in a directory.</summary>
            public int? Find(int ifd, int tag)
            {
                var at = Tiff + ifd;
                var count = U16(at);
                for (var i = 0; i < count; i++)
                {
                    // Entries are 12 bytes each after the 2-byte count, with the type at +2, the
                    // count at +4 and an inline value at +8.
                    var entry = at + 2 + 12 * i;
                    if (U16(entry) == tag) return entry;
                }
                return null;
            }

            /// <summary>
            /// The next directory's offset follows the last entry.
            /// </summary>
            public int Next(int ifd) { var at = Tiff + ifd; return (int)U32(at + 2 + 12 * U16(at)); }

            /// <summary>The value of an entry when it is one number (or the first of some); others 0.</summary>
            public uint Value(int entry) => U16(entry + 2) switch { 3 => U16(entry + 8), 4 or 13 => U32(entry + 8), _ => 0 };

            /// <summary>Writes a one-value entry in place; other sizes and multi-value entries are not touched.</summary>
            public void Set(int? entry, uint value)
            {
                // The count must be exactly one.
                if (entry is not { } at || U32(at + 4) != 1) return;
                switch (U16(at + 2))
                {
                    // A value that does not fit a SHORT leaves the entry as it was. Example: a
                    // width of 70000 is not written to a SHORT ImageWidth.
                    case 3 when value <= 0xFFFF: Put16(at + 8, (ushort)value); break;
                    case 4: Put32(at + 8, value); break;
                }
            }

            /// <summary>Exchanges the 8-byte values at two entries (RATIONAL).</summary>
            public void Swap(int? first, int? second)
            {
                if (first is not { } a || second is not { } b || U16(a + 2) != 5 || U16(b + 2) != 5) return;
                // A RATIONAL's 8 bytes are stored out of line, at the offset held at +8.
                var one = Tiff + (int)U32(a + 8);
                var other = Tiff + (int)U32(b + 8);
                if (one < Tiff || other < Tiff || one + 8 > _data.Length || other + 8 > _data.Length) return;
                Span<byte> copy = stackalloc byte[8];
                _data.AsSpan(one, 8).CopyTo(copy);
                _data.AsSpan(other, 8).CopyTo(_data.AsSpan(one, 8));
                copy.CopyTo(_data.AsSpan(other, 8));
            }
        }
    }
}
