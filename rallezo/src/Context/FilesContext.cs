/*
 * Holds the open documents and their selection state as a ReactiveUI object, and derives the
 * selected page and several boolean streams from that state. Selecting a non-null file resets the
 * page index to zero. The file and the index together then pick the selected page from that file's
 * page models. AllChecked is recomputed whenever the list changes or any file's IsSelected flag
 * flips. Each instance creates its own canvas context and a history context that receives both the
 * canvas and this object.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using DynamicData;
using DynamicData.Binding;
using System.Reactive.Linq;
using rallezo.Context.Canvas;
using rallezo.Context.History;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using ReactiveUI;

namespace rallezo.Context
{
    public class FilesContext : ReactiveObject, IFilesContext
    {
        private ICanvasContext _canvasContext;
        private IHistoryContext _historyContext;
        private ObservableCollection<FileModel> _files;
        private FileModel? _selectedFile;
        private ObservableAsPropertyHelper<bool> _allChecked;
        private int _pageIndex;
        private PageModel? _selectedPage;

        public bool IsIndependent { get; init; }

        public FilesContext(IServiceProvider serviceProvider)
        {
            _files = new ObservableCollection<FileModel>();

            _canvasContext = new CanvasContext(serviceProvider);
            // The canvas context has to exist before this line because the history context is
            // built from it and from this instance.
            _historyContext = new HistoryContext(_canvasContext, this);

            // A new file always opens at its first page; setting SelectedFile to null leaves
            // PageIndex unchanged.
            this.WhenAnyValue(vm => vm.SelectedFile)
                .Subscribe(selectedFile =>
                {
                    if (selectedFile != null)
                    {
                        PageIndex = 0;
                    }
                });

            // While a file is selected, PageIndex must lie between zero and that file's PageModels
            // count minus one, because it is used directly as the index. No file gives a null
            // page.
            this.WhenAnyValue(vm => vm.SelectedFile, vm => vm.PageIndex)
                .Subscribe(fileAndPageIndex =>
                {
                    var (file, pageIndex) = fileAndPageIndex;
                    SelectedPage = file?.PageModels[pageIndex];
                });

            // AutoRefresh re-runs the query when any file's IsSelected changes, not only on adds
            // and removes. An empty list yields false, because of the Any check. The result
            // reaches AllChecked on the main thread.
            _allChecked =
                Files.ToObservableChangeSet()
                    .AutoRefresh(f => f.IsSelected)
                    .QueryWhenChanged(q => q.Any() && q.All(f => f.IsSelected))
                    .ObserveOn(RxSchedulers.MainThreadScheduler)
                    .ToProperty(this, viewModel => viewModel.AllChecked);

            HasFilesObservable = this.WhenAnyValue(fc => fc.Files.Count)
                .Select(count => count > 0);
            FilesEmptyObservable = this.WhenAnyValue(fc => fc.Files.Count)
                .Select(count => count == 0);

            HasSelectedFileObservable = this.WhenAnyValue(fc => fc.SelectedFile)
                .Select(f => f != null);

            HasNoSelectedFileObservable = this.WhenAnyValue(fc => fc.SelectedFile)
                .Select(f => f == null);

            // Switch drops the previous file's NumPages subscription whenever the selection
            // changes. With no file selected, the page count is 0.
            IObservable<int> count = Observable.Switch(this.WhenAnyValue(x => x.SelectedFile)
                .Select(f => f != null
                    ? f.WhenAnyValue(m => m.NumPages)
                    : Observable.Return(0)));

            // Next is possible while the page count exceeds the 1-based PageNumber. For example,
            // with 3 pages, PageNumber 2 gives 3 > 2, which is true, and PageNumber 3 gives false.
            this.CanMoveNextObservable = count.CombineLatest(
                this.WhenAnyValue(x => x.PageNumber),
                (count, page) => count > page);

            // Previous needs a selected file and a PageNumber above 1, so it is never possible on
            // the first page.
            this.CanMovePreviousObservable = this.WhenAnyValue(x => x.SelectedFile, x => x.PageNumber)
                .Select(x => x.Property1 != null && x.Property2 > 1);
        }

        public ICanvasContext CanvasContext => _canvasContext;
        public IHistoryContext HistoryContext => _historyContext;
        public ObservableCollection<FileModel> Files => _files;

        public FileModel? SelectedFile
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
                // PageNumber has no backing field, so its change is raised here by hand. It is
                // raised even when PageIndex did not change.
                this.RaisePropertyChanged(nameof(PageNumber));
            }
        }

        /// <summary>
        /// One-based view of PageIndex, used by the navigation observables.
        /// </summary>
        public int PageNumber => _pageIndex + 1;

        public PageModel? SelectedPage
        {
            get => _selectedPage;
            // The private setter means only the constructor's file-and-index subscription assigns
            // this.
            private set => this.RaiseAndSetIfChanged(ref _selectedPage, value);
        }

        public IObservable<bool> HasFilesObservable { get; }
        public IObservable<bool> FilesEmptyObservable { get; }
        public IObservable<bool> HasSelectedFileObservable { get; }
        public IObservable<bool> HasNoSelectedFileObservable { get; }

        public IObservable<bool> CanMoveNextObservable { get; }
        public IObservable<bool> CanMovePreviousObservable { get; }
    }
}
