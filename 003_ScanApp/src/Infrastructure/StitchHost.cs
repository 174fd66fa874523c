using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Processing.Pdf;
using ArchiveTools.Shared.Processing.Stitching;

namespace ScanApp.Infrastructure;

/// <summary>The host that saves stitched sheets — the destination ScanApp sends
/// new output to, together with the format and producer every saved file is written in.</summary>
public sealed class StitchHost : ArchiveTools.Shared.Dialogs.IStitchHost
{
    private readonly PictureFormat _format;
    private readonly string _producer;

    /// <summary>
    /// The format and producer are fixed here, so later settings changes do not affect this host.
    /// </summary>
    public StitchHost(string folder, PictureFormat format, string producer)
    {
        _format = format;
        _producer = producer;
        Folder = folder;
    }

    /// <summary>Uses ScanApp's own destination folder and output keys.</summary>
    public StitchHost() : this(
        App.Settings.Destination,
        PictureFormat.From(App.Settings),
        $"ScanApp {AppVersion.Current}")
    { }

    /// <summary>The destination folder stitched files are saved to.</summary>
    public string Folder { get; }

    /// <summary>Saves a stitched sheet to a fresh name in the destination folder and returns its path.</summary>
    public string Save(StitchResult result, string firstPart)
    {
        // From "pic0003.tif" this gives "pic0003-stitched.tif", then "pic0003-stitched-2.tif" and
        // so on.
        string name = Path.GetFileNameWithoutExtension(firstPart) + "-stitched";
        string extension = _format.Extension;

        // The name can be taken between choosing it and writing it, so find one that is free and let
        // the file system — a no-replace move — be the authority.
        for (int n = 1;; n++)
        {
            string stem = n == 1 ? name : $"{name}-{n}";
            string candidate = Path.Combine(Folder, stem + extension);
            // Skips names already taken without writing anything. The move below still decides.
            if (File.Exists(candidate))
                continue;

            // A unique temporary name for each attempt, in the same folder as the target.
            string temp = Path.Combine(Folder, $"{stem}.{Guid.NewGuid():N}.writing");
            try
            {
                Write(result, temp);
                // When the name was taken meanwhile, the loop goes on with the next n. Any other
                // IOException propagates.
                try { File.Move(temp, candidate); return candidate; }
                catch (IOException) when (File.Exists(candidate)) { }
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }

    private void Write(StitchResult result, string path)
    {
        // The PDF branch ignores Covered, so only image files get a transparent background.
        if (_format.Format == FileFormat.Pdf)
        {
            // CreateNew throws if the temporary file already exists, which is never overwritten.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            PicturePdf.Write(result.Sheet, stream, _format.Pdf == PdfCompression.Jpg ? _format.JpgQuality : null, _producer, DateTime.Now);
            return;
        }

        var output = new OutputFile(
            _format.Format switch { FileFormat.Png => OutputFormat.Png, FileFormat.Jpg => OutputFormat.Jpeg, _ => OutputFormat.Tiff },
            _format.BlackWhite,
            _format.Grey,
            _format.Colour,
            _format.JpgQuality);

        // When the sheet records which of its pixels a part covered, the rest is written transparent.
        if (result.Covered is { } covered)
            PictureFile.WriteTransparent(result.Sheet, covered, path, output);
        else
            PictureFile.Write(result.Sheet, path, output);
    }
}
