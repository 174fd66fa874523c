namespace ArchiveTools.Shared.Processing;

using ArchiveTools.Shared.Processing.Imaging;

/// <summary>
/// One recolouring done after quantising: every pixel of <paramref name="From"/>
/// becomes <paramref name="To"/>.
/// </summary>
public sealed record ColourEdit(Bgr From, Bgr To);
