/*
 * Drives the page-arrangement tab. It builds a single-page or booklet pages view model for the
 * chosen display mode, exposes the page-editing commands and gates them on observables. Those
 * observables combine whether files exist, whether any page thumbnail is still loading, and which
 * pages are selected. Each mutating command follows one path: check the selection, ask the user
 * through an Interactions handler where input is needed, pass PrepareProtectedFileAsync, then run
 * an Impl method inside ExecuteStepWithErrorHandling, which calls the PDF service and broadcasts a
 * UiMessages payload. Foldout edits differ: they compute the new layout on the UI thread, write it
 * as file metadata, and roll the page models back if the write fails. Activation state and a stale
 * flag coordinate with InitialiseAsync so the pages view model is rebuilt once the default display
 * mode has been read.
 */
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DynamicData;
using DynamicData.Binding;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using rallezo.Context;
using rallezo.Context.History;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Helpers;
using rallezo.Interactions;
using rallezo.Services;
using rallezo.Lang;
using rallezo.Services.Editor.Models;
using rallezo.Services.Metadata;
using rallezo.Services.Pdf;
using rallezo.Services.Canvas;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Settings;
using rallezo.Utilities;
using FilePickerTypes = rallezo.Utilities.FilePickerTypes;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using ReactiveUI.Primitives.Concurrency;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace rallezo.ViewModels.Pagination;

/// <summary>
/// The Activator drives the WhenActivated block in the constructor, which keeps _isShown and the
/// page rebuild in step with the tab being shown.
/// </summary>
public class PaginationViewModel : ContainsFilesTabViewModelBase, IContainsFiles, IActivatableViewModel
{
    public ViewModelActivator Activator { get; } = new();

    private readonly IPdfDocumentService _pdfDocumentService;
    private readonly IEditorService _editorService;
    private readonly IServiceProvider _serviceProvider;
    private readonly ISettingsService _settingsService;
    private readonly IMetadataService _metadataService;
    private readonly IPdfInitialisationService _pdfInitialisationService;
    /// <summary>
    /// Backing list for the template menu; InitialiseAsync clears and refills it with standard page
    /// templates, so a second initialisation replaces the entries rather than appending.
    /// </summary>
    private ObservableCollection<CanvasTemplateMenuViewModel> _templates = new();
    /// <summary>
    /// The current pages view model. MakePages replaces it as a whole when the mode changes or the
    /// pages are stale; it is never converted between single and booklet in place.
    /// </summary>
    private IPagesViewModel? _pagesViewModel;
    /// <summary>
    /// True between activation and deactivation of the view; InitialiseAsync reads it to decide
    /// whether to rebuild the pages at once or leave that to the next activation.
    /// </summary>
    private bool _isShown;
    /// <summary>
    /// Mode the current PagesViewModel was built for, as opposed to _currentViewMode, the mode
    /// requested through CurrentDisplayMode; comparing the two lets activation skip a rebuild when
    /// nothing changed.
    /// </summary>
    private PaginationDisplayMode _pagesMode;
    /// <summary>
    /// Written by InitialiseAsync after awaits and read in UI-thread callbacks, so it is volatile
    /// to make the write visible across threads; MakePages clears it.
    /// </summary>
    private volatile bool _pagesStale = false;

    private bool _isPropertiesOpen;

    private PaginationDisplayMode _currentViewMode;

    /// <summary>
    /// Most separate runs of selected page numbers the summary lists before it falls back to giving
    /// only the selected count.
    /// </summary>
    private const int MaxRunsListed = 4;

