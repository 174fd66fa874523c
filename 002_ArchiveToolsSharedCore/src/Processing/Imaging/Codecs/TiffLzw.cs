/*
 * Decodes and encodes TIFF LZW data. Code 256 clears the table, code 257 ends the data, new
 * strings start at 258, and codes are packed most significant bit first at 9 to 12 bits wide.
 * Decode rebuilds the table from the codes it reads, while Encode builds its own table keyed by
 * code and next byte. Both grow the width one code early and reset to width 9 on a clear.
 */
namespace ArchiveTools.Shared.Processing.Imaging.Codecs;

/// <summary>The most common TIFF compression: codes of 9-12 bits, read most significant bit first, with the dictionary built while decoding. The output is cut at the expected size.</summary>
public static class TiffLzw
{
    private const int Clear = 256, End = 257, First = 258;

    public static byte[] Decode(byte[] data, int expected)
    {
        var output = new byte[expected];
        var written = 0;
        var prefix = new int[4096];
        var suffix = new byte[4096];
        var length = new int[4096];
        for (var i = 0; i < 256; i++) { prefix[i] = -1; suffix[i] = (byte)i; length[i] = 1; }
        var next = First;
        var width = 9;
        var old = -1;
        long bit = 0, total = data.Length * 8L;

        int Read()                                                  // The next code with the current bit width; at the end of the data, End
        {
            if (bit + width > total) return End;
            var code = 0;
            // At bit 0 with width 9, this reads all 8 bits of byte 0 and then the top bit of byte
            // 1.
            for (var i = 0; i < width; i++, bit++) code = (code << 1) | ((data[bit >> 3] >> (7 - (int)(bit & 7))) & 1);
            return code;
        }

        var scratch = new byte[4096];

        int Spell(int code)                                         // The string of a code in the correct order in the buffer
        {
            // Walks the prefix links from the last byte back, so a code of length 3 fills
            // scratch[2], then [1], then [0].
            var total = length[code];
            for (var i = total - 1; i >= 0; i--) { scratch[i] = suffix[code]; code = prefix[code]; }
            return total;
        }

        void Emit(int n)
        {
            var take = Math.Min(n, expected - written);
            if (take > 0) Buffer.BlockCopy(scratch, 0, output, written, take);
            // written grows by the full length even when the copy is cut, which ends the main loop
            // once the output is full.
            written += n;
        }

        while (written < expected)
        {
            var code = Read();
            if (code == End) break;
            if (code == Clear) { next = First; width = 9; old = -1; continue; }
            if (old < 0)
            {
                // After a clear only single-byte codes exist, so the first code must be below 256.
                if (code > 255) throw new InvalidDataException("The LZW data is broken.");
                Emit(Spell(code));
                old = code;
                continue;
            }
            int spelled;
            if (code < next) spelled = Spell(code);
            else if (code == next) { var before = Spell(old); var first = scratch[0]; spelled = before + 1; scratch[before] = first; }
            else throw new InvalidDataException("The LZW data is broken.");
            // The new entry is old's string plus the first byte just spelled; at 4096 entries the
            // table stops growing until a Clear.
            if (next < 4096) { prefix[next] = old; suffix[next] = scratch[0]; length[next] = length[old] + 1; next++; }
            Emit(spelled);
            old = code;
            if (next + 1 >= 1 << width && width < 12) width++;      // The width grows one code early
        }

        return output;
    }

    /// <summary>Encodes data with TIFF LZW, growing the code width one code early.</summary>
    public static byte[] Encode(ReadOnlySpan<byte> data)
    {
        using var output = new MemoryStream();
        long buffer = 0; var count = 0; var width = 9;
        void Put(int code)
        {
            // New code bits go below the pending ones, and each full byte is written from the top;
            // only the low count bits matter, and older bits shift off.
            buffer = (buffer << width) | (uint)code;
            count += width;
            while (count >= 8) { output.WriteByte((byte)(buffer >> (count - 8))); count -= 8; }
        }
        var dictionary = new Dictionary<int, int>(8192);
        var next = First;
        Put(Clear);
        if (data.Length == 0) { Put(End); }
        else
        {
            int current = data[0];
            for (var i = 1; i < data.Length; i++)
            {
                // The key joins the current code and the next byte, naming the string current +
                // byte; a hit extends the match.
                var key = (current << 8) | data[i];
                if (dictionary.TryGetValue(key, out var code)) { current = code; continue; }
                Put(current);
                dictionary[key] = next++;
                if (next + 1 > 1 << width && width < 12) width++;
                // Near the 12-bit limit the encoder writes Clear and starts a fresh table at width
                // 9, as the decoder does on Clear.
                if (next >= 4094) { Put(Clear); dictionary.Clear(); next = First; width = 9; }
                current = data[i];
            }
            Put(current);
            // Advances next as if an entry were added for the last code, so End is written at the
            // width that step would give.
            next++;
            if (next >= 4094) { Put(Clear); width = 9; }
            else if (next + 1 > 1 << width && width < 12) width++;
            Put(End);
        }
        // Pads the last partial byte with zero bits on the right.
        if (count > 0) output.WriteByte((byte)(buffer << (8 - count)));
        return output.ToArray();
    }
}
