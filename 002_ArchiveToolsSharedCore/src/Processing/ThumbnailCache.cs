using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Processing.Imaging;
using Serilog;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace ArchiveTools.Shared.Processing;

/// <summary>
/// The disk copies of what the surfaces show: small PNGs, named by content.
/// </summary>
/// <remarks>
/// Makes them on first ask and keeps them between runs; asked with the same file, size, last change and kind, the same
/// one comes back.
/// </remarks>
public static class ThumbnailCache
{
    /// <summary>The side of a copy, before view zoom.</summary>
    public static int Size { get; set; } = 240;

    /// <summary>What makes one area's copies different from another's; appended to the size so two kinds of copy of one file get two files rather than one another's.</summary>
    public static string Kind { get; set; } = "";

    /// <summary>Where copies go; the cache folder in the program's application data. A test points it at a folder made for the test.</summary>
    public static Func<string, string> DirectoryFor { get; set; } = _ => Path.Combine(AppPaths.CacheDirectory, "thumbs");

    /// <summary>Draws one copy to a stream; a test may replace it so that no picture file is read.</summary>
    public static Action<string, int, Stream> Make { get; set; } = (imagePath, size, png) =>
    {
        Raster image = PictureFile.Read(imagePath);
        image.ShrinkToFit(size);
        PictureFile.Write(png, image, new OutputFile(OutputFormat.Png, TiffCompression.Deflate, TiffCompression.Deflate, TiffCompression.Deflate, JpegQuality: 90, KeepsColour: true));
    };

    /// <summary>
    /// One lock object per copy path, so that different copies can be made at the same time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Making = new();

    /// <summary>
    /// The disk copy's name from the image's path, its modified date, the size and the kind, hashed together.
    /// </summary>
    public static string PathFor(string imagePath)
    {
        // A missing file still gets a name, built with time 0. Any later write changes the time
        // and so the name.
        long modified = File.Exists(imagePath) ? File.GetLastWriteTimeUtc(imagePath).Ticks : 0L;
        // The full path is lowercased, so relative or differently cased spellings of one file
        // share one copy. An empty Kind adds no separator.
        string source = $"{Path.GetFullPath(imagePath).ToLowerInvariant()}|{modified}|{Size}" + (Kind.Length == 0 ? "" : "|" + Kind);
        // Keeps the first 32 hex digits, which is 128 bits of the hash.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).Substring(0, 32);
        return Path.Combine(DirectoryFor(imagePath), key + ".png");
    }

    public static bool IsCached(string imagePath) =>
        File.Exists(PathFor(imagePath));

    /// <summary>
    /// The same copy for the same image, always: made only when not yet on disk; otherwise kept.
    /// </summary>
    public static string GetOrCreate(string imagePath)
    {
        string path = PathFor(imagePath);
        // Copies already on disk are returned without taking any lock.
        if (File.Exists(path))
            return path;
        // One lock per file, so one copy is not made twice at once.
        lock (Making.GetOrAdd(path, _ => new object()))
            return Made(imagePath, path);
    }

    private static string Made(string imagePath, string path)
    {
        // Checked again under the lock, because a thread that held it may have written the copy
        // meanwhile.
        if (File.Exists(path))
            return path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Each thread writes to its own temporary name, and only a finished file is moved into
        // place.
        string part = path + "." + Environment.CurrentManagedThreadId + ".tmp";
        try
        {
            using FileStream part1 = File.Create(part);
            // The stream is closed when this block ends, before the move below.
            Make(imagePath, Size, part1);
        }
        catch
        {
            // The original cannot be used; the half-written copy goes.
            File.Delete(part);
            throw;
        }
        try
        {
            File.Move(part, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Already there, written by another at the same time; either will do.
            File.Delete(part);
        }
        return path;
    }

    /// <summary>
    /// Makes the copies of many images at once, within what the machine's memory allows; reports each as it is done,
    /// with an empty path where none could be made.
    /// </summary>
    public static async Task BuildAsync(IReadOnlyList<string> imagePaths, int maxConcurrent, IProgress<(string ImagePath, string ThumbnailPath, int Done, int Total)>? progress, CancellationToken token)
    {
        MemoryGate gate = MemoryGate.ForThisMachine(maxConcurrent, false);
        int done = 0;
        ParallelOptions options = new()
        {
            MaxDegreeOfParallelism = maxConcurrent > 0 ? maxConcurrent : Math.Max(2, Environment.ProcessorCount),
            CancellationToken = token
        };
        await Parallel.ForEachAsync(imagePaths, options, async (imagePath, inner) =>
        {
            try
            {
                string thumbnail;
                // A copy that is already made reads no picture, so it skips the memory gate.
                if (IsCached(imagePath))
                {
                    thumbnail = GetOrCreate(imagePath);
                }
                else
                {
                    using (await gate.EnterAsync(MemoryGate.CostOf(imagePath), inner))
                        thumbnail = GetOrCreate(imagePath);
                }
                // Done is incremented atomically, because the callbacks run at the same time. It
                // counts failures as well, so it ends at Total.
                progress?.Report((imagePath, thumbnail, Interlocked.Increment(ref done), imagePaths.Count));
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "No thumbnail for {Path}", imagePath);
                // An empty path marks the failure. The other images still go on.
                progress?.Report((imagePath, "", Interlocked.Increment(ref done), imagePaths.Count));
            }
        });
    }
}
