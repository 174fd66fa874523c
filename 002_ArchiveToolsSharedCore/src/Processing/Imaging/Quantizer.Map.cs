namespace ArchiveTools.Shared.Processing.Imaging;

public static partial class Quantizer
{
    /// <summary>
    /// Gives every pixel the palette entry nearest it, spreading the error to the pixels not yet
    /// mapped (Floyd–Steinberg) when dithering; where <paramref name="shown"/> is given, the pixel
    /// takes the entry at the same place in it instead of the one it matched.
    /// </summary>
    private static void Map(Raster image, Bgr[] palette, bool dither, Bgr[]? shown = null)
    {
        var own = new int[image.Width * image.Height];
        // -1 means no locked layer owns the pixel, so every pixel is matched against the palette.
        Array.Fill(own, -1);
        if (shown is null)
        {
            MapLocked(image, palette, dither, own, []);
            return;
        }

        // The match is made against the palette, and each pixel then takes its entry's shown colour.
        var matched = image.Clone();
        MapLocked(matched, palette, dither, own, []);
        int channels = image.Channels;
        // a grey picture took each entry's green
        var index = new Dictionary<Bgr, int>();
        // The loop runs backwards so that, among equal entries, the lowest index is what the
        // lookup keeps.
        for (int i = palette.Length - 1; i >= 0; i--)
            index[channels == 1 ? new Bgr(palette[i].G, palette[i].G, palette[i].G) : palette[i]] = i;
        byte[] from = matched.Pixels, to = image.Pixels;
        for (int at = 0; at < to.Length; at += channels)
        {
            var colour = channels == 1 ? new Bgr(from[at], from[at], from[at]) : new Bgr(from[at], from[at + 1], from[at + 2]);
            // Every matched pixel was set to some palette entry, dithered or not, so the lookup
            // always finds it.
            var show = shown[index[colour]];
            if (channels == 1) to[at] = show.G;
            else
            {
                to[at] = show.B;
                to[at + 1] = show.G;
                to[at + 2] = show.R;
            }
        }
    }
}
