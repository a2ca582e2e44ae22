/*
 * Two-page spread with a fold-out on each side; Pages lists all four from left to right, with the
 * fold-outs outermost.
 */
using System.Collections.Generic;
using ReactiveUI;

namespace rallezo.ViewModels.Pagination.PageSpreads;

public class TwoPageSpreadWithBothFoldOuts(
    PageThumbnailViewModelWithOverlays leftPage,
    PageThumbnailViewModelWithOverlays rightPage,
    PageThumbnailViewModelWithOverlays leftFoldOutPage,
    PageThumbnailViewModelWithOverlays rightFoldOutPage)
    : TwoPageSpread(leftPage, rightPage)
{
    /// <summary>
    /// Primary constructor arguments are captured into backing fields so the setters can raise
    /// change notifications.
    /// </summary>
    private PageThumbnailViewModelWithOverlays _leftFoldOutPage = leftFoldOutPage;

    public PageThumbnailViewModelWithOverlays LeftFoldOutPage
    {
        get => _leftFoldOutPage;
        set => this.RaiseAndSetIfChanged(ref _leftFoldOutPage, value);
    }

    private PageThumbnailViewModelWithOverlays _rightFoldOutPage = rightFoldOutPage;

    public PageThumbnailViewModelWithOverlays RightFoldOutPage
    {
        get => _rightFoldOutPage;
        set => this.RaiseAndSetIfChanged(ref _rightFoldOutPage, value);
    }

    public override IReadOnlyList<PageThumbnailViewModelWithOverlays> Pages => [LeftFoldOutPage, LeftPage, RightPage, RightFoldOutPage];
    
    /// <summary>
    /// The base copies the centre pages and IsLastSpread, and this adds both fold-outs.
    /// TakePagesFrom has already matched the exact type, so the cast holds.
    /// </summary>
    protected override void TakeFrom(TwoPageSpread spread)
    {
        base.TakeFrom(spread);
        var other = (TwoPageSpreadWithBothFoldOuts)spread;
        LeftFoldOutPage = other.LeftFoldOutPage;
        RightFoldOutPage = other.RightFoldOutPage;
    }
}
