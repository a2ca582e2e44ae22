/*
 * Spread of a left and a right page thumbnail, each exposed as a change-notifying property. Both
 * fold-out observables emit true while IsLastSpread is false, and they emit again on every change
 * of it.
 */
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace rallezo.ViewModels.Pagination.PageSpreads;

public partial class TwoPageSpread : ReactiveObject, IPageSpread {
    [Reactive] private PageThumbnailViewModelWithOverlays _leftPage;
    [Reactive] private PageThumbnailViewModelWithOverlays _rightPage;
    [Reactive] private bool _isLastSpread;

    public TwoPageSpread(
        PageThumbnailViewModelWithOverlays leftPage,
        PageThumbnailViewModelWithOverlays rightPage
    ) {
        _leftPage = leftPage;
        _rightPage = rightPage;

        // WhenAnyValue emits the current value on subscription, so subscribers get an answer at
        // once, before any change.
        CanAddLeftFoldOutObservable = this.WhenAnyValue(vm => vm.IsLastSpread)
            .Select(p => !p);

        CanAddRightFoldOutObservable = this.WhenAnyValue(vm => vm.IsLastSpread)
            .Select(p => !p);
    }

    public IObservable<bool> CanAddLeftFoldOutObservable { get; }

    public IObservable<bool> CanAddRightFoldOutObservable { get; }
}