    public PaginationViewModel(IFilesContext filesContext, ILogger<ContainsFilesTabViewModelBase> logger,
        IPdfDocumentService pdfDocumentService, IEditorService editorService, IServiceProvider serviceProvider, ISettingsService settingsService,
        IMetadataService metadataService, IPdfInitialisationService pdfInitialisationService,
        TranslationSource translationSource, ProtectedFileGate protectedFileGate)
        : base(filesContext, logger, translationSource, protectedFileGate, "Pagination", "PaginationToolTip")
    {
        _pdfDocumentService = pdfDocumentService;
        _editorService = editorService;
        _serviceProvider = serviceProvider;
        _settingsService = settingsService;
        _metadataService = metadataService;
        _pdfInitialisationService = pdfInitialisationService;

        _icon = "mdi-book-open-page-variant";

        // Runs on each activation; everything added to disposables is torn down on deactivation,
        // so these subscriptions only live while the tab is shown.
        this.WhenActivated((Action<IDisposable> deactivation) =>
        {
            var disposables = new CompositeDisposable();
            deactivation(disposables);
            _isShown = true;
            // Resets _isShown on deactivation, so InitialiseAsync does not post a rebuild for a
            // hidden tab.
            Disposable.Create(() => _isShown = false)
                .DisposeWith(disposables);
            // WhenAnyValue emits the current mode as soon as it is subscribed, so this also
            // performs the first build. A rebuild happens only when there are no pages yet, they
            // are stale, or the mode differs from _pagesMode; otherwise the existing pages survive
            // re-activation.
            this.WhenAnyValue(vm => vm.CurrentDisplayMode)
                .Subscribe(mode =>
                {
                    if (PagesViewModel is null || _pagesStale || mode != _pagesMode)
                        MakePages(mode);
                })
                .DisposeWith(disposables);
            // Keeps whichever pages view model is current pointed at the selected file; MakePages
            // copies it at creation, so a freshly built instance also starts in sync.
            this.WhenAnyValue(vm => vm.FilesContext.SelectedFile)
                .Subscribe(f =>
                {
                    if (PagesViewModel != null) PagesViewModel.SelectedFile = f;
                })
                .DisposeWith(disposables);
            // Runs after the synchronous first emission above, so on the first activation
            // PagesViewModel has just been built; the thumbnails receive the currently selected
            // file.
            PagesViewModel?.Thumbnails.ShownAgain(FilesContext.SelectedFile);
        });

        // Commands stay disabled while any page is still rendering.
        var isRendering = Observable.Switch(this.WhenAnyValue(vm => vm.PagesViewModel)
            .Where(vm => vm is not null)
            .Select(vm => vm!.Pages)
            .Select(pages => pages
                .ToObservableChangeSet()
                .AutoRefresh(page => page.ShowsLoading)
                .ToCollection()
                .Select(list => list.Any(page => page.ShowsLoading))))
            .StartWith(false)
            .DistinctUntilChanged();

        // True only when files exist and isRendering is false. isRendering follows the current
        // PagesViewModel: Switch drops the old page collection when MakePages swaps view models,
        // AutoRefresh re-evaluates when any page's ShowsLoading changes, and StartWith(false)
        // supplies a value before any pages exist so CombineLatest can emit.
        CommandsEnabledObservable = FilesContext.HasFilesObservable
            .CombineLatest(isRendering, (hasFiles, isRendering) => hasFiles && !isRendering)
            .DistinctUntilChanged();

        // True only when a file is selected and no page is loading; it gates DeletePagesCommand,
        // which works on the selected file.
        var hasSelectedFileOrIsRendering = FilesContext.HasSelectedFileObservable
            .CombineLatest(isRendering, (hasSelectedFile, isRendering) => hasSelectedFile && !isRendering)
            .DistinctUntilChanged();

        TogglePropertiesOpenCommand = ReactiveCommand.Create(TogglePropertiesOpen);
        // Shows a right chevron while the properties pane is open and a left one while it is
        // closed.
        TogglePropertiesButtonIconObservable = this.WhenAnyValue(vm => vm.IsPropertiesOpen)
            .Select(open => open ? "mdi-chevron-right" : "mdi-chevron-left");
        // Insert commands receive the index of the page they were invoked on; the Async methods
        // insert after it by adding one.
        InsertPageFromImageCommand = ReactiveCommand.CreateFromTask<int>(InsertPageFromImageAsync,
            CommandsEnabledObservable);
        InsertPagesFromPdfCommand = ReactiveCommand.CreateFromTask<int>(InsertPagesFromPdfAsync,
            CommandsEnabledObservable);
        InsertPageFromTemplateCommand = ReactiveCommand.CreateFromTask<CreatePageModel>(InsertPageFromTemplateAsync,CommandsEnabledObservable);
        InsertBlankPageForTurnCommand =
            ReactiveCommand.CreateFromTask<int>(InsertBlankPageForTurnAsync, CommandsEnabledObservable);
        InsertFrontCoverCommand =
            ReactiveCommand.CreateFromTask(InsertFrontCoverAsync, CommandsEnabledObservable);
        DuplicatePageCommand = ReactiveCommand.CreateFromTask<int>(DuplicatePageAsync, CommandsEnabledObservable);
        // Has no enabling condition, so it stays usable while pages render; it moves
        // FilesContext.PageIndex directly.
        GoToPageCommand = ReactiveCommand.Create<int>(pageIndex => FilesContext.PageIndex = pageIndex);

        // Current selection of pages. A null PagesViewModel yields an empty list so dependent
        // commands are disabled. AutoRefresh on IsSelected and FoldOutPageType re-filters when
        // either changes, and results are delivered on the main thread.
        var selectedPages = Observable.Switch(this.WhenAnyValue(vm => vm.PagesViewModel)
            .Select(vm => vm switch
            {
                null => Observable.Return<IReadOnlyCollection<PageThumbnailViewModelWithOverlays>>(Array.Empty<PageThumbnailViewModelWithOverlays>()),
                _ => vm.Pages.ToObservableChangeSet()
                    .AutoRefresh(p => p.PageModel.IsSelected)
                    .AutoRefresh(p => p.PageModel.FoldOutPageType)
                    .ToCollection()
                    .Select(pages => pages.Where(p => p.PageModel.IsSelected).ToList())
            }))
            .ObserveOn(RxSchedulers.MainThreadScheduler);

        // Enabled only when commands are enabled and at least one page is selected.
        var pagesSelected = CommandsEnabledObservable
            .CombineLatest(selectedPages, (enabled, selected) => enabled && selected.Count > 0);

        // Example: two selected pages, neither with a foldout, gives false; selecting one page
        // whose FoldOutPageType is Left makes it true.
        var pagesWithFoldoutsSelected = CommandsEnabledObservable
            .CombineLatest(selectedPages, (enabled, selected) => enabled && selected.Any(p => p.PageModel.FoldOutPageType != FoldOutPageType.None));

        DuplicateSelectedPagesCommand = ReactiveCommand.CreateFromTask(DuplicateSelectedPagesAsync, pagesSelected);

        // Summary text for the current pages. AutoRefresh on PageIndex recomputes it after
        // reordering; selected indices are turned into 1-based numbers. Example: 12 pages with
        // indices 0 and 4 selected calls PagesSummaryText(12, [1, 5]).
        _pagesSummary = Observable.Switch(this.WhenAnyValue(vm => vm.PagesViewModel)
            .Select(vm => vm switch
            {
                null => Observable.Return(string.Empty),
                _ => vm.Pages.ToObservableChangeSet()
                    .AutoRefresh(p => p.PageModel.IsSelected)
                    .AutoRefresh(p => p.PageIndex)
                    .ToCollection()
                    .Select(pages => PagesSummaryText(pages.Count,
                        pages.Where(p => p.PageModel.IsSelected).Select(p => p.PageIndex + 1).ToList()))
            }))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .ToProperty(this, x => x.PagesSummary);
        // Enabled only while a selected page carries a foldout; DeletePagesCommand needs a
        // selected file, and the per-page context commands below use the shared gate.
        RemoveSelectedFoldoutsCommand = ReactiveCommand.CreateFromTask(RemoveSelectedFoldoutsAsync, pagesWithFoldoutsSelected);
        DeletePagesCommand = ReactiveCommand.CreateFromTask(DeletePagesAsync, hasSelectedFileOrIsRendering);
        AddLeftFoldoutCommand = ReactiveCommand.CreateFromTask<int>(AddLeftFoldoutAsync, CommandsEnabledObservable);
        // Both directions go through MovePageAsync, which steps a single page by -1 or +1 through
        // StepSelectedPagesAsync.
        MovePageEarlierCommand =
            ReactiveCommand.CreateFromTask<int>(pageIndex => MovePageAsync(pageIndex, -1), CommandsEnabledObservable);
        MovePageLaterCommand =
            ReactiveCommand.CreateFromTask<int>(pageIndex => MovePageAsync(pageIndex, 1), CommandsEnabledObservable);
        DeletePageCommand = ReactiveCommand.CreateFromTask<int>(DeletePageAsync, CommandsEnabledObservable);
        RemovePageFoldoutCommand = ReactiveCommand.CreateFromTask<int>(RemovePageFoldoutAsync, CommandsEnabledObservable);
        AddRightFoldoutCommand = ReactiveCommand.CreateFromTask<int>(AddRightFoldoutAsync, CommandsEnabledObservable);
        // WhenAnyObservable re-subscribes to CanMovePagesForward of whichever PagesViewModel is
        // current, so the enabled state follows the pages view model after each swap.
        MovePagesForwardCommand = ReactiveCommand.CreateFromTask(MovePagesForward,
            this.WhenAnyObservable(vm => vm.PagesViewModel.CanMovePagesForward)
                .WhereNotNull()
                .Select(x => x));
        MovePagesBackwardCommand = ReactiveCommand.CreateFromTask(MovePagesBackward,
            this.WhenAnyObservable(vm => vm.PagesViewModel.CanMovePagesBackward)
                .WhereNotNull()
                .Select(x => x));
        
        // Started without awaiting; the constructor returns before templates and the default
        // display mode are loaded, and InitialiseAsync copes with the tab being shown or not by
        // then.
        _ = InitialiseAsync();
    }

