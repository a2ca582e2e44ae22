/*
 * Shows the selected file's pages as thumbnail view models and derives selection state from them.
 * Changing SelectedFile swaps the page stream, and each change set renumbers the pages, queues one
 * background thumbnail release and raises PagesShown. Message bus notices about the selected file
 * go to the shared PageThumbnails. The move and select-all observables are built from Pages, so
 * they must come after the binding pipeline in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia.Threading;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using ReactiveUI;
using ReactiveUI.Validation.Helpers;

namespace rallezo.ViewModels.Pagination;

public class SinglePagesViewModel : ReactiveObject, IPagesViewModel, IDisposable
{
    private readonly IServiceProvider _serviceProvider;

    private IFile? _selectedFile;
    private ReadOnlyObservableCollection<PageThumbnailViewModelWithOverlays>? _pages;
    private readonly ObservableAsPropertyHelper<bool> _allPagesChecked;
    private readonly PageThumbnails _thumbnails;
    /// <summary>
    /// Limits a burst of change sets to one posted release until the dispatcher runs it.
    /// </summary>
    private bool _thumbnailReleaseQueued;

    private readonly CompositeDisposable _disposables = new();

    public SinglePagesViewModel(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _thumbnails = new PageThumbnails(serviceProvider);


        // Bind assigns _pages while this pipeline is built, so Pages is non-null for the
        // observables below. Switch drops the old file's stream when another file is selected, and
        // a null file yields no pages. Transform re-runs on refresh, so a page whose Version
        // changes gets a fresh thumbnail from For.
        this.WhenAnyValue(vm => vm.SelectedFile)
            .DistinctUntilChanged()
            .Select(file => file == null
                ? PageThumbnails.NoPages
                : file.PageModels.ToObservableChangeSet()
                    .AutoRefresh(page => page.Version)
                    .Transform((pm, index) => _thumbnails.For(file, pm, index), true))
            .Switch()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out _pages)
            .Subscribe(changeSet =>
            {
                // Inserts, removals and moves shift positions, so indexes are rewritten to match.
                // The move observables refresh on PageIndex and see the new values.
                for (var i = 0; i < Pages!.Count; i++)
                    Pages[i].PageIndex = i;
                QueueThumbnailRelease();
                _thumbnails.NoteWritten(SelectedFile);
                PagesShown?.Invoke(this, EventArgs.Empty);
            })
            .DisposeWith(_disposables);

        FilePageChangeNotices.On(MessageBus.Current)
            .Where(fullFileName => fullFileName == SelectedFile?.FullFileName)
            .Subscribe(_ => _thumbnails.NoteWritten(SelectedFile))
            .DisposeWith(_disposables);

        MessageBus.Current.Listen<rallezo.Interactions.ObjectsSavedIntoFilePayload>("ObjectsSavedIntoFile")
            .Where(saved => SelectedFile is { } file && saved.FullFileName == file.FullFileName)
            .Subscribe(saved => _thumbnails.NoteObjectsSaved(SelectedFile, saved.HiddenBefore))
            .DisposeWith(_disposables);

        // Recomputed whenever any page's selection or index changes. Example: with 5 pages and
        // indexes 3 and 4 selected, CanStep receives count 5, indexes {3, 4} and step 1.
        CanMovePagesForward = this.Pages!.ToObservableChangeSet()
            .AutoRefresh(page => page.PageModel.IsSelected)
            .AutoRefresh(page => page.PageIndex)
            .ToCollection()
            .Select(pages => PageMoves.CanStep(pages.Count, 
                pages.Where(p => p.PageModel.IsSelected).Select(p => p.PageIndex), 1))
            .DistinctUntilChanged();

        CanMovePagesBackward = this.Pages!.ToObservableChangeSet()
            .AutoRefresh(page => page.PageModel.IsSelected)
            .AutoRefresh(page => page.PageIndex)
            .ToCollection()
            .Select(pages => PageMoves.CanStep(pages.Count,
                pages.Where(p => p.PageModel.IsSelected).Select(p => p.PageIndex), -1))
            .DistinctUntilChanged();
        
        SelectAllPagesCommand = ReactiveCommand
            .Create<bool>(SelectAllPages);

        // An empty page list gives false, so select-all is unchecked when there are no pages.
        // Three pages with two selected also gives false.
        _allPagesChecked = this.Pages!.ToObservableChangeSet().AutoRefresh(p => p.PageModel.IsSelected).QueryWhenChanged(q =>
            {
                return q.Any() && q.All(p => p.PageModel.IsSelected);
            })
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .ToProperty(this, nameof(AllPagesChecked));
    }

    public IFile? SelectedFile { 
        get => _selectedFile;
        set => this.RaiseAndSetIfChanged(ref _selectedFile, value);
    }
    
    public ReadOnlyObservableCollection<PageThumbnailViewModelWithOverlays>? Pages => _pages;

    public IObservable<bool> CanMovePagesBackward { get; }
    public IObservable<bool> CanMovePagesForward { get; }

    public System.Windows.Input.ICommand SelectAllPagesCommand { get; }

    /// <summary>
    /// Only sets each page's flag; AllPagesChecked catches up through its AutoRefresh on
    /// IsSelected.
    /// </summary>
    private void SelectAllPages(bool isChecked)
    {
        foreach (var page in Pages!)
            page.PageModel.IsSelected = isChecked;
    }

    public bool AllPagesChecked => _allPagesChecked.Value;

    public event EventHandler? PagesShown;
    public PageThumbnails Thumbnails => _thumbnails;

    private void QueueThumbnailRelease()
    {
        if (_thumbnailReleaseQueued) return;
        _thumbnailReleaseQueued = true;
        // The flag is reset before releasing, so a change set arriving later queues a new pass. A
        // null page list is released as an empty sequence.
        Dispatcher.UIThread.Post(() =>
        {
            _thumbnailReleaseQueued = false;
            _thumbnails.Release((IEnumerable<PageThumbnailViewModelWithOverlays>?)_pages ?? Array.Empty<PageThumbnailViewModelWithOverlays>());
        }, DispatcherPriority.Background);
    }

    public void Dispose()
    {
        // Subscriptions are disposed first, so no message or change set reaches the thumbnails
        // after they are disposed.
        _disposables.Dispose();
        _thumbnails.Dispose();
    }
}
