/*
 * Compresses and expands PackBits data. Encode restarts at every row boundary of rowBytes, so no
 * run or literal crosses rows. Decode fills a buffer of the expected size and stops when the
 * buffer is full or the input ends.
 */
namespace ArchiveTools.Shared.Processing.Imaging.Codecs;

/// <summary>PackBits: the Macintosh RLE scheme used as a TIFF compression. A control byte says that the next byte is repeated 2-128 times, or that the next 1-128 bytes are literal.</summary>
public static class PackBits
{
    public static byte[] Encode(byte[] data, int rowBytes)
    {
        using var output = new MemoryStream();
        // Assumes rowBytes is positive; otherwise row never advances.
        for (var row = 0; row < data.Length; row += rowBytes)
        {
            var end = Math.Min(row + rowBytes, data.Length);
            var i = row;
            while (i < end)
            {
                var run = 1;
                while (i + run < end && run < 128 && data[i + run] == data[i]) run++;
                if (run >= 2)
                {
                    // A run of n equal bytes is stored as 1 - n, so a run of 3 gives -2, written
                    // as byte 0xFE.
                    output.WriteByte((byte)(1 - run));
                    output.WriteByte(data[i]);
                    i += run;
                    continue;
                }
                var literal = i;                                // Literal bytes up to the next run of three equal bytes
                while (i < end && i - literal < 128 && (i + 2 >= end || data[i] != data[i + 1] || data[i] != data[i + 2])) i++;
                // The count is stored minus one, so 5 literal bytes give control 4.
                output.WriteByte((byte)(i - literal - 1));
                output.Write(data, literal, i - literal);
            }
        }
        return output.ToArray();
    }

    public static byte[] Decode(byte[] data, int expected)
    {
        var output = new byte[expected];
        int written = 0, position = 0;
        while (written < expected && position < data.Length)
        {
            var control = (sbyte)data[position++];
            if (control >= 0)
            {
                // Clamped to the room left in the output and the bytes left in the input, while
                // position still moves by the full count, which ends the loop on short input.
                var take = Math.Min(control + 1, Math.Min(expected - written, data.Length - position));
                Buffer.BlockCopy(data, position, output, written, take);
                position += control + 1;
                written += take;
            }
            else if (control != -128 && position < data.Length)
            {
                var take = Math.Min(1 - control, expected - written);
                Array.Fill(output, data[position++], written, take);
                written += take;
            }
        }
        return output;
    }
}
