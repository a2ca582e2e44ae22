/*
 * Builds the splitting tab's state from the shared file list: every file gets a FileViewModel
 * whose page thumbnails carry split flags. The flags of all files are captured as one undoable
 * history state, saved just before any flag changes and written back on undo or redo. Reactive
 * pipelines turn the flags of the selected files into summary texts, and they keep the split
 * command disabled while there are no files or any thumbnail is still loading. Splitting walks the
 * selected files in order and reports one progress step per file, which drives ProgressBarValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using rallezo.Context;
using rallezo.Context.History;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.Services.Progress.Models;
using rallezo.Utilities;

namespace rallezo.ViewModels.Splitting;

public partial class SplittingViewModel : ContainsFilesTabViewModelBase, IContainsFiles, IActivatableViewModel
{
    /// <summary>
    /// Drives the WhenActivated block, so the selected-file subscription exists only while the view
    /// is active and is disposed when it deactivates.
    /// </summary>
    public ViewModelActivator Activator { get; } = new();
    private readonly IPdfDocumentService _pdfDocumentService;
    private readonly IServiceProvider _serviceProvider;
    private readonly IHistoryContext _history;
    /// <summary>
    /// Collects the history registration and the computed-property helpers whose lifetime matches
    /// this view model.
    /// </summary>
    private readonly CompositeDisposable _disposables = new();
    private readonly ObservableCollectionExtended<FileViewModel> _fileViewModels = new();
    /// <summary>
    /// One history entry covering every file and its split points; the same instance is tracked and
    /// passed to StateChanging.
    /// </summary>
    private readonly IHistoryState _listState;

    public SplittingViewModel(IFilesContext filesContext, IHistoryContext history,
        ILogger<ContainsFilesTabViewModelBase> logger, IPdfDocumentService pdfDocumentService,
        TranslationSource translationSource, IServiceProvider serviceProvider,
        ProtectedFileGate protectedFileGate)
        : base(filesContext, logger, translationSource, protectedFileGate, "Splitting", "SplittingToolTip")
    {
        _icon = "mdi-format-page-split";
        _pdfDocumentService = pdfDocumentService;
        _serviceProvider = serviceProvider;
        _history = history;
        // Each FileModel is wrapped through ActivatorUtilities, so the file is passed alongside
        // injected services; DisposeMany disposes a view model when its file leaves the list.
        filesContext.Files
            .ToObservableChangeSet()
            .Transform(@file => TrackingSplitPoints(ActivatorUtilities.CreateInstance<FileViewModel>(serviceProvider, @file)))
            .Bind(_fileViewModels)
            .DisposeMany()
            .Subscribe();

        // Snapshot pairs each FileModel with its flagged page indices, e.g. a file flagged at
        // pages 0 and 3 yields (file, [0, 3]).
        _listState = new HistoryState<IReadOnlyList<(FileModel, int[])>>(
            () => filesContext.Files.Select(@file => (@file, SplitPointsOf(@file))).ToList(),
            list =>
            {
                // Runs before the loop because SetSplitPoints only finds files that have a view
                // model in FileViewModels, which mirrors FilesContext.Files.
                FileListChange.MakeList(FilesContext.Files, list.Select(item => item.Item1).ToList());
                foreach (var (fileModel, splitAt) in list)
                {
                    SetSplitPoints(fileModel, splitAt);
                }
                return Task.CompletedTask;
            },
            (a, b) => a.Count == b.Count &&
                      a.Zip(b).All(pair => pair.Item1.Item1 == pair.Item2.Item1 && pair.Item1.Item2.SequenceEqual(pair.Item2.Item2)));
        history.Track(_listState).DisposeWith(_disposables);
        
        this.WhenActivated(disposables =>
        {
            disposables.Add(this.WhenAnyValue(vm => vm.FilesContext.SelectedFile)
                .Subscribe(selectedFile =>
                {
                    // Matched by full path rather than by reference.
                    var fileVm = selectedFile is null
                        ? null
                        : FileViewModels.FirstOrDefault(vm => vm.FullFileName == selectedFile.FullFileName);
                    // Release the previously shown viewer's pages before pointing at the new one, so we
                    // never drop the last reference on a model that's still mounted (which yanks the
                    // window's content out from under it and freezes the UI).
                    if (SelectedFileViewModel is not null && !ReferenceEquals(SelectedFileViewModel, fileVm))
                    {
                        SelectedFileViewModel.ReleaseImages();
                    }

                    SelectedFileViewModel = fileVm;
                    // Nothing renders when no file is selected.
                    fileVm?.StartImagesRender();
                }));
        });
        
        // Splitting is only possible once there are files and every page thumbnail has finished loading.
        var anyPageLoading = _fileViewModels
            .ToObservableChangeSet()
            .TransformMany(fileVm => fileVm.Pages, null)
            .AutoRefresh(page => page.IsLoading)
            .ToCollection()
            .Select(pages => pages.Any(page => page.IsLoading))
            .StartWith(false)
            .DistinctUntilChanged();

        // Example: files present but one thumbnail still loading gives false; once it finishes,
        // the value flips to true.
        var canSplit = filesContext.HasFilesObservable
            .CombineLatest(anyPageLoading, (hasFiles, anyLoading) => hasFiles && !anyLoading)
            .DistinctUntilChanged();

        SplitFilesCommand = ReactiveCommand.CreateFromTask(_ => SplitFiles(Progress), canSplit);

            // The selected files, refreshed whenever their split parts or their selection change.
            var splittingSelectedFiles = _fileViewModels
                .ToObservableChangeSet()
                .AutoRefresh(f => f.Parts)
                .AutoRefresh(f => f.File.IsSelected)
                .ToCollection()
                .Select(files => files.Where(f => f.File.IsSelected).ToList());

            // Sums the parts across selected files, e.g. 3 and 2 parts give 5, formatted with the
            // plural text; no selection gives an empty string.
            _splitResult = splittingSelectedFiles
                .Select(files =>
                {
                    if (files.Count == 0) return string.Empty;
                    var total = files.Sum(f => f.Parts.Count);
                    return FilesCountText(total);
                })
                .ToProperty(this, x => x.SplitResult)
                .DisposeWith(_disposables);

            // One line per selected file, joined with newlines: name, part count and the page
            // ranges from SplitRanges.Describe.
            _splitResultDetail = splittingSelectedFiles
                .Select(files => string.Join(Environment.NewLine, files.Select(f =>
                    $"{f.File.FileName}{f.File.FileExtension} → {FilesCountText(f.Parts.Count, true)}: {_translationSource["SplitPages"]} {SplitRanges.Describe(f.Parts)}")))
                .ToProperty(this, x => x.SplitResultDetail)
                .DisposeWith(_disposables);

            // Switch drops the subscription to the previous file's Parts, so only the currently
            // shown file updates this header.
            _selectedFileSplitResult = Observable.Switch(this.WhenAnyValue(x => x.SelectedFileViewModel)
                .Select(file => file is null
                    ? Observable.Return(string.Empty)
                    : file.WhenAnyValue(f => f.Parts)
                        .Select(parts => $"{FilesCountText(parts.Count, true)}: {_translationSource["SplitPages"]} {SplitRanges.Describe(parts)}")))
                .ToProperty(this, x => x.SelectedFileSplitResult)
                .DisposeWith(_disposables);
            
            // A Progress created here raises ProgressChanged through the synchronization context
            // captured at construction, so the handler can set a bound property.
            _progress = new Progress<ProgressReportModel>();
            // subscribe to the event
            Progress.ProgressChanged += OnProgressChanged;
            // report 
            var report = new ProgressReportModel();
            report.ProgressMax = 100; // in case of percentage
            report.ProgressIncrement = 100;
            ((IProgress<ProgressReportModel>)Progress).Report(report);
            _serviceProvider = serviceProvider;
    }
    
    public override IHistoryContext History => _history;

    /// <summary>
    /// Subscribes to Changing rather than Changed so history records the state before the flag
    /// flips. Only pages present when the view model is wrapped are watched.
    /// </summary>
    private FileViewModel TrackingSplitPoints(FileViewModel fileViewModel)
    {
        foreach (var page in fileViewModel.Pages)
        {
            page.Changing
                .Where(e => e.PropertyName == nameof(SplittablePageThumbnailViewModel.IsFirstPageOfFile))
                .Subscribe(_ => _history.StateChanging(_listState, "split", HistoryDescription.MarkSplitPoints));
        }
        return fileViewModel;
    }

    /// <summary>Page indices (within the file's PDF) where the user has marked a split point.</summary>
    private int[] SplitPointsOf(FileModel file)
    {
        var fileViewModel = FileViewModels.FirstOrDefault(f => ReferenceEquals(f.File, file));
        // Yields the indices of flagged pages in page order; a file with no view model gives an
        // empty array.
        return fileViewModel?.Pages.Where(p => p.IsFirstPageOfFile).Select(p => p.PageIndex).ToArray() ?? Array.Empty<int>();
    }

    private void SetSplitPoints(FileModel file, int[] splitAt)
    {
        var fileViewModel = FileViewModels.FirstOrDefault(f => ReferenceEquals(f.File, file));
        // A file without a view model is skipped silently.
        if (fileViewModel is null) return;
        foreach (var page in fileViewModel.Pages)
        {
            // Pages absent from splitAt are cleared, so the result matches the snapshot exactly
            // rather than merging with the current flags.
            page.IsFirstPageOfFile = splitAt.Contains(page.PageIndex);
        }
    }

        // Progress of the split, reported once per processed file
        public Progress<ProgressReportModel> Progress
        {
            get => _progress;
            set => this.RaiseAndSetIfChanged(ref _progress, value);
        }

        /// <summary>
        /// ProgressMax counts selected files, e.g. 3 selected gives 3, and the increment climbs
        /// from 0 by one per split file.
        /// </summary>
        private ProgressReportModel InitialiseReport()
        {
            return new ProgressReportModel
            {
                CurrentStage = "Initialising",
                ProgressMax = FilesContext.Files.Count(f => f.IsSelected),
                ProgressIncrement = 0
            };
        }

        /// <summary>
        /// A File number was processed, increase the bar
        /// </summary>
        private void OnProgressChanged(object? sender, ProgressReportModel e)
        {
            // The bar shows the percentage derived by the report model, not the raw file count.
            ProgressBarValue = e.ProgressPercentage;
        }

        private Progress<ProgressReportModel> _progress = null!;

        // Progress bar value shown while the files are split
        public double ProgressBarValue
        {
            get => _progressBarValue;
            set => this.RaiseAndSetIfChanged(ref _progressBarValue, value);
        }

        private double _progressBarValue = 0;

        public ObservableCollectionExtended<FileViewModel> FileViewModels => _fileViewModels;

        /// <summary>The preview shown for the active tab — the file the user is staring at.</summary>
        public FileViewModel? SelectedFileViewModel
        {
            get => _selectedFileViewModel;
            set => this.RaiseAndSetIfChanged(ref _selectedFileViewModel, value);
        }
        private FileViewModel? _selectedFileViewModel;

        /// <summary>
        /// alone picks the shorter texts used per file. Only a count of exactly 1 uses the singular
        /// key; every other count, including 0, is formatted into the plural text.
        /// </summary>
        private string FilesCountText(int count, bool alone = false)
        {
            string result;
        
            if (!alone)
            {
                if(count == 1)
                    result = _translationSource["SplitWillMakeOneFile"];
                else
                    result = string.Format(_translationSource["SplitWillMakeFiles"], count);
            }
            else
            {
                if(count == 1)
                    result = _translationSource["SplitOneFile"];
                else
                    result = string.Format(_translationSource["SplitFiles"], count);
            }
            
            return result;
        }
        
        public string SplitResult => _splitResult.Value; // For the footer summary
        public string SplitResultDetail => _splitResultDetail.Value; // For the tooltip — filename and result
        private readonly ObservableAsPropertyHelper<string> _splitResult;
        private readonly ObservableAsPropertyHelper<string> _splitResultDetail;
        
        public string SelectedFileSplitResult => _selectedFileSplitResult.Value; // For the summary header
        private readonly ObservableAsPropertyHelper<string> _selectedFileSplitResult;

        public ICommand SplitFilesCommand { get; }

        private async Task SplitFiles(IProgress<ProgressReportModel> progress)
        {
            if (!await CheckHasSelectedFiles())
            {
                return;
            }

            var newFileNames = new List<string>();
            var splitFiles = new List<IFile>();
            // Errors are handled inside ExecuteFunctionWithErrorHandling, so the names collected
            // before a failure are still sent on.
            await ExecuteFunctionWithErrorHandling(() => SplitFilesImpl(newFileNames, splitFiles, progress));
            FilesContext.Files.Clear();
            // The naming tab takes the new files under the "AddSplitFiles" contract.
            MessageBus.Current.SendMessage(newFileNames, "AddSplitFiles");
        }

        /// <summary>
        /// Appends to the caller's lists: the output file names of every split and each source file
        /// processed.
        /// </summary>
        private async Task SplitFilesImpl(List<string> newFileNames, List<IFile> splitFiles, IProgress<ProgressReportModel> progress)
        {
            foreach (var fileViewModel in _fileViewModels)
            {
                // Runs over every file in the tab, not just the selected ones, before any
                // splitting starts.
                EnsureFileWriteAccess(fileViewModel.File);
            }

            var report = InitialiseReport();
            progress.Report(report);

            #region Time-consuming code to process split one by one

            foreach (var fileViewModel in FileViewModels.Where(f => f.File.IsSelected))
            {
                var file = fileViewModel.File;
                var startPageIndices = fileViewModel.Pages.Where(p => p.IsFirstPageOfFile).Select(p => p.PageIndex);
                // The PDF work runs on the thread pool so the UI stays responsive; files are still
                // processed one at a time.
                var fileNames = await Task.Run(() => _pdfDocumentService.SplitFile(file, startPageIndices));
                // A null result adds no names but still counts the file as processed.
                newFileNames.AddRange(fileNames ?? new List<string>());
                
                // File was splitted now update file counter in the progress report and then call the Report
                splitFiles.Add(file);
                // Incremented after each file, so with 3 selected files the increment reads 1, 2,
                // then 3 against a maximum of 3.
                report.ProgressIncrement++;
                progress.Report(report);

                #region Smooth processbar

                // A short pause yields between files so the bar can repaint each step.
                await Task.Delay(10);

                #endregion
            }

            #endregion
        }

}
