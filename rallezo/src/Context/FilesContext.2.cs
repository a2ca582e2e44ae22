/*
 * Holds the open files, the selected file and page, and the boolean streams that decide whether
 * file and page commands are enabled. Selecting a file resets the page index to zero. A second
 * subscription on the file and page index then sets SelectedPage from the file's PageModels.
 * AllChecked is recomputed whenever the collection or any item's IsSelected flag changes. The
 * constructor also creates a canvas context and a history context that is given this instance.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using rallezo.Context.Canvas;
using rallezo.Context.History;
using rallezo.Services.FileNaming.Models;
using ReactiveUI;

namespace rallezo.Context;

public class FilesContext : ReactiveObject, IFilesContext
{
    private readonly ObservableCollection<FileModel> _files = [];
    private ICanvasContext _canvasContext;
    private IHistoryContext _historyContext;
    private FileModel _selectedFile;
    private ObservableAsPropertyHelper<bool> _allChecked;
    private int _pageIndex;
    private PageModel _selectedPage;

    public FilesContext(IServiceProvider serviceProvider)
    {
        _canvasContext = new CanvasContext(serviceProvider);
        _historyContext = new HistoryContext(_canvasContext, this);
        // Resets to the first page on every non-null selection, because an index carried over from
        // the previous file could exceed the new file's page count.
        this.WhenAnyValue(vm => vm.SelectedFile)
            .Subscribe(selectedFile =>
            {
                if (selectedFile is not null)
                {
                    PageIndex = 0;
                }
            });
        // Runs on a change to either value, so SelectedPage follows both file switches and page
        // moves; a null file yields a null page rather than an index lookup.
        this.WhenAnyValue(vm => vm.SelectedFile, vm => vm.PageIndex)
            .Subscribe(fileAndPageIndex =>
            {
                var (selectedFile, pageIndex) = fileAndPageIndex;
                SelectedPage = selectedFile?.PageModels[pageIndex];
            });

        // AutoRefresh re-runs the query when an item's IsSelected changes, not only on adds and
        // removes; an empty list gives false, so zero files never count as all checked.
        _allChecked = Files
            .ToObservableChangeSet()
            .AutoRefresh(f => f.IsSelected)
            .QueryWhenChanged(q => q is { Count: > 0 } && q.All(f => f.IsSelected))
            .ObserveOn(RxApp.MainThreadScheduler)
            .ToProperty(this, nameof(AllChecked));

        HasFilesObservable = this.WhenAnyValue(fc => fc.Files.Count)
            .Select(count => count > 0);

        FilesEmptyObservable = this.WhenAnyValue(fc => fc.Files.Count)
            .Select(count => count == 0);

        HasSelectedFileObservable = this.WhenAnyValue(fc => fc.SelectedFile)
            .Select(f => f is not null);

        HasNoSelectedFileObservable = this.WhenAnyValue(fc => fc.SelectedFile)
            .Select(f => f is null);

        // True while the one-based page number is below the page count: with 3 pages, page 2
        // allows moving on and page 3 does not.
        CanMoveNextObservable = this.WhenAnyValue(x => x.SelectedFile, x => x.PageNumber)
            .Select(x => x.Item1 is not null && x.Item1.NumPages > x.Item2);

        // Moving back is allowed on any page after the first, that is when PageNumber is 2 or
        // more.
        CanMovePreviousObservable = this.WhenAnyValue(x => x.SelectedFile, x => x.PageNumber)
            .Select(x => x.Item1 is not null && x.Item2 > 1);
    }

    public ICanvasContext CanvasContext => _canvasContext;

    public IHistoryContext HistoryContext => _historyContext;

    public ObservableCollection<FileModel> Files => _files;

    public FileModel SelectedFile
    {
        get => _selectedFile;
        set => this.RaiseAndSetIfChanged(ref _selectedFile, value);
    }

    public bool AllChecked => _allChecked.Value;

    public int PageIndex
    {
        get => _pageIndex;
        set
        {
            this.RaiseAndSetIfChanged(ref _pageIndex, value);
            // PageNumber is computed from _pageIndex, so it has no change notification of its own
            // and must be raised here.
            this.RaisePropertyChanged(nameof(PageNumber));
        }
    }

    /// <summary>
    /// One-based form of the page index, used by the move-next and move-previous checks.
    /// </summary>
    public int PageNumber => _pageIndex + 1;

    public PageModel SelectedPage
    {
        get => _selectedPage;
        // Set only by the constructor's subscription, which keeps it derived from SelectedFile and
        // PageIndex.
        private set => this.RaiseAndSetIfChanged(ref _selectedPage, value);
    }

    public IObservable<bool> HasFilesObservable { get; }

    public IObservable<bool> FilesEmptyObservable { get; }

    public IObservable<bool> HasSelectedFileObservable { get; }

    public IObservable<bool> HasNoSelectedFileObservable { get; }

    public IObservable<bool> CanMoveNextObservable { get; }

    public IObservable<bool> CanMovePreviousObservable { get; }
}
