/*
 * Left and right page pair that can take over another spread's pages in place. Both fold-out
 * observables are true exactly while IsLastSpread is false. TakePagesFrom accepts only the exact
 * same runtime type, so the casts in derived TakeFrom overrides cannot fail. Each override calls
 * base first to copy both pages and IsLastSpread.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using ReactiveUI;

namespace rallezo.ViewModels.Pagination.PageSpreads;

public class TwoPageSpread : ReactiveObject, IPageSpread
{

    private PageThumbnailViewModelWithOverlays _leftPage;
    private PageThumbnailViewModelWithOverlays _rightPage;

    private bool _isLastSpread;


    public TwoPageSpread(PageThumbnailViewModelWithOverlays leftPage, PageThumbnailViewModelWithOverlays rightPage)
    {
        _leftPage = leftPage;
        _rightPage = rightPage;

        CanAddLeftFoldOutObservable = this.WhenAnyValue(vm => vm.IsLastSpread).Select(p => !p);
        CanAddRightFoldOutObservable = this.WhenAnyValue(vm => vm.IsLastSpread).Select(p => !p);
    }

    public IObservable<bool> CanAddLeftFoldOutObservable { get; }
    public PageThumbnailViewModelWithOverlays LeftPage
    {
        get => _leftPage;
        set => this.RaiseAndSetIfChanged(ref _leftPage, value);
    }

    public PageThumbnailViewModelWithOverlays RightPage
    {
        get => _rightPage;
        set => this.RaiseAndSetIfChanged(ref _rightPage, value);
    }

    public IObservable<bool> CanAddRightFoldOutObservable { get; }

    /// <summary>
    /// Pages run left to right; derived spreads override this to add fold-outs at the outer edges.
    /// </summary>
    public virtual IReadOnlyList<PageThumbnailViewModelWithOverlays> Pages => [LeftPage, RightPage];
    
    /// <summary>
    /// Returns false for a spread of any other type, including a base or derived one, and copies
    /// nothing.
    /// </summary>
    public bool TakePagesFrom(IPageSpread spread)
    {
        if (spread.GetType() != GetType()) return false;
        TakeFrom((TwoPageSpread)spread);
        return true;
    }

    protected virtual void TakeFrom(TwoPageSpread spread)
    {
        LeftPage = spread.LeftPage;
        RightPage = spread.RightPage;
        IsLastSpread = spread.IsLastSpread;
    }

    public bool IsLastSpread
    {
        get => _isLastSpread;
        set => this.RaiseAndSetIfChanged(ref _isLastSpread, value);
    }
}
