namespace ArchiveTools.Shared.Processing.Imaging.Codecs;

/// <summary>
/// Reduces sixteen-bit samples to eight bits by scaling rather than shifting,
/// so black stays black and white stays white.
/// </summary>
public static class Deep
{
    /// <summary>
    /// Adds half the divisor to round to nearest: 65535 gives 255, 32768 gives 128.
    /// </summary>
    public static byte To8(ushort v) => (byte)((v * 255 + 32767) / 65535);
}
