/*
 * Backs the splitting tab. It mirrors the shared file list into per-file view models, whose page
 * thumbnails let the user mark the pages where new files begin. While the view is active, it
 * follows the selected file, releasing the images of the file that was selected before and
 * starting image rendering for the new one. The split command is enabled only while there are
 * files and no page thumbnail is loading. When run, it checks for selected files, checks write
 * access on every file, splits each selected file at its marked pages on a background thread while
 * reporting progress, then clears the file list and publishes the new file names on the message
 * bus under "AddSplitFiles".
 */
using Microsoft.Extensions.Logging;
using rallezo.Context;
using rallezo.Infrastructure.Extensions;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.Services.Progress.Models;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;

namespace rallezo.ViewModels.Splitting;

public class SplittingViewModel : ContainsFilesTabViewModelBase, IContainsFiles, IActivatableViewModel
{
    private readonly IPdfDocumentService _pdfDocumentService;
    private readonly IServiceProvider _serviceProvider;
    private Progress<ProgressReportModel> _progress;
    private double _progressBarValue;
    private FileViewModel _selectedFileViewModel;

    public ViewModelActivator Activator { get; } = new();

    private readonly CompositeDisposable _disposables = new();

    private readonly ObservableCollectionExtended<FileViewModel> _fileViewModels = new();

    public SplittingViewModel(
        IFilesContext filesContext,
        ILogger<ContainsFilesTabViewModelBase> logger,
        IPdfDocumentService pdfDocumentService,
        TranslationSource translationSource,
        IServiceProvider serviceProvider)
        : base(filesContext, logger, translationSource, "Splitting", "SplittingToolTip")
    {
        _icon = "mdi-format-page-split";
        _pdfDocumentService = pdfDocumentService;
        _serviceProvider = serviceProvider;

        // Automatically updates _fileViewModels when the underlying collection changes
        FilesContext.Files
            .ToObservableChangeSet()
            .Transform(file => ActivatorUtilities.CreateInstance<FileViewModel>(
                serviceProvider,
                file))
            .Bind(_fileViewModels)
            .DisposeMany()
            .Subscribe();

        // These subscriptions are disposed on deactivation. StartWith plus Buffer(2, 1) pairs each
        // selection with the one before it: selecting A and then B yields (null, A) and then (A,
        // B).
        this.WhenActivated(disposables =>
        {
            // Monitor the FilesContext.SelectedFile
            this.WhenAnyValue(vm => vm.FilesContext.SelectedFile)
                .StartWith(default(FileModel)!) // Initial trigger
                .Buffer(2, 1)
                .Select(b => (previousSelectedFile: b[0], selectedFile: b[1]))
                .Subscribe(buffer =>
                {
                    FileModel? selectedFile = buffer.selectedFile;
                    FileModel? previousSelectedFile = buffer.previousSelectedFile;

                    // The previous file is found again by full file name, so its images are
                    // released before the new file starts rendering.
                    if (previousSelectedFile is not null)
                    {
                        var fileVm = FileViewModels.FirstOrDefault(fvm => fvm.FullFileName == previousSelectedFile?.FullFileName);
                        fileVm?.ReleaseImages();
                    }

                    if (selectedFile is null)
                    {
                        SelectedFileViewModel = null;
                        return;
                    }

                    // If no mirrored view model has this name yet, the selection becomes null and
                    // nothing renders.
                    SelectedFileViewModel = FileViewModels
                        .FirstOrDefault(vm => vm.FullFileName == selectedFile.FullFileName);

                    if (SelectedFileViewModel is not null)
                    {
                        SelectedFileViewModel.StartImagesRender();
                    }
                })
                .DisposeWith(disposables);
        });

        // Flattens the pages of all file view models into one set. AutoRefresh re-evaluates the
        // set whenever a page's IsLoading changes. StartWith(false) gives the command a value
        // before any page exists.
        IObservable<bool> anyPagesLoading = _fileViewModels
            .ToObservableChangeSet()
            .TransformMany(fileVm => fileVm.Pages)
            .AutoRefresh(page => page.IsLoading) // monitor property changes
            .ToCollection()
            .Select(pages => pages.Any(page => page.IsLoading))
            .StartWith(false)
            .DistinctUntilChanged();

        // Splitting is enabled only when files exist and no page is loading. DistinctUntilChanged
        // suppresses repeated values.
        IObservable<bool> canSplitFilesObservable = FilesContext.HasFilesObservable
            .CombineLatest(anyPagesLoading, (hasFiles, anyLoading) => hasFiles && !anyLoading)
            .DistinctUntilChanged();

        // The Progress property is read each time the command runs, so a replaced Progress
        // instance is picked up on the next run.
        SplitFilesCommand = ReactiveCommand.CreateFromTask(
            _ => SplitFiles(Progress),
            canSplitFilesObservable);

        // Progress<T> captures the synchronization context of the constructing thread, so
        // OnProgressChanged runs there. The first report sets the bar from a maximum of 100 and an
        // increment of 100 before any split runs.
        _progress = new Progress<ProgressReportModel>();
        Progress.ProgressChanged += OnProgressChanged;
        ((IProgress<ProgressReportModel>)Progress).Report(new ProgressReportModel()
        {
            ProgressMax = 100,
            ProgressIncrement = 100
        });
    }

