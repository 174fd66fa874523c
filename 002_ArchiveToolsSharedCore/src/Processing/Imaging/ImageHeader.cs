/*
 * Carries a picture's width, height and horizontal and vertical resolution as one immutable value.
 */
namespace ArchiveTools.Shared.Processing.Imaging;

public readonly record struct ImageHeader(int Width, int Height, double DpiX, double DpiY);
