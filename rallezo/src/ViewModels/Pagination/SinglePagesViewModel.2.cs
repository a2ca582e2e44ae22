/*
 * Shows the pages of the selected file as thumbnail view models and derives the selection state
 * for moving pages and for select-all. When SelectedFile changes, its PageModels collection is
 * transformed into thumbnails that start rendering as they are created. Switch drops the previous
 * file's pipeline, so its thumbnails are disposed by DisposeMany. The bound Pages list then feeds
 * three further pipelines: whether the selection can move forward, whether it can move backward,
 * and whether every page is checked.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Services.FileNaming.Models;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace rallezo.ViewModels.Pagination;

public partial class SinglePagesViewModel : ReactiveObject, IPagesViewModel, IDisposable {
    /// <summary>
    /// Holds the file-to-pages subscription. Dispose releases it along with the current thumbnails.
    /// </summary>
    private readonly CompositeDisposable _disposables = new();
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// The later pipelines in the constructor read Pages, so the Bind call that assigns this field
    /// must stay ahead of them.
    /// </summary>
    private ReadOnlyObservableCollection<PageThumbnailViewModelWithOverlays>
        _pages = default!;
    
    [Reactive]
    private IFile? _selectedFile;
    
    private ObservableAsPropertyHelper<bool> _allPagesChecked;

    public SinglePagesViewModel(IServiceProvider serviceProvider) {
        _serviceProvider = serviceProvider;
        
        this.WhenAnyValue(vm => vm.SelectedFile)
            .Where(file => file is not null)
            .DistinctUntilChanged()
            .Select(file => ((ObservableCollection<PageModel>)file!.PageModels).ToObservableChangeSet()
                .AutoRefresh(page => page.Version)
                .Transform((pm, index) => {
                    // The index is the page's position at the moment of transformation. The
                    // subscription below keeps PageIndex current after that.
                    var pageModelWithIndex = new PageModelWithIndex(pm, index);
                    var pageViewModel = ActivatorUtilities.CreateInstance<PageThumbnailViewModelWithOverlays>(serviceProvider, file!, pageModelWithIndex);
                    pageViewModel.StartImageRender();
                    return pageViewModel;
                }, true)
                .DisposeMany()
            )
            .Switch()
            .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
            .Bind(out _pages)
            .Subscribe(changeSet => {
                // Indices are rewritten after every change set because Transform fixes an index
                // only when an item is created. For example, after removing page 0 of three, the
                // remaining thumbnails are renumbered to 0 and 1.
                for (var i = 0; i < _pages.Count; i++) {
                    _pages[i].PageIndex = i;
                }
            })
            .DisposeWith(_disposables);
        
        CanMovePagesForward = this.Pages.ToObservableChangeSet()
            .AutoRefresh(page => page.PageModel.IsSelected)
            .AutoRefresh(page => page.PageIndex)
            .ToCollection()
            .Select(pages => {
                var selectedPagesList = pages.Where(p => p.PageModel.IsSelected)
                    .OrderBy(p => p.PageIndex)
                    .ToList();
                if(selectedPagesList.Count == 0) return false;
                // Contiguous means consecutive indices: a selection of 2, 3, 4 passes, 2 and 4
                // fails, and a single page always passes.
                var isContiguous = selectedPagesList.Count == 1 || selectedPagesList
                    .Zip(selectedPagesList.Skip(1), (prev, next) => next.PageIndex - prev.PageIndex)
                    .All(diff => diff == 1);
                if(!isContiguous) return false;
                var maxIndex = pages.Max(p => p.PageIndex);
                // Moving forward is allowed only if the block does not already end at the last
                // index. For example, pages 3 and 4 of five (max 4) give false.
                return selectedPagesList.Last().PageIndex < maxIndex;

            })
            .DistinctUntilChanged();
        
        CanMovePagesBackward = Pages.ToObservableChangeSet()
            .AutoRefresh(page => page.PageModel.IsSelected)
            .AutoRefresh(page => page.PageIndex)
            .ToCollection()
            .Select(pages => {
                var selectedPagesList = pages.Where(p => p.PageModel.IsSelected)
                    .OrderBy(p => p.PageIndex)
                    .ToList();

                if(selectedPagesList.Count == 0) return false;
                var isContiguous = selectedPagesList.Count == 1 || selectedPagesList
                    .Zip(selectedPagesList.Skip(1), (prev, next) => next.PageIndex - prev.PageIndex)
                    .All(diff => diff == 1);
                if(!isContiguous) return false;
                // Moving backward needs the contiguous block to start after index 0. For example,
                // a selection of 0 and 1 gives false.
                return selectedPagesList.First().PageIndex > 0;
            })
            .DistinctUntilChanged();
        
        SelectAllPagesCommand = ReactiveCommand.Create<bool>(SelectAllPages);
        
        _allPagesChecked = Pages.ToObservableChangeSet()
            .AutoRefresh(p => p.PageModel.IsSelected)
            .QueryWhenChanged(q => q.Count != 0 && q.All(p => p.PageModel.IsSelected))
            .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
            .ToProperty(this, vm => vm.AllPagesChecked);
    }

    public ReadOnlyObservableCollection<PageThumbnailViewModelWithOverlays> Pages => _pages;

    public IObservable<bool> CanMovePagesBackward { get; }
    public IObservable<bool> CanMovePagesForward { get; }
    public ICommand SelectAllPagesCommand { get; }

    private void SelectAllPages(bool isChecked) {
        // Each IsSelected change is picked up by the AutoRefresh in AllPagesChecked and in the
        // move observables.
        foreach (var page in Pages) page.PageModel.IsSelected = isChecked;
    }

    public bool AllPagesChecked => _allPagesChecked.Value;

    public void Dispose() {
        _disposables.Dispose();
        // Disposes the current thumbnails directly, after the subscriptions have been torn down.
        if(_pages is not null) {
            foreach (var page in _pages) {
                page.Dispose();
            }
        }
    }
}
