/*
 * Keeps a live list of thumbnail view models for the pages of the selected booklet file and
 * arranges them into single and two-page spreads, with fold-outs attached to the spread they open
 * from. A change of SelectedFile switches the page stream to the new file's page models. Each
 * change in that stream renumbers PageIndex, queues a thumbnail release on the UI thread and
 * builds spreads for a newly shown file, while later page or fold-out changes rebuild spreads
 * through a throttled second pipeline. Spreads are merged into PageSpreads in place, and selection
 * state feeds the move and select-all observables. Dispose stops every subscription before the
 * thumbnail source is disposed.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows.Input;
using rallezo.Services.FileNaming.Models;
using DynamicData;
using DynamicData.Binding;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Extensions;
using rallezo.Services.Pdf;
using ReactiveUI;
using IPageSpread = rallezo.ViewModels.Pagination.PageSpreads.IPageSpread;
using TwoPageSpread = rallezo.ViewModels.Pagination.PageSpreads.TwoPageSpread;
using TwoPageSpreadWithBothFoldOuts = rallezo.ViewModels.Pagination.PageSpreads.TwoPageSpreadWithBothFoldOuts;
using TwoPageSpreadWithLeftFoldOut = rallezo.ViewModels.Pagination.PageSpreads.TwoPageSpreadWithLeftFoldOut;
using TwoPageSpreadWithRightFoldOut = rallezo.ViewModels.Pagination.PageSpreads.TwoPageSpreadWithRightFoldOut;
using SinglePageSpread = rallezo.ViewModels.Pagination.PageSpreads.SinglePageSpread;
using rallezo.Interactions;
using rallezo.Services.Settings;
using IFile = rallezo.Services.FileNaming.Models.IFile;
using rallezo.Services.FileNaming;
using System;
using Avalonia.Threading;

namespace rallezo.ViewModels.Pagination;

// Pages of the currently selected booklet, as rendered pages arranged into spreads.
public class BookletPagesViewModel : ReactiveObject, IPagesViewModel, IDisposable
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ISettingsService _settingsService;
    private readonly bool _displayTwoPagePartsAsTwoUp;
    private IFile? _selectedFile;
    private ReadOnlyObservableCollection<PageThumbnailViewModelWithOverlays> _pages;
    private ObservableAsPropertyHelper<bool> _allPagesChecked;
    private readonly CompositeDisposable _disposables = new();
    /// <summary>
    /// Shared thumbnail source: every page view model comes from it, and it is told when the
    /// selected file is written or has objects saved into it.
    /// </summary>
    private readonly PageThumbnails _thumbnails;
    /// <summary>
    /// Kept in step with CreatePageSpreads results by UpdatePageSpreads and never replaced, so
    /// views bound to it keep the same instance.
    /// </summary>
    public ObservableCollection<IPageSpread> _pageSpreads = [];
    /// <summary>
    /// File the current PageSpreads were built for; a mismatch with SelectedFile forces a full
    /// rebuild when pages arrive.
    /// </summary>
    private IFile? _spreadsFile;


    public BookletPagesViewModel(IServiceProvider serviceProvider, ISettingsService settingsService, IFile? selectedFile)
    {
        _selectedFile = selectedFile;
        _settingsService = settingsService;
        _serviceProvider = serviceProvider;
        _thumbnails = new PageThumbnails(serviceProvider);

        // Read once here, so a later change to this setting only affects view models created after
        // it.
        _displayTwoPagePartsAsTwoUp = _settingsService.ReadSetting<bool>("PaginationSettings.DisplayTwoPagePartsAsTwoUp");

        // Only the newest file's page stream is listened to, because Switch ends the previous
        // file's subscription when a new one arrives.
        this.WhenAnyValue(vm => vm.SelectedFile)
            .DistinctUntilChanged()
            .Select(file =>
            {
                // No file yields an empty page set, which clears the bound list.
                if (file is null)
                    return PageThumbnails.NoPages;

                // AutoRefresh on Version turns a version bump into a refresh, and passing true to
                // Transform recreates that page's thumbnail on refresh; index is the page's
                // position in the file.
                return file.PageModels
                    .ToObservableChangeSet()
                    .AutoRefresh(page => page.Version)
                    .Transform((pm, index) => _thumbnails.For(file, pm, index), true);
            })
            .Switch()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out _pages)
            .Subscribe(_ =>
            {
                // Positions are renumbered on every change because inserts, removals and moves
                // shift later pages, and the move checks below read PageIndex.
                for (int i = 0; i < _pages.Count; i++)
                {
                    _pages[i].PageIndex = i;
                }

                QueueThumbnailRelease();
                _thumbnails.NoteWritten(SelectedFile);

                // Spreads are built here only for the first non-empty page list or after a file
                // switch; edits within the same file are left to the throttled pipeline below.
                if (_pages.Count > 0 && (PageSpreads.Count == 0 || _spreadsFile != SelectedFile))
                {
                    _spreadsFile = SelectedFile;
                    UpdatePageSpreads(CreatePageSpreads(_pages));
                }

                // With no file selected the spreads are cleared and the file marker reset, so
                // picking a file again rebuilds.
                if (_pages.Count == 0 && SelectedFile is null)
                {
                    _spreadsFile = null;
                    UpdatePageSpreads([]);
                }
            })
            .DisposeWith(_disposables);

        //Update page spreads when pages change
        this.Pages
            .ToObservableChangeSet()
            .AutoRefresh(page => page.PageModel.FoldOutVersion)
            .Throttle(TimeSpan.FromMilliseconds(50))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Select(_ => CreatePageSpreads(this.Pages))
            .Subscribe(UpdatePageSpreads)
            .DisposeWith(_disposables);

        // Writes to the selected file's pages are reported to the thumbnail source; notices for
        // other files are filtered out by full file name.
        FilePageChangeNotices.On(MessageBus.Current)
			.Where(fullFileName => fullFileName == SelectedFile?.FullFileName)
			.Subscribe(_ => _thumbnails.NoteWritten(SelectedFile))
			.DisposeWith(_disposables);

        // Objects may have been saved into this booklet's source PDFs after
        // their pages were last rendered — drop those thumbnails so they
        // re-render showing the objects.
        MessageBus.Current.Listen<ObjectsSavedIntoFilePayload>("ObjectsSavedIntoFile")
            .Where(saved =>
            {
                // The selected file is read once so the null check and the name comparison see the
                // same value.
                var file = SelectedFile;
                return file is not null && saved.FullFileName == file.FullFileName;
            })
            .Subscribe(saved => _thumbnails.NoteObjectsSaved(SelectedFile, saved.HiddenBefore))
            .DisposeWith(_disposables);

        // Pages is already set here because Bind(out) assigned it when the first pipeline was
        // built, and these pipelines depend on that order. Refreshing on IsSelected and PageIndex
        // re-evaluates when a selection changes or pages are renumbered; CanStep gets the page
        // count, the selected positions and a step of +1.
        CanMovePagesForward = this.Pages
            .ToObservableChangeSet()
            .AutoRefresh(page => page.PageModel.IsSelected)
            .AutoRefresh(page => page.PageIndex)
            .ToCollection()
            .Select(pages => PageMoves.CanStep(
                pages.Count,
                pages.Where(p => p.PageModel.IsSelected).Select(p => p.PageIndex),
                +1))
            .DistinctUntilChanged();

        // Same as the forward check, with a step of -1.
        CanMovePagesBackward = this.Pages
            .ToObservableChangeSet()
            .AutoRefresh(page => page.PageModel.IsSelected)
            .AutoRefresh(page => page.PageIndex)
            .ToCollection()
            .Select(pages => PageMoves.CanStep(
                pages.Count,
                pages.Where(p => p.PageModel.IsSelected).Select(p => p.PageIndex),
                -1))
            .DistinctUntilChanged();

        // The command's boolean becomes the selection state of every page.
        SelectAllPagesCommand = ReactiveCommand.Create<bool>(SelectAllPages);

        // Any() makes an empty booklet report false rather than all checked.
        _allPagesChecked = this.Pages
            .ToObservableChangeSet()
            .AutoRefresh(p => p.PageModel.IsSelected)
            .QueryWhenChanged(q => q.Any() && q.All(p => p.PageModel.IsSelected))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .ToProperty(this, nameof(AllPagesChecked))
            .DisposeWith(_disposables);
    }

    public IFile? SelectedFile
    {
        get => _selectedFile;
        set => this.RaiseAndSetIfChanged(ref _selectedFile, value);
    }

    public ReadOnlyObservableCollection<PageThumbnailViewModelWithOverlays> Pages => _pages;

    public ObservableCollection<IPageSpread> PageSpreads => _pageSpreads;

    public IObservable<bool> CanMovePagesBackward { get; }

    public IObservable<bool> CanMovePagesForward { get; }

    /// <summary>
    /// Builds spreads as a booklet is read: the first page stands alone, then pages pair up, with
    /// fold-outs attached. Example with six pages, no fold-outs and the two-up setting off: [0],
    /// [1,2], [3,4], [5]; [3,4] is not marked last because page 5 remains, and the closing single
    /// spread carries no flag.
    /// </summary>
    public IReadOnlyList<IPageSpread> CreatePageSpreads(
        IList<PageThumbnailViewModelWithOverlays>? pages)
    {
        var pageSpreads = new List<IPageSpread>();
        // Null or empty input gives an empty list.
        if (pages == null || pages.Count == 0)
        {
            return pageSpreads;
        }

        var queue = new Queue<PageThumbnailViewModelWithOverlays>(pages);

        // If there are 2 pages left and we need to display two page parts as two up, we need to create a two page spread
        if (queue.Count == 2 && _displayTwoPagePartsAsTwoUp)
        {
            // Only a booklet of exactly two pages takes this path; a two-page remainder later in
            // the loop is paired normally.
            var first = queue.Dequeue();
            var second = queue.Dequeue();
            pageSpreads.Add(new TwoPageSpread(first, second) { IsLastSpread = true });
            return pageSpreads;
        }

        pageSpreads.Add(new SinglePageSpread(queue.Dequeue()));

        while (queue.Any<PageThumbnailViewModelWithOverlays>())
        {

            PageThumbnailViewModelWithOverlays? leftFoldOut = null;
            PageThumbnailViewModelWithOverlays? rightFoldOut = null;

            // A lone leftover page closes the booklet as a single spread.
            if (queue.Count() == 1)
            {
                var page = queue.Dequeue();
                pageSpreads.Add(new SinglePageSpread(page));
                continue;
            }

            // A left fold-out is taken only when more than two pages remain, so two are still left
            // for the pair; with exactly two left, a left fold-out page becomes an ordinary left
            // page.
            var firstPage = queue.Peek();
            if (firstPage is not null &&
                firstPage.PageModel.FoldOutPageType == FoldOutPageType.Left &&
                queue.Count() > 2)
            {
                leftFoldOut = queue.Dequeue();
            }

            var firstPageSpreadPage = queue.Dequeue();
            var secondPageSpreadPage = queue.Dequeue();

            // A right fold-out is the page directly after the pair, if one is left.
            if (queue.Any<PageThumbnailViewModelWithOverlays>())
            {
                var lastPage = queue.Peek();
                if (lastPage is not null &&
                    lastPage.PageModel.FoldOutPageType == FoldOutPageType.Right
                )
                {
                    rightFoldOut = queue.Dequeue();
                }
            }

            // Computed after any right fold-out is taken, so a spread is last only when nothing
            // follows its fold-outs.
            var containsMorePages = queue.Count() != 0;

            // Both fold-outs take precedence over one, and one over none; each branch continues to
            // the next spread.
            if (leftFoldOut is not null && rightFoldOut is not null)
            {
                pageSpreads.Add(
                    new TwoPageSpreadWithBothFoldOuts(firstPageSpreadPage, secondPageSpreadPage, leftFoldOut, rightFoldOut)
                    {
                        IsLastSpread = !containsMorePages
                    }
                );
                continue;
            }

            if (leftFoldOut is not null)
            {
                pageSpreads.Add(
                    new TwoPageSpreadWithLeftFoldOut(firstPageSpreadPage, secondPageSpreadPage, leftFoldOut)
                    {
                        IsLastSpread = !containsMorePages
                    }
                );
                continue;
            }

            if (rightFoldOut is not null)
            {
                pageSpreads.Add(
                    new TwoPageSpreadWithRightFoldOut(firstPageSpreadPage, secondPageSpreadPage, rightFoldOut)
                    {
                        IsLastSpread = !containsMorePages
                    }
                );
                continue;
            }

            pageSpreads.Add(new TwoPageSpread(firstPageSpreadPage, secondPageSpreadPage)
            {
                IsLastSpread = !containsMorePages
            });
        }

        return pageSpreads;
    }

    public event EventHandler? PagesShown;

    private void UpdatePageSpreads(IReadOnlyList<IPageSpread> spreads)
    {
        // Synchronize with spreads in place so that the 2-page view's
        // reference stays valid while spreads are added or removed, and
        // spreads whose page references are unchanged are not replaced.
        for (int i = 0; i < spreads.Count; i++)
        {
            // Example: 4 existing and 5 new spreads leave indices 0 to 3 updated or replaced and
            // spread 4 appended; 5 existing and 3 new then trim indices 4 and 3 from the end.
            if (i >= PageSpreads.Count)
                PageSpreads.Add(spreads[i]);
            else if (!PageSpreads[i].TakePagesFrom(spreads[i]))
                PageSpreads[i] = spreads[i];
        }

        while (PageSpreads.Count > spreads.Count)
            PageSpreads.RemoveAt(PageSpreads.Count - 1);

        // Raised after every sync, including one that leaves no spreads.
        PagesShown?.Invoke(this, EventArgs.Empty);
    }

    public ICommand SelectAllPagesCommand { get; }
    /// <summary>
    /// Sets IsSelected on each page model; the select-all and move observables pick this up through
    /// their refresh on IsSelected.
    /// </summary>
    private void SelectAllPages(bool isChecked)
    {
        foreach (var page in Pages)
        {
            page.PageModel.IsSelected = isChecked;
        }
    }

    public bool AllPagesChecked => _allPagesChecked.Value;

    public PageThumbnails Thumbnails => _thumbnails;

    /// <summary>
    /// Set while a release is posted, so repeated page changes within one dispatcher turn post it
    /// only once.
    /// </summary>
    private bool _thumbnailReleaseQueued;

    // Thumbnails are released once the UI has moved past the previously
    // rendered pages, never while they may still be displayed.
    private void QueueThumbnailRelease()
    {
        if (_thumbnailReleaseQueued)
            return;

        _thumbnailReleaseQueued = true;

        Dispatcher.UIThread.Post(
            () =>
            {
                // The flag is cleared before releasing so a later change can queue another
                // release; the page list is read when the callback runs, not when it was queued.
                _thumbnailReleaseQueued = false;
                _thumbnails.Release((IEnumerable<PageThumbnailViewModelWithOverlays>?)_pages ?? Array.Empty<PageThumbnailViewModelWithOverlays>());
            },
            DispatcherPriority.Background);
    }

    public void Dispose()
    {
        // Subscriptions are disposed first so no pipeline calls into the thumbnail source after it
        // is disposed.
        _disposables.Dispose();
        _thumbnails.Dispose();
    }
}
