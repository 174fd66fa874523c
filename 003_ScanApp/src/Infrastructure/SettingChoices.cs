/*
 * Choices kept in settings; Units values double as Measure in indexes.
 */
namespace ScanApp.Infrastructure;

public enum Units
{
    Millimetres,
    Inches,
}

public enum FileFormat
{
    Tiff,
    Png,
    Jpg,
    Pdf,
}

public enum PdfCompression
{
    Lossless,
    Jpg,
}
