/*
 * The selection rule behind PageSelectionBehavior. A plain click selects one page, a toggle click
 * flips one page, and a range click selects every page from the anchor to the clicked one. The
 * anchor is the page of the last plain or toggle click, kept by reference so that it survives the
 * page list being rebuilt.
 */
using rallezo.Services.FileNaming.Models;

namespace rallezo.Behaviors;

public sealed class PageSelection
{
    private PageModel? _anchor;

    /// <summary>
    /// A range click without <paramref name="each"/> replaces the selection with the range; with it,
    /// the range is added to what is selected. An anchor no longer in the list counts as the
    /// clicked page.
    /// </summary>
    public void Click(IReadOnlyList<PageModel> pages, int index, bool range, bool each)
    {
        if (index < 0 || index >= pages.Count) return;

        if (range)
        {
            int anchor = _anchor is null ? -1 : pages.ToList().FindIndex(p => ReferenceEquals(p, _anchor));
            if (anchor < 0)
            {
                anchor = index;
                _anchor = pages[index];
            }

            int first = Math.Min(anchor, index), last = Math.Max(anchor, index);
            for (int i = 0; i < pages.Count; i++)
            {
                if (i >= first && i <= last) pages[i].IsSelected = true;
                else if (!each) pages[i].IsSelected = false;
            }
            return;
        }

        _anchor = pages[index];

        if (each)
        {
            pages[index].IsSelected = !pages[index].IsSelected;
            return;
        }

        for (int i = 0; i < pages.Count; i++)
            pages[i].IsSelected = i == index;
    }

    public void Clear(IReadOnlyList<PageModel> pages)
    {
        foreach (var page in pages) page.IsSelected = false;
        _anchor = null;
    }
}
