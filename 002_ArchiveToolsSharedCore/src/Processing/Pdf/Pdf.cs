using System.IO.Compression;

namespace ArchiveTools.Shared.Processing.Pdf;

/// <summary>A string, held as the bytes that go between the brackets.</summary>
public sealed class PdfString(byte[] bytes, bool hex = false) : PdfObject
{
    public byte[] Bytes { get; } = bytes;

    /// <summary>Written in hexadecimal instead of literal characters - safest for binary data.</summary>
    public bool Hex { get; } = hex;

    /// <summary>Text, in PdfDocEncoding for ASCII text and UTF-16BE with a byte order mark otherwise.</summary>
    public static PdfString Text(string text)
    {
        // ASCII bytes are the same in PdfDocEncoding, so they go as they are.
        if (text.All(c => c < 128))
            return new PdfString(System.Text.Encoding.ASCII.GetBytes(text));
        // FE FF is the UTF-16BE byte order mark. Hex keeps the high bytes out of the literal form.
        return new PdfString(new byte[] { 0xfe, 0xff }.Concat(System.Text.Encoding.BigEndianUnicode.GetBytes(text)).ToArray(), hex: true);
    }

    public override void Write(Stream to)
    {
        if (Hex)
        {
            Ascii(to, "<" + Convert.ToHexString(Bytes) + ">");
            return;
        }

        to.WriteByte((byte)'(');
        foreach (var b in Bytes)
        {
            switch (b)
            {
                // Left unescaped, these three would end or change the string.
                case (byte)'(' or (byte)')' or (byte)'\\':
                    to.WriteByte((byte)'\\');
                    to.WriteByte(b);
                    break;
                // A raw end of line inside a literal string is read as a single LF, so CR and LF
                // are escaped to keep their exact byte.
                case 0x0d: Ascii(to, "\\r"); break;
                case 0x0a: Ascii(to, "\\n"); break;
                default: to.WriteByte(b); break;
            }
        }
        to.WriteByte((byte)')');
    }
}

/// <summary>A run of values in square brackets.</summary>
public sealed class PdfArray(params PdfObject[] items) : PdfObject
{
    public List<PdfObject> Items { get; } = [.. items];

    public PdfArray(IEnumerable<PdfObject> items) : this([.. items]) { }

    public static PdfArray Numbers(params double[] values) => new(values.Select(v => new PdfNumber(v)));

    public override void Write(Stream to)
    {
        Ascii(to, "[");
        for (var i = 0; i < Items.Count; i++)
        {
            if (i > 0)
                Ascii(to, " ");
            Items[i].Write(to);
        }

        Ascii(to, "]");
    }
}

/// <summary>Name-and-value pairs in angle brackets.</summary>
public class PdfDictionary : PdfObject
{
    public Dictionary<string, PdfObject> Items { get; } = [];

    /// <summary>Gets or sets; setting to <c>null</c> removes the entry.</summary>
    public PdfObject? this[string key]
    {
        get => Items.GetValueOrDefault(key);
        set
        {
            if (value == null)
                Items.Remove(key);
            else
                Items[key] = value;
        }
    }

    public PdfDictionary Set(string key, PdfObject value)
    {
        Items[key] = value;
        return this;
    }

    public PdfDictionary Set(string key, string name) => Set(key, new PdfName(name));

    public PdfDictionary Set(string key, double number) => Set(key, new PdfNumber(number));

    public override void Write(Stream to)
    {
        Ascii(to, "<<");
        foreach (var (key, value) in Items)
        {
            new PdfName(key).Write(to);
            Ascii(to, " ");
            value.Write(to);
        }

        Ascii(to, ">>");
    }
}

/// <summary>A dictionary with a body - an image or a content stream.</summary>
public sealed class PdfStream(byte[] data) : PdfDictionary
{
    /// <summary>The body as it is written - squeeze it first.</summary>
    public byte[] Data { get; set; } = data;

    public override void Write(Stream to)
    {
        // Length is set from Data on every write, so Data can change after the dictionary is
        // built.
        Items["Length"] = new PdfNumber(Data.Length);
        base.Write(to);
        // The end of line before endstream is not counted in Length.
        Ascii(to, "\nstream\n");
        to.Write(Data, 0, Data.Length);
        Ascii(to, "\nendstream");
    }

