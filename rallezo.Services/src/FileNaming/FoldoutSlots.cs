/*
 * Edits a per-page array of foldout sides, where index 0 is the first page, and always works on a
 * copy rather than the caller's list. The operations are insertion, removal and a tolerant load
 * from foldout models. Only insertion is checked against FoldoutLayout's physical rules, and it
 * returns null on failure. The array length always stays equal to the page count, so insertion
 * drops the last slot and removal fills the end with None.
 */
using rallezo.Services.FileNaming.Models;

namespace rallezo.Services.FileNaming;

/// <summary>
/// Stateless operations on a file's page-type sequence (index = FilePages position).
/// </summary>
public static class FoldoutSlots
{
    /// <summary>Inserts <paramref name="side" /> at <paramref name="pageIndex" />: everything
    /// from the slot on shifts back by one to make room, and the last page's type drops off
    /// the end. Returns <see langword="null" /> when the result is physically invalid, leaving
    /// the caller's list untouched.
    /// </summary>
    /// <param name="pageTypes">The page-type of each page in order.</param>
    /// <param name="pageIndex">The page to insert at.</param>
    /// <param name="side">The foldout side to insert.</param>
    public static FoldOutPageType[]? TryAdd(
            IReadOnlyList<FoldOutPageType> pageTypes,
            int pageIndex,
            FoldOutPageType side)
    {
        // The index must address an existing page, and only Left or Right may be inserted.
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(pageIndex, pageTypes.Count);
        if (side == FoldOutPageType.None)
            throw new ArgumentException("A foldout is left or right.", nameof(side));

        // The copy is shifted from the end backwards so that each slot is read before it is
        // overwritten. For example, inserting Right at 1 into [None, Right, Left, None] gives
        // [None, Right, Right, Left]. That result holds a three-page run and a left-side last
        // page, so null is returned.
        var result = pageTypes.ToArray();
        for (var i = result.Length - 1; i > pageIndex; i--)
            result[i] = result[i - 1];
        result[pageIndex] = side;

        return FoldoutLayout.IsValid(result) ? result : null;
    }

    /// <summary><paramref name="pageIndex" /> + 1 for a fold-out opened at
    /// <paramref name="pageIndex" /> to the right, or <see langword="null" /> when
    /// <paramref name="pageIndex" /> is negative or no page follows it in the PDF.
    /// </summary>
    /// <param name="pageIndex">The 0-based index of the page the fold-out opens at.</param>
    /// <param name="pageCount">The number of pages in the PDF.</param>
    public static int? RightFoldoutPageFor(int pageIndex, int pageCount) =>
            pageIndex < 0 || pageIndex + 1 >= pageCount ? null : pageIndex + 1;

    /// <summary>In-place interpretation of <paramref name="foldOutsBefore" /> as page types in
    /// file order, discarding fold-outs that addressed pages out of range or a page already
    /// typed, and untyping a left-side last page - the tolerant reading used to load an old
    /// layout.
    /// </summary>
    /// <param name="foldOutsBefore">The legacy foldout models.</param>
    /// <param name="pageCount">The number of pages in the PDF.</param>
    public static FoldOutPageType[] InPlace(
            IEnumerable<FoldOutPageModel> foldOutsBefore,
            int pageCount)
    {
        // A fresh array starts as all None. The first model that gives a page a side wins, and
        // later models for that page are skipped.
        var result = new FoldOutPageType[pageCount];
        foreach (var f in foldOutsBefore)
        {
            if (f.PageIndex >= 0
                    && f.PageIndex < pageCount
                    && result[f.PageIndex] == FoldOutPageType.None)
            {
                result[f.PageIndex] = f.PageType;
            }
        }

        // Only a Left on the last page is cleared, and other invalid patterns are kept as read.
        // The count check avoids indexing an empty array.
        if (pageCount > 0 && result[^1] == FoldOutPageType.Left)
            result[^1] = FoldOutPageType.None;

        return result;
    }

    /// <summary>Removes one or more fold-out pages, shifting the following pages forward and
    /// leaving the last page untyped. Pages outside the sequence or already untyped are
    /// ignored.
    /// </summary>
    /// <param name="pageTypes">The page-type of each page in order.</param>
    /// <param name="pageIndices">The pages to remove.</param>
    public static FoldOutPageType[] Remove(
            IReadOnlyList<FoldOutPageType> pageTypes,
            IEnumerable<int> pageIndices)
    {
        var result = pageTypes.ToArray();
        // Indices are removed highest first, so the shift for one removal does not move a page
        // that is still to be removed. Distinct prevents a double removal. For example, removing 1
        // and 2 from [None, Right, Left, None] handles 2 and then 1, leaving all None.
        foreach (var pageIndex in pageIndices.Distinct().OrderDescending())
        {
            if (pageIndex >= 0 && pageIndex < result.Length
                && result[pageIndex] != FoldOutPageType.None)
            {
                for (var i = pageIndex; i < result.Length - 1; i++)
                    result[i] = result[i + 1];
                result[^1] = FoldOutPageType.None;
            }
        }

        return result;
    }
}