    public Progress<ProgressReportModel> Progress
    {
        get => _progress;
        set => this.RaiseAndSetIfChanged(ref _progress, value);
    }

    /// <summary>
    /// The maximum is the number of selected files and the increment starts at 0. With three
    /// selected files the reports go 0, 1, 2 and 3 of 3.
    /// </summary>
    private ProgressReportModel InitialiseReport()
    {
        return new()
        {
            CurrentStage = "Initialising",
            ProgressMax = FilesContext.Files.Where(f => f.IsSelected).Count(),
            ProgressIncrement = 0
        };
    }

    private void OnProgressChanged(object? sender, ProgressReportModel e)
    {
        ProgressBarValue = e.ProgressPercentage;
    }

    public double ProgressBarValue
    {
        get => _progressBarValue;
        set => this.RaiseAndSetIfChanged(ref _progressBarValue, value);
    }

    public ObservableCollectionExtended<FileViewModel> FileViewModels => _fileViewModels;

    public FileViewModel SelectedFileViewModel
    {
        get => _selectedFileViewModel;
        set => this.RaiseAndSetIfChanged(ref _selectedFileViewModel, value);
    }

    public ICommand SplitFilesCommand { get; }


    /// <summary>
    /// If the selected-files check fails, nothing is split, cleared or sent. Otherwise the names
    /// gathered by SplitFilesImpl are published after it returns. Clearing Files also removes the
    /// mirrored file view models, and DisposeMany disposes them.
    /// </summary>
    private async Task SplitFiles(IProgress<ProgressReportModel> progress)
    {
        var checkHasSelectedFilesPassed = await CheckHasSelectedFiles();
        if (!checkHasSelectedFilesPassed)
        {
            return;
        }

        var newFileNames = new List<string>();
        await ExecuteFunctionWithErrorHandling(() => SplitFilesImpl(newFileNames, progress));
        FilesContext.Files.Clear();
        MessageBus.Current.SendMessage(newFileNames, "AddSplitFiles");
    }

    private async Task SplitFilesImpl(List<string> newFileNames, IProgress<ProgressReportModel> progress)
    {
        // Write access is checked for every file, selected or not, before any file is split.
        foreach (var fileVm in _fileViewModels)
        {
            EnsureFileWriteAccess(fileVm.File);
        }

        // The same report object is changed and reported again for each file. Because Progress<T>
        // posts reports asynchronously, the handler reads whatever the increment is when the post
        // is processed.
        ProgressReportModel report = InitialiseReport();
        progress.Report(report);
        foreach (var fileViewModel in FileViewModels.Where(f => f.File.IsSelected))
        {
            var file = fileViewModel.File;
            // The query is lazy, so IsFirstPageOfFile is read when SplitFile enumerates it on the
            // thread-pool thread.
            IEnumerable<int> startPageIndices = fileViewModel.Pages
                .Where(p => p.IsFirstPageOfFile)
                .Select(p => p.PageIndex);
            var newNames = await Task.Run(() => _pdfDocumentService.SplitFile(file, startPageIndices));
            // A null result adds no names instead of throwing.
            newFileNames.AddRange(newNames ?? []);

            report.ProgressIncrement++;
            progress.Report(report);
            await Task.Delay(10);
        }
    }
}