    /// <summary>A stream whose body is squeezed with zlib.</summary>
    public static PdfStream Deflated(byte[] data)
    {
        var stream = new PdfStream(Flate.Encode(data));
        stream.Set("Filter", "FlateDecode");
        return stream;
    }
}

/// <summary>A reference to a vial, as written in the body of another one.</summary>
public sealed class PdfReference(int number) : PdfObject
{
    public int Number { get; } = number;

    /// <summary>
    /// References always name generation 0, as every object this writer saves has.
    /// </summary>
    public override void Write(Stream to) => Ascii(to, $"{Number} 0 R");
}

/// <summary>zlib squeezing, the way PDF squeezes.</summary>
public static class Flate
{
    public static byte[] Encode(byte[] data)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps output usable after the zlib stream is disposed. Disposing writes the
        // last block, so the read comes after the using block.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, true))
            zlib.Write(data, 0, data.Length);
        return output.ToArray();
    }

    public static byte[] Decode(byte[] data)
    {
        using var input = new MemoryStream(data);
        using var zlib = new ZLibStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        zlib.CopyTo(output);
        return output.ToArray();
    }
}

/// <summary>Writes a file - the header, the vials, the reference table and the trailer.</summary>
public sealed class PdfWriter
{
    /// <summary>
    /// An object's number is its index in this list. It is fixed when the object is added, since
    /// nothing is ever removed.
    /// </summary>
    private readonly List<PdfObject?> _objects = [null]; // vial 0 is the empty one the numbering starts with

    /// <summary>Reserve a vial, so an object can refer to it before it is filled in.</summary>
    public PdfReference Reserve()
    {
        _objects.Add(null);
        return new PdfReference(_objects.Count - 1);
    }

    public PdfReference Add(PdfObject value)
    {
        _objects.Add(value);
        return new PdfReference(_objects.Count - 1);
    }

    public void Set(PdfReference at, PdfObject value) => _objects[at.Number] = value;

    public PdfObject? Get(PdfReference at) => _objects[at.Number];

    public void Save(Stream to, PdfReference root, PdfReference? info)
    {
        // The file is built in memory so each offset is its byte position in the file.
        using var buffer = new MemoryStream();
        var offsets = new long[_objects.Count];

        // The second line holds bytes above 127, written in Latin-1 at one byte a character, to
        // mark the file as binary.
        Write(buffer, "%PDF-1.7\n%âãÏÓ\n", latin1: true);
        for (var i = 1; i < _objects.Count; i++)
        {
            // A reserved vial that was never filled is written as null.
            var value = _objects[i] ?? PdfNull.Value;
            offsets[i] = buffer.Position;
            Write(buffer, $"{i} 0 obj\n");
            value.Write(buffer);
            Write(buffer, "\nendobj\n");
        }

        var reference = buffer.Position;
        // Every xref line is 20 bytes: a ten-digit offset, a five-digit generation, a type letter,
        // a space and a newline. Object 0 heads the free list with generation 65535.
        Write(buffer, $"xref\n0 {_objects.Count}\n0000000000 65535 f \n");
        for (var i = 1; i < _objects.Count; i++)
            Write(buffer, $"{offsets[i]:D10} 00000 n \n");

        // the id is the same for the same file, so the same list saved again comes out the same
        var id = new PdfString(System.Security.Cryptography.MD5.HashData(buffer.ToArray()), hex: true);
        // The hash covers everything before the trailer, so the same objects give the same ID;
        // both entries are equal.
        var trailer = new PdfDictionary().Set("Size", _objects.Count).Set("Root", root).Set("ID", new PdfArray(id, id));
        if (info != null) trailer.Set("Info", info);
        Write(buffer, "trailer\n");
        trailer.Write(buffer);
        // startxref gives the byte offset where the xref keyword starts.
        Write(buffer, $"\nstartxref\n{reference}\n%%EOF\n");

        buffer.Position = 0;
        buffer.CopyTo(to);
    }

    private static void Write(Stream to, string text, bool latin1 = false)
    {
        var bytes = latin1 ? System.Text.Encoding.Latin1.GetBytes(text) : System.Text.Encoding.ASCII.GetBytes(text);
        to.Write(bytes, 0, bytes.Length);
    }
}
