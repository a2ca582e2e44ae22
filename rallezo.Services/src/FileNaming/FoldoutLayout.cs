/*
 * Builds a map from page number to foldout side for a file and checks whether such a map can be
 * folded physically. GetFoldouts merges explicit models with the older list of foldout page
 * numbers. Both IsValid overloads end in the dictionary check, which uses GetRuns to split typed
 * pages into runs of consecutive numbers and then tests each run.
 */
using rallezo.Services.FileNaming.Models;

namespace rallezo.Services.FileNaming;

/// <summary>
/// Page-type layout of a file's foldouts and their physical validity.
/// </summary>
public static class FoldoutLayout
{
    /// <summary>Derives display page numbers (1-based) and their foldout type (left/right)
    /// from the file's foldout models. Falls back to the legacy "`Foldout`-page is right-side,
    /// at <see cref="IFile.FoldoutPages" />" layout rule for any
    /// <see cref="IFile.FoldoutPages" /> entry no model covers.
    /// </summary>
    /// <param name="file">The file to get the foldouts of.</param>
    public static IReadOnlyDictionary<int, FoldOutPageType> GetFoldouts(IFile file) =>
        GetFoldouts(file.FoldOutPageModels, file.FoldoutPages);

    /// <summary>Derives display page numbers (1-based) and their foldout type (left/right),
    /// falling back to the legacy "`Foldout`-page is right-side" layout rule
    /// (<see cref="IFile.FoldoutPages" />) for any listed page no model covers; a listed page
    /// directly after a right-side page becomes left-side.
    /// </summary>
    /// <param name="foldOutPageModels">The foldout page models.</param>
    /// <param name="foldoutPageNumbers">The 1-based foldout page numbers (<see
    /// cref="IFile.FoldoutPages" />), used as the legacy fallback.</param>
    public static IReadOnlyDictionary<int, FoldOutPageType> GetFoldouts(
            IEnumerable<FoldOutPageModel> foldOutPageModels, IEnumerable<int> foldoutPageNumbers)
    {
        // Models are keyed by 1-based page number and None models are dropped. When several models
        // hit the same page, the first one's type wins.
        var foldouts = foldOutPageModels
            .Where(f => f.PageType != FoldOutPageType.None)
            .GroupBy(f => f.PageIndex + 1)
            .ToDictionary(g => g.Key, g => g.First().PageType);

        // Listed numbers are visited in ascending order, so a side just assigned is already in the
        // map when the next number is handled. For example, pages 4, 5 and 6 with no models become
        // Right, Left, Right. A model's type is never overwritten.
        foreach (var number in foldoutPageNumbers.Distinct().Order())
            if (!foldouts.ContainsKey(number))
                foldouts[number] = foldouts.TryGetValue(number - 1, out var prev)
                        && prev == FoldOutPageType.Right ? FoldOutPageType.Left : FoldOutPageType.Right;

        return foldouts;
    }

    /// <summary>Whether a foldout layout is physically translatable - valid only as runs of
    /// consecutive pages that are at most a "right-side leaf, then left-side leaf" pair.
    /// Inverted pairs (left-side first), runs of more than two leaves, a right-side first page
    /// and (when <paramref name="pageCount" /> is given) a left-side last page are all invalid.
    /// </summary>
    /// <param name="foldouts">The foldout type per page.</param>
    /// <param name="pageCount">The number of pages, if known.</param>
    public static bool IsValid(
            IReadOnlyDictionary<int, FoldOutPageType> foldouts,
            int? pageCount = null)
    {
        // The first page cannot be a right-side leaf.
        if (foldouts.TryGetValue(1, out var first) && first == FoldOutPageType.Right)
            return false;

        // The last page cannot be a left-side leaf.
        if (pageCount is { } count
            && foldouts.TryGetValue(count, out var last)
            && last == FoldOutPageType.Left)
            return false;

        // A single typed page of either side passes. Pages 3 Right and 4 Left pass, while 3 Left
        // and 4 Right fail.
        foreach (var run in GetRuns(foldouts))
        {
            if (run.Count > 2) return false;
            if (run.Count == 2 && (run[0] != FoldOutPageType.Right || run[1] != FoldOutPageType.Left))
                return false;
        }
        return true;
    }

    /// <summary>Physical validity of a page-type sequence from position 1 - what is
    /// stored/submitted: untyped slots (<see cref="FoldOutPageType.None" />) are left out,
    /// so runs break at them.
    /// </summary>
    /// <param name="pageTypes">The page-type of each page in order.</param>
    public static bool IsValid(IEnumerable<FoldOutPageType> pageTypes)
    {
        // The sequence is materialised once so that its length can serve as the page count for the
        // last-page check.
        var list = pageTypes.ToList();
        // Positions become 1-based page numbers and None entries are dropped, so [None, Right,
        // Left, None] yields {2: Right, 3: Left} with a page count of 4.
        var foldouts = list
            .Select((type, index) => (type, index: index + 1))
            .Where(p => p.type != FoldOutPageType.None)
            .ToDictionary(p => p.index, p => p.type);
        return IsValid(foldouts, list.Count);
    }

    private static IEnumerable<List<FoldOutPageType>> GetRuns(
            IReadOnlyDictionary<int, FoldOutPageType> foldouts)
    {
        var run = new List<FoldOutPageType>();
        var previousPageNumber = int.MinValue;
        foreach (var (pageNumber, type) in foldouts.OrderBy(f => f.Key))
        {
            // A gap in page numbers closes the current run. The Count guard keeps the first entry
            // from yielding an empty run.
            if (pageNumber != previousPageNumber + 1 && run.Count > 0)
            {
                yield return run;
                run = new List<FoldOutPageType>();
            }
            run.Add(type);
            previousPageNumber = pageNumber;
        }

        // No gap follows the final run to close it, so it is yielded here.
        if (run.Count > 0)
            yield return run;
    }
}
