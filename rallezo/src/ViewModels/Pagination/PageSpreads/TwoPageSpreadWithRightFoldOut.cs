/*
 * Two-page spread with an extra fold-out on its right; Pages lists the left and right pages, then
 * the fold-out.
 */
using System.Collections.Generic;
using ReactiveUI;

namespace rallezo.ViewModels.Pagination.PageSpreads;

public class TwoPageSpreadWithRightFoldOut(PageThumbnailViewModelWithOverlays leftPage, PageThumbnailViewModelWithOverlays rightPage, PageThumbnailViewModelWithOverlays rightFoldOutPage) : TwoPageSpread(leftPage, rightPage)
{
    /// <summary>
    /// Captured from the primary constructor so that changes go through RaiseAndSetIfChanged.
    /// </summary>
    private PageThumbnailViewModelWithOverlays _rightFoldOutPage = rightFoldOutPage;

    public PageThumbnailViewModelWithOverlays RightFoldOutPage
    {
        get => _rightFoldOutPage;
        set => this.RaiseAndSetIfChanged(ref _rightFoldOutPage, value);
    }
    
    public override IReadOnlyList<PageThumbnailViewModelWithOverlays> Pages => [LeftPage, RightPage, RightFoldOutPage];
    
    /// <summary>
    /// The base copies the centre pages and IsLastSpread first; the exact-type check in
    /// TakePagesFrom guarantees the cast.
    /// </summary>
    protected override void TakeFrom(TwoPageSpread spread)
    {
        base.TakeFrom(spread);
        var other = (TwoPageSpreadWithRightFoldOut)spread;
        RightFoldOutPage = other.RightFoldOutPage;
    }
}