    /// <summary>
    /// Shared gate for most commands: true only while files exist and no page is loading.
    /// </summary>
    public IObservable<bool> CommandsEnabledObservable { get; }

    public IPagesViewModel? PagesViewModel
    {
        get => _pagesViewModel;
        set => this.RaiseAndSetIfChanged(ref _pagesViewModel, value);
    }
    
    /// <summary>
    /// Builds a new pages view model for the mode, resolving its dependencies from the service
    /// provider; Booklet gives BookletPagesViewModel and every other mode SinglePagesViewModel.
    /// </summary>
    private void MakePages(PaginationDisplayMode mode)
    {
        var old = PagesViewModel;
        
        IPagesViewModel newPages = mode switch
        {
            PaginationDisplayMode.Booklet => ActivatorUtilities.CreateInstance<BookletPagesViewModel>(_serviceProvider),
            _ => ActivatorUtilities.CreateInstance<SinglePagesViewModel>(_serviceProvider)
        };
        // The selected file, _pagesMode and the cleared stale flag are all set before the instance
        // is published, so subscribers reacting to the PagesViewModel change see a consistent
        // state.
        newPages.SelectedFile = FilesContext.SelectedFile;
        _pagesMode = mode;
        _pagesStale = false;

        PagesViewModel = newPages;

        // The previous instance is disposed 100 ms later on the main-thread scheduler rather than
        // at once, so the new one is published first and the old one is torn down after.
        if (old is IDisposable disposable)
        {
            RxSchedulers.MainThreadScheduler.Schedule(TimeSpan.FromMilliseconds(100),  disposable.Dispose);
        }
    }
    
    public bool IsPropertiesOpen
    {
        get => _isPropertiesOpen;
        set => this.RaiseAndSetIfChanged(ref _isPropertiesOpen, value);
    }

    public IObservable<string> TogglePropertiesButtonIconObservable { get; }
    public ICommand TogglePropertiesOpenCommand { get; }

    private void TogglePropertiesOpen()
    {
        IsPropertiesOpen = !IsPropertiesOpen;
    }

    public ObservableCollection<CanvasTemplateMenuViewModel> Templates
    {
        get => _templates;
        set => _templates = value;
    }

    public PaginationDisplayMode CurrentDisplayMode 
    {
        get => _currentViewMode;
        set => this.RaiseAndSetIfChanged(ref _currentViewMode, value);
    }

    /// <summary>
    /// A null file passes as true, so only a real file goes through PrepareProtectedFilesAsync,
    /// wrapped in a one-element collection.
    /// </summary>
    private Task<bool> PrepareProtectedFileAsync(IFile? file)
        => file is null ? Task.FromResult(true) : PrepareProtectedFilesAsync([file]);

    public ICommand AddLeftFoldoutCommand { get; }

    /// <summary>
    /// Checks the index against the loaded pages before the protected-file prompt; the left foldout
    /// type is set on the page that was clicked.
    /// </summary>
    private async Task AddLeftFoldoutAsync(int pageIndex)
    {
        var file = FilesContext.SelectedFile;
        if (file is null || PagesViewModel is null || pageIndex < 0 || pageIndex >= PagesViewModel.Pages.Count)
            return;
        if (!await PrepareProtectedFileAsync(FilesContext.SelectedFile))
            return;
        await ExecuteStepWithErrorHandling(HistoryDescription.AddFoldout,
            () => AddLeftFoldoutImpl(pageIndex));
    }

    private void AddLeftFoldoutImpl(int pageIndex)
    {
        AddFoldoutImpl(pageIndex, FoldOutPageType.Left);
    }

    public ICommand AddRightFoldoutCommand { get; }

    /// <summary>
    /// FoldoutSlots.RightFoldoutPageFor maps the clicked index and page count to the index that
    /// receives the Right type; a null result, a missing file or missing pages ends silently with
    /// no prompt.
    /// </summary>
    private async Task AddRightFoldoutAsync(int pageIndex)
    {
        int foldoutPageIndex;
        if (FilesContext.SelectedFile is not null && PagesViewModel is not null &&
            FoldoutSlots.RightFoldoutPageFor(pageIndex, PagesViewModel.Pages.Count) is { } rightFoldoutIndex)
        {
            foldoutPageIndex = rightFoldoutIndex;
        }
        else return;
        if (!await PrepareProtectedFileAsync(FilesContext.SelectedFile))
            return;
        await ExecuteStepWithErrorHandling(HistoryDescription.AddFoldout,
            () => AddFoldoutImpl(foldoutPageIndex, FoldOutPageType.Right));
    }

    /// <summary>
    /// Shared by both foldout sides. Write access is ensured before anything changes.
    /// </summary>
    private void AddFoldoutImpl(int pageIndex, FoldOutPageType side)
    {
        var file = FilesContext.SelectedFile!;
        EnsureFileWriteAccess(file);

        // Work out the new foldout layout on the UI thread, where the page models live, then persist it.
        var before = new List<FoldOutPageType>();
        // The UI-thread invoke blocks until the read, compute and apply steps finish, and before
        // is captured inside it so rollback restores exactly the layout that was replaced. A null
        // from TryAdd throws ServiceException at Warning level, which leaves the invoke before
        // anything is saved.
        var metadataToSave = Dispatcher.UIThread.Invoke(() =>
        {
            before = CurrentFoldOutPageTypes();
            var after = FoldoutSlots.TryAdd(before, pageIndex, side)
                ?? throw new ServiceException("InvalidFoldoutPlacement") { Level = ErrorLevel.Warning };
            return ApplyFoldOutPageTypes(file, after);
        });
        // Persists after leaving the UI thread; only SaveFoldOuts undoes the apply step, and only
        // when the write reports failure.
        SaveFoldOuts(file, metadataToSave, before);
    }

