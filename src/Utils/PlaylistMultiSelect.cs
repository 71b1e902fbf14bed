namespace SelsaRa.App.Utils;

/// <summary>
/// Pure math for playlist multi-select, kept out of the view-model so the
/// rules are testable without Avalonia. Everything works on object references:
/// items are compared by identity, never by value.
/// </summary>
public static class PlaylistMultiSelect
{
    /// <summary>
    /// The anchor, the clicked item and every neighbour between them. Not
    /// clipped by <paramref name="isSound" /> while the range is formed;
    /// non-matching items are dropped only afterwards. Falls back to just the
    /// clicked item when either one isn't here.
    /// </summary>
    public static IReadOnlyList<T> Range<T>(IReadOnlyList<T> siblings, T anchor, T clicked,
        Func<T, bool> isSound) where T : class
    {
        // Identity lookup: two equal-valued sounds at different places are different items, so the
        // range runs from this exact anchor instance.
        var anchorIndex = IndexOf(siblings, anchor);
        var clickedIndex = IndexOf(siblings, clicked);
        // A stale anchor, for example one removed since the last click, degrades to a plain click
        // rather than an empty selection.
        if (anchorIndex < 0 || clickedIndex < 0) return [clicked];

        var from = Math.Min(anchorIndex, clickedIndex);
        var to = Math.Max(anchorIndex, clickedIndex);
        // Inclusive span, so anchor 5 and clicked 2 give indices 2..5, four items, before
        // non-sounds such as folders are dropped.
        return Enumerable.Range(from, to - from + 1).Select(i => siblings[i]).Where(isSound).ToList();
    }

    /// <summary>
    /// The selected items as the list sees them, in sibling order.
    /// </summary>
    public static IReadOnlyList<T> InSiblingOrder<T>(IReadOnlyList<T> siblings,
        IEnumerable<T> selected) where T : class
    {
        // Reference set, so duplicates in the selection collapse and value-equal items elsewhere
        // in the list are not picked.
        var set = selected.ToHashSet(ReferenceEqualityComparer.Instance);
        return siblings.Where(set.Contains).ToList();
    }

    /// <summary>
    /// Where a drop lands, as an index into the destination. Dropping on a
    /// folder or the root means the end.
    /// </summary>
    public static int InsertIndex(bool dropOnFolderOrRoot, int destinationCount,
        int targetIndex, int alreadyMoved) =>
        dropOnFolderOrRoot ? destinationCount : targetIndex + alreadyMoved;

    private static int IndexOf<T>(IReadOnlyList<T> siblings, T item) where T : class
    {
        for (var i = 0; i < siblings.Count; i++)
            if (ReferenceEquals(siblings[i], item))
                return i;
        return -1;
    }
}
