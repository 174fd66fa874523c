namespace ArchiveTools.Shared.Processing.Imaging.Codecs;

/// <summary>
/// A single pixel sample as stored, before any colour processing: a colour plus an alpha.
/// </summary>
/// <param name="R">The red component, <c>0–255</c>.</param>
/// <param name="G">The green component, <c>0–255</c>.</param>
/// <param name="B">The blue component, <c>0–255</c>.</param>
/// <param name="A">The alpha component, <c>0–255</c>.</param>
public readonly record struct StoredColour(byte R, byte G, byte B, byte A);