    /// <summary>
    /// Same shape as AddFoldoutImpl, but FoldoutSlots.Remove yields a layout directly, so there is
    /// no invalid-placement exception here.
    /// </summary>
    private void RemoveFoldoutsImpl(IEnumerable<int> pageIndices)
    {
        var file = FilesContext.SelectedFile!;
        EnsureFileWriteAccess(file);

        var before = new List<FoldOutPageType>();
        var metadataToSave = Dispatcher.UIThread.Invoke(() =>
        {
            before = CurrentFoldOutPageTypes();
            return ApplyFoldOutPageTypes(file, FoldoutSlots.Remove(before, pageIndices));
        });
        SaveFoldOuts(file, metadataToSave, before);
    }

    /// <summary>Foldout types of the loaded pages, in page order.</summary>
    private List<FoldOutPageType> CurrentFoldOutPageTypes()
        => PagesViewModel!.Pages.Select(p => p.PageModel?.FoldOutPageType ?? FoldOutPageType.None).ToList();

    /// <summary>
    /// Applies <paramref name="pageTypes"/> (one per page) onto the loaded pages, bumps every page's
    /// <c>FoldOutVersion</c> so all of them re-assemble, and returns the file's resulting foldout
    /// configuration for persisting.
    /// </summary>
    private FoldOutPageModel[] ApplyFoldOutPageTypes(IFile file, IReadOnlyList<FoldOutPageType> pageTypes)
    {
        // Stops at the shorter of the layout and the loaded pages; pages without a PageModel are
        // skipped.
        for (var i = 0; i < pageTypes.Count && i < PagesViewModel!.Pages.Count; i++)
            if (PagesViewModel.Pages[i].PageModel is { } pageModel)
                pageModel.FoldOutPageType = pageTypes[i];

        // ToArray takes the file's foldout models after the assignment above, so the snapshot
        // reflects the new layout.
        var foldOuts = file.FoldOutPageModels.ToArray();
        // Every page is bumped, not only the changed ones, because a foldout change can alter how
        // neighbouring pages are assembled.
        PagesViewModel!.Pages.ToList().ForEach(p => p.PageModel.FoldOutVersion++);
        return foldOuts;
    }

    private void SaveFoldOuts(IFile file, FoldOutPageModel[] foldOuts, IReadOnlyList<FoldOutPageType> before)
    {
        // Writes the snapshot under the rallezo:foldouts key; a false return triggers the rollback
        // below.
        if (!_metadataService.WriteMetadataProperty(file, "rallezo:foldouts", foldOuts))
        {
            // Saving failed: restore the previous layout and re-render the pages.
            Dispatcher.UIThread.Invoke(() =>
            {
                // Rolls back through file.PageModels rather than the pages view model, bounded by
                // the shorter of the two lists, and bumps FoldOutVersion again so the restored
                // layout re-renders.
                for (var i = 0; i < before.Count && i < file.PageModels.Count; i++)
                {
                    file.PageModels[i].FoldOutPageType = before[i];
                    file.PageModels[i].FoldOutVersion++;
                }
            });
        }
    }

    public ICommand InsertPageFromImageCommand { get; }

    /// <summary>
    /// Flow: pick one image, choose a page size in a dialog, pass the protected-file check, then
    /// insert after pageIndex; cancelling either dialog ends without change.
    /// </summary>
    private async Task InsertPageFromImageAsync(int pageIndex)
    {
        if (FilesContext.SelectedFile is null) return;
        var filePickerOpenOptions = new FilePickerOpenOptions()
        {
            Title = _translationSource["ChooseImage"],
            AllowMultiple = false,
            FileTypeFilter = [FilePickerTypes.Images]
        };

        var getPickerResult = Interactions.Interactions.ShowFilePicker.Handle(filePickerOpenOptions);
        var result = await getPickerResult;
        // A null or empty picker result means the user cancelled, and nothing further happens.
        var files = result?.ToList();

        if (files is not null && files.Any())
        {
            var chooseImagePageSizeViewModel = _serviceProvider.GetRequiredService<ChooseImagePageSizeViewModel>();
            // The dialog opens with the default image page size from settings already chosen.
            chooseImagePageSizeViewModel.PageSize = await _settingsService.ReadSettingAsync<ImagePageSize>("PaginationSettings.DefaultImagePageSize");
            
            var contentDialogParamsModel = new ContentDialogParamsModel<ChooseImagePageSizeViewModel>
            (
                _translationSource,
                _translationSource["ChoosePageSize"],
                chooseImagePageSizeViewModel,
                primaryButtonText: _translationSource["OK"],
                closeButtonText: _translationSource["Cancel"]
             );

            var choosePageSizeGetDialogResult =
                Interactions.Interactions.ShowChooseImagePageSizeDialog.Handle(contentDialogParamsModel);
            var pageSize = await choosePageSizeGetDialogResult;
            // A null page size means the dialog was dismissed.
            if (pageSize == null) return;
                
            // SelectedFile is read again after the dialogs, so the insert targets the file
            // selected at this point.
            if (await PrepareProtectedFileAsync(FilesContext.SelectedFile))
                await ExecuteStepWithErrorHandling(HistoryDescription.InsertPages,
                    () => AddNewPageFromImageImpl(FilesContext.SelectedFile!, files[0], pageSize.Value, pageIndex));
        }
    }

    private async Task AddNewPageFromImageImpl(IFile selectedFile, IStorageFile imageFile,
        ImagePageSize pageSize, int pageIndex)
    {
        // TIFF is detected by extension alone, case-insensitively; "Scan.TIFF" gives true and
        // "scan.png" false.
        var isTiff = imageFile.Name.EndsWith(".tif", StringComparison.OrdinalIgnoreCase) ||
                     imageFile.Name.EndsWith(".tiff", StringComparison.OrdinalIgnoreCase);

        // The stream is disposed as soon as AddNewPageFromImage returns, so the service has to
        // finish reading within that call.
        await using (var stream = await imageFile.OpenReadAsync())
        {
            _pdfDocumentService.AddNewPageFromImage(selectedFile, stream, pageSize, pageIndex + 1, isTiff);
        }

        // Example: invoked on index 2, the image becomes index 3, and PagesInserted reports index
        // 3 with a count of 1.
        UiMessages.Send(new PagesInsertedPayload(selectedFile.FullFileName, pageIndex + 1, 1), "PagesInserted");
    }

