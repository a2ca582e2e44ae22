/*
 * Spread that holds one page and is never the last spread. TakePagesFrom copies the page only from
 * a spread of exactly the same runtime type. For any other spread it returns false and leaves this
 * one unchanged.
 */
using System.Collections.Generic;
using ReactiveUI;

namespace rallezo.ViewModels.Pagination.PageSpreads;

public class SinglePageSpread : ReactiveObject, IPageSpread
{
    private PageThumbnailViewModelWithOverlays _page;

    public SinglePageSpread(PageThumbnailViewModelWithOverlays page)
    {
        _page = page;
    }
    
    public PageThumbnailViewModelWithOverlays Page
    {
        get => _page;
        set => this.RaiseAndSetIfChanged(ref _page, value);
    }

    public IReadOnlyList<PageThumbnailViewModelWithOverlays> Pages => [Page];
    
    public bool IsLastSpread => false;
    
    public bool TakePagesFrom(IPageSpread spread)
    {
        if (spread.GetType() != GetType()) return false;
        Page = ((SinglePageSpread)spread).Page;
        return true;
    }
}
