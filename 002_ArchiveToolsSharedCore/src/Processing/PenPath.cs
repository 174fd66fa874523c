namespace ArchiveTools.Shared.Processing;

/// A point on the page as a fraction of its width and height.
public readonly record struct NormPoint (double X, double Y);
