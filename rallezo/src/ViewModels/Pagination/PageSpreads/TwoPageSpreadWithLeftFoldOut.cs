/*
 * Two-page spread with an extra fold-out on its left; Pages lists the fold-out first, then the
 * left and right pages.
 */
using System.Collections.Generic;
using ReactiveUI;

namespace rallezo.ViewModels.Pagination.PageSpreads;

public class TwoPageSpreadWithLeftFoldOut(PageThumbnailViewModelWithOverlays leftPage, PageThumbnailViewModelWithOverlays rightPage, PageThumbnailViewModelWithOverlays leftFoldOutPage) : TwoPageSpread(leftPage, rightPage)
{
    private PageThumbnailViewModelWithOverlays _leftFoldOutPage = leftFoldOutPage;

    public PageThumbnailViewModelWithOverlays LeftFoldOutPage
    {
        get => _leftFoldOutPage;
        set => this.RaiseAndSetIfChanged(ref _leftFoldOutPage, value);
    }
    
    public override IReadOnlyList<PageThumbnailViewModelWithOverlays> Pages => [LeftFoldOutPage, LeftPage, RightPage];
    
    /// <summary>
    /// Copies the centre pages and IsLastSpread through the base, then the fold-out. The cast holds
    /// because only an identical type reaches here.
    /// </summary>
    protected override void TakeFrom(TwoPageSpread spread)
    {
        base.TakeFrom(spread);
        var other = (TwoPageSpreadWithLeftFoldOut)spread;
        LeftFoldOutPage = other.LeftFoldOutPage;
    }
}
