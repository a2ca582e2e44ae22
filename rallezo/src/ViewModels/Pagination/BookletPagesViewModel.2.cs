using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using rallezo.Services.FileNaming.Models;
using DynamicData;
using DynamicData.Binding;
using rallezo.Services.Settings;
using rallezo.ViewModels.Pagination.PageSpreads;

namespace rallezo.ViewModels.Pagination;

/// <summary>
/// Holds the page thumbnails of the selected file and regroups them into spreads, and reports
/// whether the contiguous selection can move.
/// </summary>
public class BookletPagesViewModel : ReactiveObject, IPagesViewModel, IDisposable
{
    private readonly IServiceProvider _serviceProvider;

    private readonly ISettingsService _settingsService;

    ///  Whether to show two-part, four-page booklets as "two up" instead of "one up".
    ///  Four-page booklets have two fold-out parts, allowing users to sometimes choose whether to
    ///  show either part as one part within a two page spread. The alternative display is to show
    ///  the four-page booklet in two two-page spreads side by side. Most users will want to just
    ///  show each part as a separate two-page spread. This setting is hidden in the UI by default,
    ///  with the default value as false, and means that instead of "two up" four-page booklets are
    ///  shown as "one up" (two one-page spreads/four pages in total). Enabled by unlocking Beta
    ///  features.
    private readonly bool _displayTwoPagePartsAsTwoUp;

    private readonly CompositeDisposable _disposables = new();
    private IFile _selectedFile;
    private ReadOnlyObservableCollection<PageThumbnailViewModelWithOverlays> _pages;
    public ObservableCollection<IPageSpread> _pageSpreads = new();
    private ObservableAsPropertyHelper<bool> _allPagesChecked;

