namespace ArchiveTools.Shared.Processing;

using ArchiveTools.Shared.Processing.Imaging;

/// <summary>
/// How one locked colour is reduced: the steps it may take and whether it is
/// dithered with its neighbours.
/// </summary>
public readonly record struct ColourLock(int Colours, bool Dither);

/// <summary>
/// Per-colour locks: a locked colour keeps its own steps and its own dither,
/// whatever the reduction itself is set to.
/// </summary>
public static class ColourLocks
{
    /// <summary>
    /// The lock at <paramref name="index"/>; where there is none, the reduction's own
    /// steps and dither.
    /// </summary>
    public static ColourLock At(IReadOnlyList<ColourLock>? lockedAt, int index, int colours, bool dither)
        => lockedAt is { } all && index >= 0 && index < all.Count
            ? all[index] : new(ColourSettings.PowerOfTwo(colours), dither);

    /// <summary>
    /// The locks in step with <paramref name="locked"/>; the book's own reduction
    /// where none were kept, <c>null</c> where there are no colours at all.
    /// </summary>
    public static List<ColourLock>? All(IReadOnlyList<Bgr>? locked, IReadOnlyList<ColourLock>? lockedAt,
        int colours, bool dither)
        => locked is { Count: > 0 }
            ? Enumerable.Range(0, locked.Count).Select(i => At(lockedAt, i, colours, dither)).ToList()
            : null;

    /// <summary>
    /// <paramref name="lockedAt"/> with <paramref name="colour"/> put in or taken out,
    /// stepped the same; the locks are <c>null</c> where nothing is left locked.
    /// </summary>
    public static (List<Bgr>? Locked, List<ColourLock>? LockedAt, bool Added) Toggle(
        IReadOnlyList<Bgr>? locked, IReadOnlyList<ColourLock>? lockedAt, Bgr colour, int colours, bool dither)
    {
        // Copies are taken, so the caller's lists are never changed.
        var colours_ = locked is null ? [] : locked.ToList();
        // All yields one lock per locked colour, so the two lists match index for index.
        var steps = All(locked, lockedAt, colours, dither) ?? [];
        bool added = !colours_.Contains(colour);
        if (added)
        {
            colours_.Add(colour);
            // A newly locked colour starts with the reduction's own steps, rounded to a power of
            // two.
            steps.Add(new(ColourSettings.PowerOfTwo(colours), dither));
        }
        else
        {
            // The index must be read before the colour is removed, or the locks would fall out of
            // step.
            steps.RemoveAt(colours_.IndexOf(colour));
            colours_.Remove(colour);
        }
        // Both lists become null together once the last colour is removed.
        return colours_.Count > 0 ? (colours_, steps, added) : (null, null, added);
    }
}