    public ICommand InsertPagesFromPdfCommand { get; }

    /// <summary>
    /// Flow: pick a source PDF, load its pages, let the user choose pages in a multi-select dialog,
    /// then insert them after pageIndex.
    /// </summary>
    private async Task InsertPagesFromPdfAsync(int pageIndex)
    {
        if (FilesContext.SelectedFile is null) return;

        var filePickerOpenOptions = new FilePickerOpenOptions()
        {
            Title = _translationSource["ChoosePdf"],
            AllowMultiple = false,
            FileTypeFilter = [FilePickerFileTypes.Pdf]
        };

        var getSourcePickerResult = Interactions.Interactions.ShowFilePicker.Handle(filePickerOpenOptions);
        var sourcePickerResult = await getSourcePickerResult;
        var sourceFiles = sourcePickerResult?.ToList();

        if (sourceFiles is not null && sourceFiles.Any())
        {
            // The source model is built from the picked local path and initialised on the thread
            // pool, so the UI stays responsive; SetPages runs only after that finishes.
            var sourceFileModel = new PDFFileModel(sourceFiles[0].Path.LocalPath);
            await Task.Run(() => _pdfInitialisationService.InitialisePages(sourceFileModel));

            var viewModel = _serviceProvider.GetRequiredService<ChoosePdfPagesViewModel>();
            viewModel.SetPages(sourceFileModel);
            var contentDialogParamsModel = new ContentDialogParamsModel<ChoosePdfPagesViewModel>
            (
                _translationSource,
                _translationSource["ChoosePages"],
                viewModel,
                primaryButtonText: _translationSource["OK"],
                closeButtonText: _translationSource["Cancel"]
            );

            var getPagesDialogResult =
                Interactions.Interactions.ShowChoosePdfPagesDialog.Handle(contentDialogParamsModel);
            // Indices come from the dialog's multi-selection; a null result ends without change.
            var pageIndices = (await getPagesDialogResult)?.ToList();
            if (pageIndices != null)
                if (await PrepareProtectedFileAsync(FilesContext.SelectedFile))
                {
                    // The insert position is pageIndex + 1; invoked on index 0 with three chosen
                    // pages, they occupy indices 1 to 3.
                    await ExecuteStepWithErrorHandling(HistoryDescription.InsertPages,
                        () => InsertPagesFromPdfImpl(sourceFileModel, FilesContext.SelectedFile!, pageIndices,
                            pageIndex + 1));
                }
        }
    }

    private void InsertPagesFromPdfImpl(IFile sourceFileModel, IFile targetFileModel, List<int> pageIndices,
        int targetPageIndex)
    {
        _pdfDocumentService.InsertPages(sourceFileModel, targetFileModel, pageIndices, targetPageIndex);
        // Reports the insert position and the number of pages taken from the source.
        UiMessages.Send(new PagesInsertedPayload(targetFileModel.FullFileName, targetPageIndex, pageIndices.Count), "PagesInserted");
    }

    public ICommand InsertBlankPageForTurnCommand { get; }

    private async Task InsertBlankPageForTurnAsync(int pageIndex)
    {
        // The blank page for a page turn goes after the invoked page; the front cover below always
        // goes to index 0.
        await InsertPageFromTemplateAsync(DefaultCanvasTemplateSettings.BlankPageForTurnCanvasTemplateId, pageIndex + 1);
    }

    public ICommand InsertFrontCoverCommand { get; }

    private async Task InsertFrontCoverAsync()
    {
        await InsertPageFromTemplateAsync(DefaultCanvasTemplateSettings.FrontCoverCanvasTemplateId, 0);
    }
    
    public ICommand InsertPageFromTemplateCommand { get; }

    private async Task InsertPageFromTemplateAsync(CreatePageModel model)
    {
        // CreatePageModel carries the template and the invoked page; adding one inserts after that
        // page.
        await InsertPageFromTemplateAsync(model.TemplateId, model.PageIndex + 1);
    }
    
