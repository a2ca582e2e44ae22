/*
 * Snapshots each page's width, height and fold-out type into PageState records, and writes them
 * back onto a file's live page models. The existing page models are reused where they exist.
 */
using rallezo.Services.FileNaming.Models;

namespace rallezo.Context.History;

public sealed record PageState(double Width, double Height, FoldOutPageType FoldOutPageType);

// Captures and restores the sizes and fold-out types of a file's pages.
public static class FilePages
{
    public static IReadOnlyList<PageState> Of(IFile file) =>
        file.PageModels.Select(p => new PageState(p.Width, p.Height, p.FoldOutPageType)).ToList();

    // Removes the pages left over first, then sets the pages one by one,
    // adding new ones where the list is too short.
    public static void Restore(IFile file, IReadOnlyList<PageState> pages)
    {
        var live = file.PageModels;
        while (live.Count > pages.Count) live.RemoveAt(live.Count - 1);
        for (var i = 0; i < pages.Count; i++)
        {
            // Trimming already keeps live.Count at or below pages.Count, so at most one page is
            // added per step.
            if (i == live.Count) live.Add(new PageModel());
            var page = live[i];
            page.Width = pages[i].Width;
            page.Height = pages[i].Height;
            page.FoldOutPageType = pages[i].FoldOutPageType;
            // Both counters are bumped on every restored page, even one whose values did not
            // change.
            page.FoldOutVersion++;
            page.Version++;
        }
    }
}
