/*
 * Holds the PDF value types, each of which writes itself to a stream as ASCII text through the
 * shared Ascii helper. Numbers are printed in the invariant culture, and names escape the bytes
 * that PDF syntax reserves.
 */
using System.Text;

namespace ArchiveTools.Shared.Processing.Pdf;

/// <summary>Any value in a PDF file.</summary>
public abstract class PdfObject
{
    public abstract void Write(Stream to);

    protected static void Ascii(Stream to, string text)
    {
        // Encoding.ASCII turns any non-ASCII character into '?', so callers must pass text that is
        // already escaped.
        var bytes = Encoding.ASCII.GetBytes(text);
        to.Write(bytes, 0, bytes.Length);
    }
}

/// <summary>The PDF <c>null</c> - there only for the vials nothing was put in.</summary>
public sealed class PdfNull : PdfObject
{
    public static readonly PdfNull Value = new();
    public override void Write(Stream to) => Ascii(to, "null");
}

public sealed class PdfBool(bool value) : PdfObject
{
    public bool Value { get; } = value;
    public override void Write(Stream to) => Ascii(to, Value ? "true" : "false");
}

/// <summary>A number.</summary>
public sealed class PdfNumber(double value) : PdfObject
{
    public double Value { get; } = value;
    /// <summary>
    /// Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    public int Int => (int)Math.Round(Value);

    public override void Write(Stream to) => Ascii(to, Format(Value));

    public static string Format(double value)
    {
        // A value within 1e-9 of a whole number prints as an integer, so 3.0000000001 gives "3".
        // Any other value keeps at most four decimals, so 1.23456 gives "1.2346".
        if (Math.Abs(value - Math.Round(value)) < 1e-9)
            return ((long)Math.Round(value)).ToString(System.Globalization.CultureInfo.InvariantCulture);

        return value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>A name such as <c>/FlateDecode</c>.</summary>
public sealed class PdfName : PdfObject
{
    public PdfName(string name) => Name = name;
    public string Name { get; }

    public override void Write(Stream to)
    {
        var builder = new StringBuilder("/");
        foreach (var b in Encoding.Latin1.GetBytes(Name))
        {
            // Bytes outside 33–126, and the delimiters including '#', become #XX hex, so a space
            // is written as "#20".
            if (b < 33 || b > 126 || "()<>[]{}/%#".IndexOf((char)b) >= 0)
                builder.Append('#').Append(b.ToString("X2"));
            else
                builder.Append((char)b);
        }

        Ascii(to, builder.ToString());
    }

    /// <summary>
    /// Names compare by text, and the hash agrees, so equal names match as dictionary keys.
    /// </summary>
    public override bool Equals(object? obj) => obj is PdfName other && other.Name == Name;
    public override int GetHashCode() => Name.GetHashCode();
    public override string ToString() => "/" + Name;
}