    /// <summary>
    /// Here pageIndex is already the final insert position; callers add one themselves where
    /// needed.
    /// </summary>
    private async Task InsertPageFromTemplateAsync(Guid templateId, int pageIndex)
    {
        if (FilesContext.SelectedFile is null) return;
        var canvasTemplateModel = await _editorService.GetCanvasTemplateAsync(templateId);
        // SelectedFile is checked again after the await, since the selection can change while the
        // template loads.
        if (canvasTemplateModel is null || FilesContext.SelectedFile is null) return;
        // The returned names are matched by the string literals used in the missing flags below.
        var missingWorkComponents = _editorService.GetWorkComponentsUsedForCanvasTemplate(canvasTemplateModel);
        var viewModel = _serviceProvider.GetRequiredService<MissingWorkDetailsViewModel>();
        // Prefills the dialog with the file's current work details; absent details become empty
        // strings.
        viewModel.Title = FilesContext.SelectedFile.WorkDetails?.Title ?? "";
        viewModel.Edition = FilesContext.SelectedFile.WorkDetails?.Edition ?? "";
        viewModel.ComposerFirstName = FilesContext.SelectedFile.WorkDetails?.ComposerFirstName ?? "";
        viewModel.ComposerLastName = FilesContext.SelectedFile.WorkDetails?.ComposerLastName ?? "";
        viewModel.ArrangerFirstName = FilesContext.SelectedFile.WorkDetails?.ArrangerFirstName ?? "";
        viewModel.ArrangerLastName = FilesContext.SelectedFile.WorkDetails?.ArrangerLastName ?? "";
        viewModel.OrchestratorFirstName = FilesContext.SelectedFile.WorkDetails?.OrchestratorFirstName ?? "";
        viewModel.OrchestratorLastName = FilesContext.SelectedFile.WorkDetails?.OrchestratorLastName ?? "";
        viewModel.WorkNumber = FilesContext.SelectedFile.WorkDetails?.WorkNumber ?? "";
        viewModel.Season = FilesContext.SelectedFile.WorkDetails?.Season ?? "";
        viewModel.Series = FilesContext.SelectedFile.WorkDetails?.Series ?? "";
        
        // A flag is set only when the template uses that component and the current value is blank.
        // Example: a template using "Title" with a title of "  " sets TitleMissing; Season stays
        // false if the template does not use it, even when blank.
        viewModel.TitleMissing  = missingWorkComponents.Contains("Title") && string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.Title);
        viewModel.EditionMissing = missingWorkComponents.Contains("Edition") && string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.Edition);
        viewModel.ComposerLastNameMissing  = missingWorkComponents.Contains("ComposerLastName") && string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.ComposerLastName);
        viewModel.ComposerFirstNameMissing = missingWorkComponents.Contains("ComposerFirstName") && string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.ComposerFirstName);
        viewModel.OrchestratorLastNameMissing = missingWorkComponents.Contains("OrchestratorLastName") && string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.OrchestratorLastName);
        viewModel.OrchestratorFirstNameMissing = missingWorkComponents.Contains("OrchestratorFirstName") && string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.OrchestratorFirstName);
        viewModel.ArrangerLastNameMissing = missingWorkComponents.Contains("ArrangerLastName") && string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.ArrangerLastName);
        viewModel.ArrangerFirstNameMissing = missingWorkComponents.Contains("ArrangerFirstName") && string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.ArrangerFirstName);
        viewModel.WorkNumberMissing  = missingWorkComponents.Contains("WorkNumber") && string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.WorkNumber);
        viewModel.SeasonMissing  = missingWorkComponents.Contains("Season") && string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.Season);
        viewModel.SeriesMissing  = missingWorkComponents.Contains("Series") && string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.Series);
        
        viewModel.EnableValidation = true;
        
        // The dialog is shown only when a used component is blank; otherwise the insert goes ahead
        // directly.
        if (viewModel.HasMissingProperties)
        {
            var contentDialogParamsModel = new ContentDialogParamsModel<MissingWorkDetailsViewModel>
            (
                _translationSource,
                _translationSource["MissingWorkDetails"],
                viewModel,
                primaryButtonText: _translationSource["OK"],
                closeButtonText: _translationSource["Cancel"]
            );
        
            var getDetailsDialogResult = Interactions.Interactions.ShowMissingWorkDetailsDialog.Handle(contentDialogParamsModel);
            var workDetails = await getDetailsDialogResult;
            if (workDetails is null) return;
            // A null dialog result cancels the insert. Otherwise the returned details replace the
            // file's work details before the protected-file check.
            FilesContext.SelectedFile.WorkDetails = workDetails;
        }
        
        if (await PrepareProtectedFileAsync(FilesContext.SelectedFile)) 
            await ExecuteStepWithErrorHandling(HistoryDescription.InsertPages,
                () => InsertPagesFromTemplateImplAsync(FilesContext.SelectedFile!, canvasTemplateModel, pageIndex));
    }

    private async Task InsertPagesFromTemplateImplAsync(IFile targetFileModel,
        CanvasTemplateModel canvasTemplateModel, int pageIndex)
    {
        // The template page is created at pageIndex, and PagesInserted reports that index with a
        // count of 1.
        await _pdfDocumentService.AddNewPageFromCanvasTemplateAsync(targetFileModel, canvasTemplateModel, pageIndex);
        UiMessages.Send(new PagesInsertedPayload(targetFileModel.FullFileName, pageIndex, 1), "PagesInserted");
    }

    public ICommand GoToPageCommand { get; }

    public ICommand DuplicatePageCommand { get; }

    /// <summary>
    /// Duplicates the single page it was invoked on, after the protected-file check.
    /// </summary>
    private async Task DuplicatePageAsync(int pageIndex)
    {
        if (FilesContext.SelectedFile is null) return;

        if (await PrepareProtectedFileAsync(FilesContext.SelectedFile))
            await ExecuteStepWithErrorHandling(HistoryDescription.DuplicatePages,
                () => DuplicatePageImpl(FilesContext.SelectedFile!, pageIndex));
    }

    private void DuplicatePageImpl(IFile targetFileModel, int pageIndexToDuplicate)
    {
        _pdfDocumentService.DuplicatePage(targetFileModel, pageIndexToDuplicate);
        // PageNumber and NumPages are read after the duplication, so the payload carries the page
        // count including the copy.
        UiMessages.Send(new PageDuplicatedPayload(targetFileModel.FullFileName, pageIndexToDuplicate, FilesContext.PageNumber, targetFileModel.NumPages), "PageDuplicated");
    }

    private readonly ObservableAsPropertyHelper<string> _pagesSummary;
    public string PagesSummary => _pagesSummary.Value;

    /// <summary>
    /// Returns empty for no pages. Examples: 12 pages and no selection gives the PagesCountMany
    /// text with 12; selection [5] gives the total, a dot, and the PagesSelectedOne text with 5.
    /// </summary>
    private string PagesSummaryText(int count, List<int> selected)
    {
        if (count == 0) return string.Empty;

        var total = count == 1 ? _translationSource["PagesCountOne"]
                                : string.Format(_translationSource["PagesCountMany"], count);
        if (selected.Count == 0) return total;

        // With more runs than MaxRunsListed, only the selected count is shown; otherwise
        // PageRanges.Describe lists the numbers.
        var runs = PageRanges.Runs(selected);
        var selection = selected.Count == 1
            ? string.Format(_translationSource["PagesSelectedOne"], selected[0])
            : runs.Count <= MaxRunsListed
                ? string.Format(_translationSource["PagesSelectedMany"], selected.Count, PageRanges.Describe(selected))
                : string.Format(_translationSource["PagesSelectedManyUnlisted"], selected.Count);

        return $"{total} · {selection}";
    }

    public ICommand DuplicateSelectedPagesCommand { get; }

    private async Task DuplicateSelectedPagesAsync()
    {
        if (FilesContext.SelectedFile is not {} file || PagesViewModel is null) return;

        // Indices go highest first, as DuplicatePagesImpl expects; selected indices 1 and 4 become
        // [4, 1].
        var pageIndices = PagesViewModel.Pages
            .Where(p => p.PageModel.IsSelected)
            .Select(p => p.PageIndex)
            .OrderDescending()
            .ToList();
        if (pageIndices.Count > 0)
            if (await PrepareProtectedFileAsync(file))
                await ExecuteStepWithErrorHandling(HistoryDescription.DuplicatePages,
                    () => DuplicatePagesImpl(file, pageIndices));
    }

    // Remove the foldout(s) on the selected pages.
    public ICommand RemoveSelectedFoldoutsCommand { get; }

    private async Task RemoveSelectedFoldoutsAsync()
    {
        if (FilesContext.SelectedFile is not { } file || PagesViewModel is null) return;
        // Only selected pages that carry a foldout are passed on, highest index first.
        var pageIndices = PagesViewModel.Pages
            .Where(p => p.PageModel.IsSelected && p.PageModel.FoldOutPageType != FoldOutPageType.None)
            .Select(p => p.PageIndex)
            .OrderDescending()
            .ToList();
        if (pageIndices.Count > 0)
            if (await PrepareProtectedFileAsync(file))
                await ExecuteStepWithErrorHandling(HistoryDescription.RemoveFoldouts,
                    () => RemoveFoldoutsImpl(pageIndices));
    }

    private void DuplicatePagesImpl(IFile targetFileModel, List<int> pageIndicesDescending)
    {
        // One PageDuplicated message is sent per index, in the same descending order, after all
        // duplicates are made.
        _pdfDocumentService.DuplicatePages(targetFileModel, pageIndicesDescending);
        foreach (var pageIndex in pageIndicesDescending)
            UiMessages.Send(new PageDuplicatedPayload(targetFileModel.FullFileName, pageIndex, FilesContext.PageNumber, targetFileModel.NumPages), "PageDuplicated");
    }

    public ICommand DeletePagesCommand { get; }

    /// <summary>
    /// Deletes every selected page after three guards and a confirmation dialog.
    /// </summary>
    private async Task DeletePagesAsync()
    {
        if (FilesContext.SelectedFile is null || PagesViewModel is null)
        {
            await Interactions.Interactions.ShowContentDialog.Handle(
                ContentDialogParamsModel<string>.Error(_translationSource, _translationSource["PleaseSelectAFile"]));
            return;
        }

        // This is a deferred query over the pages, so it is re-evaluated each time it is
        // enumerated, including inside DeletePagesImpl.
        var pageIndicesToDelete = PagesViewModel.Pages.Where(p => p.PageModel.IsSelected).Select(p => p.PageIndex);
        if (!pageIndicesToDelete.Any())
        {
            await Interactions.Interactions.ShowContentDialog.Handle(
                ContentDialogParamsModel<string>.Error(_translationSource, _translationSource["PleaseSelectAPageToDelete"]));
            return;
        }

        // At least one page must remain: with 5 pages and all 5 selected, the error is shown and
        // nothing is deleted.
        if (pageIndicesToDelete.Count() >= FilesContext.SelectedFile.NumPages)
        {
            await Interactions.Interactions.ShowContentDialog.Handle(
                ContentDialogParamsModel<string>.Error(_translationSource, _translationSource["CannotDeleteAllPages"]));
            return;
        }
        
        // The same range text is used in the confirmation, the history entry and the PagesRemoved
        // message.
        var pageNumbersString = PageRangeHelper.GetPageRangeFromPageIndices(pageIndicesToDelete);
        var contentDialogParamsModel = ContentDialogParamsModel<string>.Confirm
        (
            _translationSource,
            _translationSource.GetStringWithLiteralArguments("DeletePagesConfirmation", pageNumbersString),
            null,
            _translationSource["Delete"],
            _translationSource["Cancel"]
        );
        

        var getDialogResult = Interactions.Interactions.ShowContentDialog.Handle(contentDialogParamsModel);
        var result = await getDialogResult;

        // Only the primary (Delete) button proceeds; Cancel or dismissal leaves the file
        // unchanged.
        if (result == FAContentDialogResult.Primary)
            if (await PrepareProtectedFileAsync(FilesContext.SelectedFile))
                await ExecuteStepWithErrorHandling(HistoryDescription.DeletePages(pageNumbersString),
                    () => DeletePagesImpl(pageIndicesToDelete, pageNumbersString));
    }

    private void DeletePagesImpl(IEnumerable<int> pageIndicesToDelete, string pageNumbersString)
    {
        _pdfDocumentService.DeletePages(FilesContext.SelectedFile, pageIndicesToDelete);
        // Example: viewing page 10 of 10 and deleting pages 9 and 10 leaves 8 pages; 10 > 8, so
        // PageIndex becomes 7.
        if (FilesContext.PageNumber > FilesContext.SelectedFile!.NumPages)
        {
            var lastPageIndex = FilesContext.SelectedFile.NumPages - 1;
            // The page index is set through PagesUiThread, so the UI-bound change runs on the UI
            // thread even though the step may run elsewhere.
            PagesUiThread.Run(() => FilesContext.PageIndex = lastPageIndex);
        }

        UiMessages.Send(new PagesRemovedPayload(FilesContext.SelectedFile.FullFileName, pageNumbersString),
            "PagesRemoved");
    }

    public ICommand MovePageEarlierCommand { get; }
    public ICommand MovePageLaterCommand { get; }
    public ICommand DeletePageCommand { get; }
    public ICommand RemovePageFoldoutCommand { get; }

    private async Task MovePageAsync(int pageIndex, int step)
    {
        if (FilesContext.SelectedFile is { } file)
            await StepSelectedPagesAsync(file, [pageIndex], step);
    }

    /// <summary>Delete one page from the context menu.</summary>
    private async Task DeletePageAsync(int pageIndex)
    {
        if (FilesContext.SelectedFile is null || PagesViewModel is null)
        {
            await Interactions.Interactions.ShowContentDialog.Handle(
                ContentDialogParamsModel<string>.Error(_translationSource, _translationSource["PleaseSelectAFile"]));
            return;
        }

        // An out-of-range index returns silently; a one-page file gets the same error as deleting
        // all pages.
        if (pageIndex < 0 || pageIndex >= FilesContext.SelectedFile.NumPages) return;

        if (FilesContext.SelectedFile.NumPages <= 1)
        {
            await Interactions.Interactions.ShowContentDialog.Handle(
                ContentDialogParamsModel<string>.Error(_translationSource, _translationSource["CannotDeleteAllPages"]));
            return;
        }

        var pageNumbersString = PageRangeHelper.GetPageRangeFromPageIndices(new[] { pageIndex });
        var contentDialogParamsModel = ContentDialogParamsModel<string>.Confirm
        (
            _translationSource,
            _translationSource.GetStringWithLiteralArguments("DeletePagesConfirmation", pageNumbersString),
            null,
            _translationSource["Delete"],
            _translationSource["Cancel"]
        );

        var result = await Interactions.Interactions.ShowContentDialog.Handle(contentDialogParamsModel);
        if (result == FAContentDialogResult.Primary && await PrepareProtectedFileAsync(FilesContext.SelectedFile))
            await ExecuteStepWithErrorHandling(HistoryDescription.DeletePages(pageNumbersString),
                () => DeletePagesImpl(new[] { pageIndex }, pageNumbersString));
    }

    /// <summary>Remove the foldout from the page.</summary>
    private async Task RemovePageFoldoutAsync(int pageIndex)
    {
        if (FilesContext.SelectedFile is not { } file || PagesViewModel is null) return;
        // The page is found by its PageIndex; the pattern below also rejects a missing PageModel
        // and pages without a foldout.
        var page = PagesViewModel.Pages.FirstOrDefault(p => p.PageIndex == pageIndex);
        if (page?.PageModel is not { FoldOutPageType: not FoldOutPageType.None }) return;

        if (await PrepareProtectedFileAsync(file))
            await ExecuteStepWithErrorHandling(HistoryDescription.RemoveFoldouts,
                () => RemoveFoldoutsImpl([pageIndex]));
    }

    public ICommand MovePagesForwardCommand { get; set; }

    private async Task MovePagesForward()
    {
        // Moves all selected pages one step later; a missing file or an empty selection shows an
        // error dialog.
        if (FilesContext.SelectedFile is null || PagesViewModel is null)
        {
            await Interactions.Interactions.ShowContentDialog.Handle(
                ContentDialogParamsModel<string>.Error(_translationSource, _translationSource["PleaseSelectAFile"]));
            return;
        }

        var pageIndicesToMove = PagesViewModel.Pages.Where(p => p.PageModel.IsSelected).Select(p => p.PageIndex)
            .ToList();
        if (!pageIndicesToMove.Any())
        {
            await Interactions.Interactions.ShowContentDialog.Handle(
                ContentDialogParamsModel<string>.Error(_translationSource, _translationSource["PleaseSelectAPageToMove"]));
            return;
        }

        await StepSelectedPagesAsync(FilesContext.SelectedFile, pageIndicesToMove, 1);
    }

    public ICommand MovePagesBackwardCommand { get; set; }

    /// <summary>
    /// Mirror of MovePagesForward with a step of -1.
    /// </summary>
    private async Task MovePagesBackward()
    {
        if (FilesContext.SelectedFile is null || PagesViewModel is null)
        {
            await Interactions.Interactions.ShowContentDialog.Handle(
                ContentDialogParamsModel<string>.Error(_translationSource, _translationSource["PleaseSelectAFile"]));
            return;
        }

        var pageIndicesToMove = PagesViewModel.Pages.Where(p => p.PageModel.IsSelected).Select(p => p.PageIndex)
            .ToList();
        if (!pageIndicesToMove.Any())
        {
            await Interactions.Interactions.ShowContentDialog.Handle(
                ContentDialogParamsModel<string>.Error(_translationSource, _translationSource["PleaseSelectAPageToMove"]));
            return;
        }

        await StepSelectedPagesAsync(FilesContext.SelectedFile, pageIndicesToMove, -1);
    }

    private async Task StepSelectedPagesAsync(IFile file, List<int> pageIndices, int step)
    {
        // PageMoves.StepEach returns null when no move is possible, which ends here before any
        // protected-file prompt.
        var newIndices = PageMoves.StepEach(file.NumPages, pageIndices, step);
        if (newIndices is null) return;
        if (await PrepareProtectedFileAsync(file))
            await ExecuteStepWithErrorHandling(HistoryDescription.MovePages, () =>
            {
                // ReorderPages receives the new order, and the PagesMoved message carries the same
                // order.
                _pdfDocumentService.ReorderPages(file, newIndices);
                UiMessages.Send(new PagesMovedPayload(file.FullFileName, newIndices), "PagesMoved");
            });
    }

    /// <summary>
    /// Moves <paramref name="pageIndices"/> as a block so it starts at <paramref name="blockStart"/> — the drop target
    /// resolved by the drag and drop behaviour. The other pages fill the remaining positions in order.
    /// No-ops unless the drop changes the document order.
    /// </summary>
    public async Task MovePagesToAsync(IReadOnlyCollection<int> pageIndices, int blockStart)
    {
        if (FilesContext.SelectedFile is not { } file || pageIndices.Count == 0)
            return;

        // The new order is computed only to test whether the drop changes anything; MovePagesImpl
        // computes it again for the message.
        if (!PageMoves.ChangesOrder(PageMoves.NewIndices(file.NumPages, pageIndices, blockStart)))
            return;

        if (await PrepareProtectedFileAsync(file))
            await ExecuteStepWithErrorHandling(HistoryDescription.MovePages,
                () => MovePagesImpl(file, pageIndices.ToList(), blockStart));
    }

    private void MovePagesImpl(IFile file, List<int> pageIndicesToMove, int targetPageIndex)
    {
        var newIndices = PageMoves.NewIndices(file.NumPages, pageIndicesToMove, targetPageIndex);
        // The service moves the pages from the original indices and target; newIndices, computed
        // beforehand from the same input, only feeds the PagesMoved message.
        _pdfDocumentService.MovePages(file, pageIndicesToMove, targetPageIndex);
        UiMessages.Send(new PagesMovedPayload(file.FullFileName, newIndices), "PagesMoved");
    }

    public override async Task InitialiseAsync()
    {
        // Only page templates (those that make a new page) are loaded into the menu.
        var templates = await _editorService.GetCanvasTemplatesAsync(null, PageType.NewPage);
        
        Templates.Clear();
        Templates.AddRange(templates.Select(t => new CanvasTemplateMenuViewModel { Id = t.Id, DisplayName = t.DisplayName }));
        
        var defaultDisplayMode = await _settingsService.ReadSettingAsync<PaginationDisplayMode>("PaginationSettings.DefaultDisplayMode");
        
        // Mark the pages stale so they are rebuilt; a shown tab rebuilds them now.
        _pagesStale = true;
        CurrentDisplayMode = defaultDisplayMode;
        // If the read mode equals the current one, setting CurrentDisplayMode raises nothing, so
        // the post still rebuilds a shown tab; its second stale check skips the rebuild if the
        // mode subscription already ran MakePages.
        if (_isShown)
            Dispatcher.UIThread.Post(() => { if (_isShown && _pagesStale) MakePages(CurrentDisplayMode); });
    }

    /// <summary>
    /// Runner used by DeletePagesImpl to set the page index on the UI thread; it is shared by all
    /// instances.
    /// </summary>
    private static readonly AvaloniaUiThread PagesUiThread = new();
}