    public BookletPagesViewModel(IServiceProvider serviceProvider, ISettingsService settingsService, IFile selectedFile)
    {
        _selectedFile = selectedFile;
        _settingsService = settingsService;
        _serviceProvider = serviceProvider;
        _displayTwoPagePartsAsTwoUp = _settingsService.ReadSetting<bool>("PaginationSettings.DisplayTwoPagePartsAsTwoUp");


        // Switch drops the page pipeline of the previous file when a new one is selected, and
        // DisposeMany disposes thumbnails that are removed or replaced.
        this.WhenAnyValue(x => x.SelectedFile)
            .Where(file => file is not null)
            .DistinctUntilChanged()
            .Select(file => file
                // Flatten into a change set of PageModel
                .PageModels.ToObservableChangeSet()

                // Watch for changes to Version on each PageModel
                .AutoRefresh(page => page.Version)

                // Transform to a view model + index
                .Transform((pm, index) =>
                {
                    var pageModelWithIndex = new PageModelWithIndex(pm, index);
                    var vm = ActivatorUtilities.CreateInstance<PageThumbnailViewModelWithOverlays>(
                        _serviceProvider, new object[] { file, pageModelWithIndex });
                    vm.StartImageRender();

                    return vm;
                }, transformOnRefresh: true)
                .DisposeMany()
            )
            .Switch()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Bind(out _pages, 25) // Batch size helps under heavy updates
            .Subscribe(changeSet =>
            {
                // Keep indexes in sync when pages are added/removed/reordered
                for (int i = 0; i < _pages.Count; i++)
                {
                    _pages[i].PageIndex = i;
                }
            })
            .DisposeWith(_disposables);

        // Subscribes to Pages, which Bind above has already set, so this must come after the first
        // pipeline. Throttle merges bursts of fold-out changes into one rebuild, at most once per
        // 50 ms.
        Pages
            .ToObservableChangeSet()
            .AutoRefresh(page => page.PageModel.FoldOutVersion)
            .Throttle(TimeSpan.FromMilliseconds(50), RxApp.MainThreadScheduler)
            .Select(_ => CreatePageSpreads(Pages))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(spreads =>
            {
                PageSpreads.Clear();
                PageSpreads.AddRange(spreads);
            })
            .DisposeWith(_disposables);


        // Re-evaluates on selection and on index changes, so moving pages updates the answer even
        // when the selection stays the same.
        CanMovePagesForward = Pages
            .ToObservableChangeSet()
            .AutoRefresh(page => page.PageModel.IsSelected)
            .AutoRefresh(page => page.PageIndex)
            .ToCollection()
            .Select(pages =>
            {
                var selectedPages = pages
                    .Where(p => p.PageModel.IsSelected)
                    .OrderBy(p => p.PageIndex)
                    .ToList();

                if (!selectedPages.Any())
                    return false;

                // Selection must be contiguous
                if (selectedPages.Count > 1 &&
                    !selectedPages
                        .Zip(selectedPages.Skip(1), (prev, next) => next.PageIndex - prev.PageIndex)
                        .All(diff => diff == 1))
                    return false;

                // Last selected page must come before the final page
                int totalPages = pages.Max(p => p.PageIndex);
                
                return selectedPages.Last().PageIndex < totalPages;
            })
            .DistinctUntilChanged();
        
        CanMovePagesBackward = Pages
            .ToObservableChangeSet()
            .AutoRefresh(page => page.PageModel.IsSelected)
            .AutoRefresh(page => page.PageIndex)
            .ToCollection()
            .Select(pages =>
            {
                var selectedPages = pages
                    .Where(p => p.PageModel.IsSelected)
                    .OrderBy(p => p.PageIndex)
                    .ToList();

                if (!selectedPages.Any())
                    return false;

                // Must be contiguous (PageIndex differences are always 1)
                if (selectedPages.Count > 1 &&
                    !selectedPages
                        .Zip(selectedPages.Skip(1), (prev, next) => next.PageIndex - prev.PageIndex)
                        .All(diff => diff == 1))
                    return false;

                // First selected page must be greater than 0
                return selectedPages.First().PageIndex > 0;
            })
            .DistinctUntilChanged();
            
        SelectAllPagesCommand = ReactiveCommand.Create<bool>(SelectAllPages);

        // Stays false for an empty page list, so the header checkbox is not ticked when there are
        // no pages.
        _allPagesChecked =
            Pages
                .ToObservableChangeSet()
                .AutoRefresh(p => p.PageModel.IsSelected)
                .QueryWhenChanged(q => q.Any() && q.All(p => p.PageModel.IsSelected))
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, nameof(AllPagesChecked))
                .DisposeWith(_disposables);
    }

    public IFile SelectedFile
    {
        get => _selectedFile;
        set => this.RaiseAndSetIfChanged(ref _selectedFile, value);
    }

    public ReadOnlyObservableCollection<PageThumbnailViewModelWithOverlays> Pages => _pages;
    public ObservableCollection<IPageSpread> PageSpreads => _pageSpreads;
    
    public IObservable<bool> CanMovePagesBackward { get; }
    public IObservable<bool> CanMovePagesForward { get; }

    // Expects that PageIndex is correct on each PageThumbnailViewModelWithOverlays
    public IReadOnlyList<IPageSpread> CreatePageSpreads(IList<PageThumbnailViewModelWithOverlays> pages)
    {
        var result = new List<IPageSpread>();

        if (pages == null || pages.Count == 0)
            return result;
        
        var pagesQueue = new Queue<PageThumbnailViewModelWithOverlays?>(pages);

        // Applies only to exactly two pages with the beta setting on: both pages go into one
        // spread instead of a cover and a single.
        if (pagesQueue.Count == 2 && _displayTwoPagePartsAsTwoUp)
        {
            var page1 = pagesQueue.Dequeue();
            var page2 = pagesQueue.Dequeue();

            result.Add(new TwoPageSpread(page1, page2) { IsLastSpread = true });
            return result;
        }

        result.Add(new SinglePageSpread(pagesQueue.Dequeue()));

        // steps of 2 to move into pairs of page 1s and page 2 placeholders
        while (pagesQueue.Any()) {
            PageThumbnailViewModelWithOverlays left;
            PageThumbnailViewModelWithOverlays right;
            if (pagesQueue.Count() == 1)
            {
                var last = pagesQueue.Dequeue();
                result.Add(new SinglePageSpread(last));
                continue;
            }

            // Space for optional fold-outs if we have pages left over
            PageThumbnailViewModelWithOverlays? leftFoldOut = null;
            PageThumbnailViewModelWithOverlays? rightFoldOut = null;

            // Peek check: is the next up a fold out - if it is, then dequeue it and use it
            var next = pagesQueue.Peek();
            // The Count > 2 check makes sure that two pages still remain for the pair once the
            // fold-out is taken; otherwise it is treated as an ordinary page. For example, with
            // [FoldOut1, A, B] left, the fold-out goes with A and B, but with [FoldOut1, A] left,
            // those two form a plain pair.
            if (next != null && next.PageModel.FoldOutPageType == FoldOutPageType.FoldOut1 && pagesQueue.Count() > 2)
            {
                leftFoldOut = pagesQueue.Dequeue();
            }

            left  = pagesQueue.Dequeue();
            right = pagesQueue.Dequeue();

            // Check for a Right Fold-Out following the pair
            // (Handling the case where both exist: Left Fold-Out, Left, Right, Right Fold-Out)
            if (pagesQueue.Any())
            {
                var followingPage = pagesQueue.Peek();
                if (followingPage != null && followingPage.PageModel.FoldOutPageType == FoldOutPageType.FoldOut2)
                {
                    rightFoldOut = pagesQueue.Dequeue();
                }
            }

            // Determine if this is the last spread
            // This is true if the queue is now empty
            bool isLastSpread = !pagesQueue.Any();

            // Construct the appropriate type
            if (leftFoldOut != null && rightFoldOut != null)
            {
                result.Add(new TwoPageSpreadWithBothFoldOuts(left, right, leftFoldOut, rightFoldOut) { IsLastSpread = isLastSpread });
            }
            else if (leftFoldOut != null)
            {
                result.Add(new TwoPageSpreadWithLeftFoldOut(left, right, leftFoldOut) { IsLastSpread = isLastSpread });
            }
            else if (rightFoldOut != null)
            {
                result.Add(new TwoPageSpreadWithRightFoldOut(left, right, rightFoldOut) { IsLastSpread = isLastSpread });
            }
            else
            {
                result.Add(new TwoPageSpread(left, right) { IsLastSpread = isLastSpread });
            }
        }

        return result;
    }
    
    public ICommand SelectAllPagesCommand { get; }
    /// <summary>
    /// Changes only the model flags, and AllPagesChecked then updates through its IsSelected
    /// auto-refresh.
    /// </summary>
    private void SelectAllPages(bool isChecked)
    {
        foreach (var page in Pages)
        {
            page.PageModel.IsSelected = isChecked;
        }
    }
    public bool AllPagesChecked => _allPagesChecked.Value;
    

    public void Dispose()
    {
        _disposables.Dispose();
        // _pages is null if Bind never ran; the view models are disposed directly as well as
        // through DisposeMany.
        if (_pages != null)
        {
            foreach (var pageVM in _pages)
            {
                pageVM.Dispose();
            }
        }
    }
}
