namespace ArchiveTools.Shared.Processing;
/// <summary>
/// Resolves a scope to the item indices it covers. The current item is clamped to the items
/// that exist, and selections are limited to existing items and sorted.
/// </summary>
public static class ItemScope
{
    public static IReadOnlyList<int> Resolve(ScopeKind kind, int current, IReadOnlyList<int> selected, int count)
    {
        if (count <= 0) return [];
        current = Math.Clamp(current, 0, count - 1);
        // Duplicates in the selection are kept.
        var chosen = selected.Where(i => i >= 0 && i < count).Order().ToList();
        return kind switch
        {
            ScopeKind.AllItems => [.. Enumerable.Range(0, count)],
            ScopeKind.ThisItemAndFollowing => [.. Enumerable.Range(current, count - current)],
            ScopeKind.ThisItemAndFollowingEveryOther => Stepped(current, count),
            ScopeKind.EveryOtherItem => Stepped(current % 2, count),
            ScopeKind.SelectedItems => chosen,
            ScopeKind.EveryOtherSelectedItem => chosen.Where((_, i) => i % 2 == 0).ToList(),
            _ => [current],
        };
    }

    private static List<int> Stepped(int from, int count)
    {
        var list = new List<int>();
        for (int i = from; i < count; i += 2) list.Add(i);
        return list;
    }
}
