namespace ArchiveTools.Shared.Processing.Imaging;

using System;
using System.Text.Json.Serialization;


/// <summary>
/// One pixel's colours.
///
/// This is only used when one pixel needs to be worked on at all, in the  text and rulings, and in
/// things like  <see cref="Main.IsWhitespace" />, which decide whether a pixel is worth writing or drawing by checking if it's bright first.
/// Moving whole blocks around is done on the bytes
/// </summary>
public readonly record struct Bgr(byte B, byte G, byte R)
{
    public static readonly Bgr White = new(255, 255, 255);

    public static readonly Bgr Black = new(0, 0, 0);

    /// <summary> Weights chosen so green counts sixteen, red eleven and blue five thirty-seconths of white </summary>
    [JsonIgnore]
    public byte Gray
    {
        get
        {
            // The weights add to 32, so >> 5 divides by 32 and white stays 255. Pure red: 255 × 11
            // = 2805, >> 5 = 87.
            return (byte)((R * 11 + G * 16 + B * 5) >> 5);
        }
    }
}
