/*
 * Drives a pagination tab for the selected file. It keeps a pages view model that matches the
 * chosen display mode and exposes commands to insert, duplicate, delete and move pages, and to
 * mark foldout pages. Most commands are enabled only while files exist and no page of the current
 * pages view model is loading. Each edit goes through ExecuteFunctionWithErrorHandling, calls the
 * PDF document service, and then posts a MessageBus message named after the change. Foldout edits
 * shift FoldOutPageType values along the page list, write the file's foldout models to metadata,
 * and bump every page's FoldOutVersion.
 */
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia.Platform.Storage;
using DynamicData;
using DynamicData.Binding;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using rallezo.Domain.Entities;
using rallezo.Context;
using rallezo.Infrastructure;
using rallezo.Infrastructure.Helpers;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Metadata;
using rallezo.Services.Pdf;
using rallezo.Services.Settings;
using rallezo.Utilities;
using ReactiveUI;

namespace rallezo.ViewModels.Pagination;

public class PaginationViewModel : ContainsFilesTabViewModelBase, IContainsFiles, IActivatableViewModel
{
    /// <summary>
    /// Activation context consumed by WhenActivated in the constructor; the two subscriptions made
    /// there live only while the view is active.
    /// </summary>
    public ViewModelActivator Activator { get; } = new();
    private readonly IPdfDocumentService _pdfDocumentService;
    private readonly IEditorService _editorService;
    private readonly IServiceProvider _serviceProvider;
    private readonly ISettingsService _settingsService;
    private readonly IMetadataService _metadataService;
    private readonly IPdfInitialisationService _pdfInitialisationService;

    /// <summary>
    /// Backing list for the template menu, filled by InitialiseAsync. The setter swaps the
    /// reference without raising a change notification.
    /// </summary>
    private ObservableCollection<CanvasTemplateMenuViewModel> _templates = [];
    /// <summary>
    /// Backing field for PagesViewModel, replaced whenever CurrentDisplayMode changes.
    /// </summary>
    private IPagesViewModel? _pagesViewModel;

    public PaginationViewModel(
        IFilesContext filesContext, 
        ILogger<ContainsFilesTabViewModelBase> logger,
        IPdfDocumentService pdfDocumentService,
        IEditorService editorService,
        IServiceProvider serviceProvider,
        ISettingsService settingsService,
        IMetadataService metadataService,
        IPdfInitialisationService pdfInitialisationService,
        TranslationSource translationSource) : base(filesContext, logger, translationSource, "Pagination",
        "PaginationToolTip")
    {
        _pdfDocumentService = pdfDocumentService;
        _editorService = editorService;
        _serviceProvider = serviceProvider;
        _settingsService = settingsService;
        _metadataService = metadataService;
        _pdfInitialisationService = pdfInitialisationService;
        
        _icon = "mdi-book-open-page-variant"; 
        
        // Subscriptions registered here are disposed when the view deactivates, so the file and
        // mode tracking below runs only while active.
        this.WhenActivated(disposables =>
        {
            // Forwards each newly selected file to the current pages view model. When none exists
            // yet the value is dropped, because the display-mode handler seeds new instances with
            // FilesContext.SelectedFile itself.
            this
                .WhenAnyValue(vm => vm.FilesContext.SelectedFile)
                .Subscribe(f =>
                {
                    if (PagesViewModel != null)
                    {
                        PagesViewModel.SelectedFile = f;
                    }
                })
                .DisposeWith(disposables);

            this
                .WhenAnyValue(vm => vm.CurrentDisplayMode)
                .Subscribe(props =>
                {
                    // Builds a fresh pages view model for the mode: Booklet gives
                    // BookletPagesViewModel, and every other value falls to SinglePagesViewModel.
                    // The old instance is captured first so it can be released after the swap.
                    var oldVm = PagesViewModel;
                    IPagesViewModel newVm = props switch
                    {
                        PaginationDisplayMode.Booklet => ActivatorUtilities.CreateInstance<BookletPagesViewModel>(_serviceProvider),
                        _ => ActivatorUtilities.CreateInstance<SinglePagesViewModel>(_serviceProvider)
                    };
                    newVm.SelectedFile = FilesContext.SelectedFile;
                    PagesViewModel = newVm;
                    // Disposal is deferred by 100 ms on the main-thread scheduler and queued only
                    // after PagesViewModel already points at the new instance, so the old one
                    // outlives the switch briefly.
                    if (oldVm is IDisposable d)
                        RxApp.MainThreadScheduler.Schedule(TimeSpan.FromMilliseconds(100), () => d.Dispose());
                })
                .DisposeWith(disposables);
        });
        

        // True while any page of the current pages view model is loading. AutoRefresh re-evaluates
        // the Any check when a page's IsLoading flips, Switch drops the previous view model's page
        // stream when PagesViewModel changes, and StartWith(false) supplies a value before any
        // view model exists.
        var isRenderingObservable = this.WhenAnyValue(vm => vm.PagesViewModel)
            .Where(vm => vm != null)
            .Select(vm => vm!.Pages)
            .Select(pages => pages.ToObservableChangeSet()
                .AutoRefresh(p => p.IsLoading)
                .ToCollection()
                .Select(list => list.Any(page => page.IsLoading)))
            .Switch()
            .StartWith(false)
            .DistinctUntilChanged();
        
        // Gate for most page commands: enabled only when files exist and nothing is rendering. For
        // example, hasFiles true with isRendering true yields false, and DistinctUntilChanged
        // suppresses repeats.
        CommandsEnabledObservable = FilesContext.HasFilesObservable.CombineLatest(isRenderingObservable,
            (hasFiles, isRendering) => hasFiles && !isRendering).DistinctUntilChanged();
        
        // Delete is gated on a selected file rather than on any file being present, again combined
        // with the rendering state.
        var deleteCommandEnabled = FilesContext.HasSelectedFileObservable.CombineLatest(isRenderingObservable,
            (hasSelectedFile, isRendering) => hasSelectedFile && !isRendering).DistinctUntilChanged();
        
        TogglePropertiesOpenCommand = ReactiveCommand.Create(TogglePropertiesOpen);
        // Maps the properties-pane state to a chevron icon: right when open, left when closed.
        TogglePropertiesButtonIconObservable = this
            .WhenAnyValue(vm => vm.IsPropertiesOpen)
            .Select(open => open ? "mdi-chevron-right" : "mdi-chevron-left");
        
        InsertPageFromImageCommand =
            ReactiveCommand.CreateFromTask<int>(InsertPageFromImageAsync, CommandsEnabledObservable);

        InsertPagesFromPdfCommand =
            ReactiveCommand.CreateFromTask<int>(InsertPagesFromPdfAsync, CommandsEnabledObservable);

        InsertPageFromTemplateCommand =
            ReactiveCommand.CreateFromTask<CreatePageModel>(InsertPageFromTemplateAsync,
                CommandsEnabledObservable);

        InsertBlankPageForTurnCommand = ReactiveCommand.CreateFromTask<int>(InsertBlankPageForTurnAsync,
            CommandsEnabledObservable);
        
        InsertFrontCoverCommand = ReactiveCommand.CreateFromTask(InsertFrontCoverAsync, CommandsEnabledObservable);
        
        DuplicatePageCommand = ReactiveCommand.CreateFromTask<int>(DuplicatePageAsync,
            CommandsEnabledObservable);

        DeletePagesCommand =
            ReactiveCommand.CreateFromTask(DeletePagesAsync, deleteCommandEnabled);

        AddLeftFoldoutCommand = ReactiveCommand.CreateFromTask<int>(AddLeftFoldoutAsync,
            CommandsEnabledObservable);
        AddRightFoldoutCommand = ReactiveCommand.CreateFromTask<int>(AddRightFoldoutAsync,
            CommandsEnabledObservable);
        RemoveFoldoutCommand =
            ReactiveCommand.CreateFromTask<int>(RemoveFoldoutAsync,
                CommandsEnabledObservable);

        // WhenAnyObservable resubscribes to the CanMovePagesForward stream of whichever pages view
        // model is current. The move commands use only this stream and not
        // CommandsEnabledObservable.
        var canMovePagesForwardObservable = this.WhenAnyObservable(vm =>
                vm.PagesViewModel.CanMovePagesForward)
            .WhereNotNull()
            .Select(x => x);
        
        MovePagesForwardCommand = ReactiveCommand.CreateFromTask(MovePagesForward, canMovePagesForwardObservable);
        
        var canMovePagesBackwardObservable = this.WhenAnyObservable(vm =>
                vm.PagesViewModel.CanMovePagesBackward)
            .WhereNotNull()
            .Select(x => x);
        
        MovePagesBackwardCommand = ReactiveCommand.CreateFromTask(MovePagesBackward, canMovePagesBackwardObservable);

        // Starts loading templates and the default display mode; the returned task is not awaited,
        // so the constructor finishes first.
        InitialiseAsync();
    }

    public IObservable<bool> CommandsEnabledObservable { get; }
    /// <summary>
    /// Raises change notifications, which feed both the rendering observable and the
    /// WhenAnyObservable move gates.
    /// </summary>
    public IPagesViewModel? PagesViewModel
    {
        get => _pagesViewModel;
        set => this.RaiseAndSetIfChanged(ref _pagesViewModel, value);
    }
    
    private bool _isPropertiesOpen = false;
    public bool IsPropertiesOpen
    {
        get => _isPropertiesOpen;
        set => this.RaiseAndSetIfChanged(ref _isPropertiesOpen, value);
    }
    public IObservable<string> TogglePropertiesButtonIconObservable { get; }
    public ICommand TogglePropertiesOpenCommand { get; }
    
    private void TogglePropertiesOpen() => IsPropertiesOpen = !IsPropertiesOpen;
    public ObservableCollection<CanvasTemplateMenuViewModel> Templates
    {
        get => _templates;
        set => _templates = value;
    }

    private PaginationDisplayMode _currentViewMode;

    /// <summary>
    /// Setting this while activated rebuilds PagesViewModel through the subscription in the
    /// constructor.
    /// </summary>
    public PaginationDisplayMode CurrentDisplayMode
    {
        get => _currentViewMode;
        set => this.RaiseAndSetIfChanged(ref _currentViewMode, value);
    }

    public ICommand AddLeftFoldoutCommand { get; }
    /// <summary>
    /// Marks pageIndex as a left foldout after checking that a file and pages view model exist and
    /// that the index is within 0..Count-1. Out-of-range indices return silently.
    /// </summary>
    private async Task AddLeftFoldoutAsync(int pageIndex)
    {
        if (FilesContext.SelectedFile == null || PagesViewModel == null)
            return;
        if (pageIndex < 0 ||  pageIndex >= PagesViewModel.Pages.Count)
            return;
        await ExecuteFunctionWithErrorHandling(() => AddLeftFoldoutImpl(pageIndex));
    }

    private void AddLeftFoldoutImpl(int pageIndex)
    {
        EnsureFileWriteAccess(FilesContext.SelectedFile);
        // Shifts foldout types one slot toward the end, starting at the last page and stopping
        // above pageIndex, so the marked page's old type moves down one. Example with types [None,
        // A, B, None, None] and pageIndex 1: the result is [None, Left, A, B, None], and the last
        // page's previous type is overwritten. Pairs where either PageModel is null are skipped.
        for (var i = PagesViewModel.Pages.Count - 1; i > pageIndex; i--)
        {
            if (PagesViewModel.Pages[i].PageModel != null && PagesViewModel.Pages[i - 1].PageModel != null)
            {
                PagesViewModel.Pages[i].PageModel.FoldOutPageType = PagesViewModel.Pages[i - 1].PageModel.FoldOutPageType;
            }
        }
        PagesViewModel.Pages[pageIndex].PageModel.FoldOutPageType = FoldOutPageType.Left;
        // Metadata is written before the version bump, so anything that reacts to FoldOutVersion
        // sees the saved state.
        SaveFoldOutPageModelsToMetadata();
        // Incrementing FoldOutVersion on every page notifies page views that foldout layout
        // changed, even on pages whose type did not change.
        PagesViewModel.Pages.ToList().ForEach(p => p.PageModel.FoldOutVersion += 1);
    }
    
    public ICommand AddRightFoldoutCommand { get; }
    /// <summary>
    /// The index is incremented before validation, so the right foldout lands after the page the
    /// command was raised for. Raised for the last page, the new index equals Count and the method
    /// returns without change.
    /// </summary>
    private async Task AddRightFoldoutAsync(int pageIndex)
    {
        pageIndex++;
        if (FilesContext.SelectedFile == null || PagesViewModel == null)
            return;
        if (pageIndex < 0 ||  pageIndex >= PagesViewModel.Pages.Count)
            return;
        await ExecuteFunctionWithErrorHandling(() => AddRightFoldoutImpl(pageIndex));
    }

    private void AddRightFoldoutImpl(int pageIndex)
    {
        EnsureFileWriteAccess(FilesContext.SelectedFile);
        // Same end-first shift as the left variant: each type from pageIndex onward moves one slot
        // later before the slot at pageIndex becomes Right.
        for (var i = PagesViewModel.Pages.Count - 1; i > pageIndex; i--)
        {
            if (PagesViewModel.Pages[i].PageModel != null && PagesViewModel.Pages[i - 1].PageModel != null)
            {
                PagesViewModel.Pages[i].PageModel.FoldOutPageType = PagesViewModel.Pages[i - 1].PageModel.FoldOutPageType;
            }
        }
        PagesViewModel.Pages[pageIndex].PageModel.FoldOutPageType = FoldOutPageType.Right;
        SaveFoldOutPageModelsToMetadata();
        PagesViewModel.Pages.ToList().ForEach(p => p.PageModel.FoldOutVersion += 1);
    }
    
    public ICommand RemoveFoldoutCommand { get; }
    /// <summary>
    /// Removes the foldout slot at pageIndex after the same file, view model and range checks used
    /// by the add commands.
    /// </summary>
    private async Task RemoveFoldoutAsync(int pageIndex)
    {
        if (FilesContext.SelectedFile == null || PagesViewModel == null)
            return;
        if (pageIndex < 0 ||  pageIndex >= PagesViewModel.Pages.Count)
            return;
        await ExecuteFunctionWithErrorHandling(() => RemoveFoldoutImpl(pageIndex));
    }

    private void RemoveFoldoutImpl(int pageIndex)
    {
        EnsureFileWriteAccess(FilesContext.SelectedFile);
        // Shifts types one slot toward the start from pageIndex, dropping the removed entry.
        // Example [None, Left, A, B] with pageIndex 1: i=1 takes A, i=2 takes B, then the last
        // page is set to None, giving [None, A, B, None].
        for (var i = pageIndex; i < PagesViewModel.Pages.Count - 1; i++)
        {
            if (PagesViewModel.Pages[i].PageModel != null && PagesViewModel.Pages[i + 1].PageModel != null)
            {
                PagesViewModel.Pages[i].PageModel.FoldOutPageType = PagesViewModel.Pages[i + 1].PageModel.FoldOutPageType;
            }
        }
        
        if (PagesViewModel.Pages[^1].PageModel != null)
        {
            PagesViewModel.Pages[^1].PageModel.FoldOutPageType = FoldOutPageType.None;
        }
        
        SaveFoldOutPageModelsToMetadata();
        PagesViewModel.Pages.ToList().ForEach(p => p.PageModel.FoldOutVersion += 1);
    }
    
    /// <summary>
    /// Writes the selected file's foldout models to metadata under the key rallezo:foldouts. It
    /// copies them to an array first, so the written value is a snapshot at call time, and does
    /// nothing when no file is selected.
    /// </summary>
    private void SaveFoldOutPageModelsToMetadata()
    {
        var selectedFile = FilesContext.SelectedFile;
        if (selectedFile == null)
            return;

        var foldOutPageModels = selectedFile.FoldOutPageModels.ToArray();
        _metadataService.WriteMetadataProperty(selectedFile, "rallezo:foldouts", foldOutPageModels);
    }

    public ICommand InsertPageFromImageCommand { get; }

    /// <summary>
    /// Asks for one image and a page size, then inserts a page built from the image just after
    /// pageIndex. A cancelled picker, an empty selection or a null page-size result ends the flow
    /// without changes.
    /// </summary>
    private async Task InsertPageFromImageAsync(int pageIndex)
    {
        if (FilesContext.SelectedFile == null)
            return;

        var filesPickerOptions = new FilePickerOpenOptions
        {
            Title = _translationSource["ChooseImage"],
            AllowMultiple = false,
            FileTypeFilter = [FilePickerTypes.Images]
        };

        var files = await rallezo.Interactions.Interactions.ShowFilePicker.Handle(filesPickerOptions);

        if (files == null || files.Count == 0)
            return;

        var chooseImagePageSizeVm = _serviceProvider
            .GetRequiredService<ChooseImagePageSizeViewModel>();

        // Pre-selects the page size stored in settings so the dialog opens on the user's default.
        chooseImagePageSizeVm.PageSize =
            await _settingsService.ReadSettingAsync<ImagePageSize>("PaginationSettings.DefaultImagePageSize");

        var chooseImagePageSizeDialog = new ContentDialogParamsModel<ChooseImagePageSizeViewModel>(
            _translationSource,
            _translationSource["ChoosePageSize"],
            chooseImagePageSizeVm,
            primaryButtonText: _translationSource["Continue"],
            showSecondaryButton: false,
            closeButtonText: _translationSource["Cancel"]
        );

        var pageSize = await rallezo.Interactions.Interactions.ShowChooseImagePageSizeDialog.Handle(chooseImagePageSizeDialog);

        if (pageSize == null)
            return;
        
        // Only the first picked file is used, which matches AllowMultiple being false.
        await ExecuteFunctionWithErrorHandling(() =>
            AddNewPageFromImageImpl(FilesContext.SelectedFile, files[0], pageSize.Value, pageIndex));
    }

    private async Task AddNewPageFromImageImpl(IFile selectedFile, IStorageFile imageFile,
        ImagePageSize pageSize, int pageIndex)
    {
        // The extension check ignores case, so a name ending in ".TIF" is also treated as
        // TIFF.
        var isTiff = imageFile.Name.EndsWith(".tif", StringComparison.OrdinalIgnoreCase) || imageFile.Name.EndsWith(".tiff", StringComparison.OrdinalIgnoreCase);
        
        // The stream stays open only while the service reads the image; it is disposed before the
        // insertion message is sent.
        await using (var stream = await imageFile.OpenReadAsync())
        {
            _pdfDocumentService.AddNewPageFromImage(selectedFile, stream,
                pageSize, pageIndex + 1, isTiff);
        }
        
        // The payload reports one page inserted at pageIndex + 1, the same position given to the
        // service.
        MessageBus.Current.SendMessage(
            new PagesInsertedPayload(selectedFile.FullFileName, pageIndex + 1, 1),
            "PagesInserted");
    }

    public ICommand InsertPagesFromPdfCommand { get; }

    /// <summary>
    /// Lets the user pick a PDF and some of its pages, then inserts them after pageIndex. A null
    /// result from the page-choice dialog means cancel; a non-null list, even an empty one, goes on
    /// to insertion.
    /// </summary>
    private async Task InsertPagesFromPdfAsync(int pageIndex)
    {
        if (FilesContext.SelectedFile == null)
            return;

        var filesPickerOptions = new FilePickerOpenOptions
        {
            Title = _translationSource["ChoosePdf"],
            AllowMultiple = false,
            FileTypeFilter = [FilePickerFileTypes.Pdf]
        };

        var files = await rallezo.Interactions.Interactions.ShowFilePicker.Handle(filesPickerOptions);

        if (files == null || files.Count == 0)
            return;

        // The source document is modelled from its local path and its pages are initialised on the
        // thread pool, keeping that work off the UI thread before the page-choice dialog is
        // filled.
        var filePath = files[0].Path.LocalPath;
        var sourceFileModel = new PDFFileModel(filePath);
        
        await Task.Run(() => _pdfInitialisationService.InitialisePages(sourceFileModel));

        var choosePdfPagesViewModel = _serviceProvider
            .GetRequiredService<ChoosePdfPagesViewModel>();

        choosePdfPagesViewModel.SetPages(sourceFileModel);
        
        var choosePdfPagesDialog = new ContentDialogParamsModel<ChoosePdfPagesViewModel>(
            _translationSource,
            _translationSource["ChoosePages"],
            choosePdfPagesViewModel,
            primaryButtonText: _translationSource["Continue"],
            showSecondaryButton: false,
            closeButtonText: _translationSource["Cancel"],
            showTypeSelectorInFooter: true
        );
        
        var pageIndices = (
            await rallezo.Interactions.Interactions.ShowChoosePdfPagesDialog.Handle(choosePdfPagesDialog)
        )?.ToList();

        if (pageIndices == null)
            return;
        
        await ExecuteFunctionWithErrorHandling(() =>
            InsertPagesFromPdfImpl(sourceFileModel, FilesContext.SelectedFile, pageIndices,
                pageIndex + 1));
    }

    /// <summary>
    /// Inserts the chosen source pages into the target at targetPageIndex, then reports the
    /// position and the number of chosen indices in the PagesInserted message.
    /// </summary>
    private void InsertPagesFromPdfImpl(IFile sourceFileModel, IFile targetFileModel,
        List<int> pageIndices, int targetPageIndex)
    {
        _pdfDocumentService.InsertPages(sourceFileModel, targetFileModel, pageIndices,
            targetPageIndex);
        MessageBus.Current.SendMessage(
            new PagesInsertedPayload(targetFileModel.FullFileName, targetPageIndex, pageIndices.Count),
            "PagesInserted");
    }

    public ICommand InsertBlankPageForTurnCommand { get; }

    /// <summary>
    /// Inserts the built-in blank-page-for-turn template right after pageIndex; the +1 is applied
    /// here because the Guid overload takes the final position.
    /// </summary>
    private async Task InsertBlankPageForTurnAsync(int pageIndex)
    {
        await InsertPageFromTemplateAsync(DefaultCanvasTemplateSettings.BlankPageForTurnCanvasTemplateId,
            pageIndex + 1);
    }
    
    public ICommand InsertFrontCoverCommand { get; }

    /// <summary>
    /// Inserts the built-in front cover at index 0, with no +1, so it becomes the first page.
    /// </summary>
    private async Task InsertFrontCoverAsync()
    {
        await InsertPageFromTemplateAsync(DefaultCanvasTemplateSettings.FrontCoverCanvasTemplateId, 0);
    }
    
    public ICommand InsertPageFromTemplateCommand { get; }

    /// <summary>
    /// Menu entry point: the model's PageIndex names the page the user acted on, so the new page
    /// goes one after it.
    /// </summary>
    private async Task InsertPageFromTemplateAsync(CreatePageModel model)
    {
        await InsertPageFromTemplateAsync(model.TemplateId, model.PageIndex + 1);
    }

    /// <summary>
    /// Inserts a page from a canvas template at the exact pageIndex given. If the template is not
    /// found or no file is selected, nothing happens and no message is shown.
    /// </summary>
    private async Task InsertPageFromTemplateAsync(Guid templateId, int pageIndex)
    {
        var canvasTemplateModel = await _editorService.GetCanvasTemplateAsync(templateId);

        if (canvasTemplateModel != null && FilesContext.SelectedFile != null)
        {
            // Property keys of the work components the template uses; only these decide which
            // fields count as missing.
            var workComponentPropertyKeys = _editorService
                .GetWorkComponentsUsedForCanvasTemplate(canvasTemplateModel);

            var missingWorkDetailsVm = _serviceProvider.GetRequiredService<MissingWorkDetailsViewModel>();
            var workDetails = FilesContext.SelectedFile.WorkDetails;

            // Pre-fills the dialog with the file's current work details, turning null values into
            // empty strings.
            missingWorkDetailsVm.Title = workDetails?.Title ?? "";
            missingWorkDetailsVm.Edition = workDetails?.Edition ?? "";
            missingWorkDetailsVm.ComposerFirstName = workDetails?.ComposerFirstName ?? "";
            missingWorkDetailsVm.ComposerLastName = workDetails?.ComposerLastName ?? "";
            missingWorkDetailsVm.ArrangerFirstName = workDetails?.ArrangerFirstName ?? "";
            missingWorkDetailsVm.ArrangerLastName = workDetails?.ArrangerLastName ?? "";
            missingWorkDetailsVm.OrchestratorFirstName = workDetails?.OrchestratorFirstName ?? "";
            missingWorkDetailsVm.OrchestratorLastName = workDetails?.OrchestratorLastName ?? "";
            missingWorkDetailsVm.OrchLabel = workDetails?.OrchLabel ?? "";
            missingWorkDetailsVm.ArrLabel = workDetails?.ArrLabel ?? "";
            missingWorkDetailsVm.WorkNumber =  workDetails?.WorkNumber ?? "";
            missingWorkDetailsVm.Season = workDetails?.Season ?? "";
            missingWorkDetailsVm.Series = workDetails?.Series ?? "";
            
            // A field is flagged missing only when the template uses it and the current value is
            // blank or whitespace. Example: a template using Title and Season, with Title set and
            // Season blank, flags only SeasonMissing.
            missingWorkDetailsVm.TitleMissing = workComponentPropertyKeys.Contains("Title") &&
                                                string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.Title);
            
            missingWorkDetailsVm.EditionMissing = workComponentPropertyKeys.Contains("Edition") &&
                                                string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.Edition);
            
            missingWorkDetailsVm.ComposerLastNameMissing = workComponentPropertyKeys.Contains("ComposerLastName") &&
                                                           string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.ComposerLastName);
            
            missingWorkDetailsVm.ComposerFirstNameMissing = workComponentPropertyKeys.Contains("ComposerFirstName") &&
                                                            string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.ComposerFirstName);
            
            missingWorkDetailsVm.OrchestratorLastNameMissing = workComponentPropertyKeys.Contains("OrchestratorLastName") &&
                                                               string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.OrchestratorLastName);
            
            missingWorkDetailsVm.OrchestratorFirstNameMissing = workComponentPropertyKeys.Contains("OrchestratorFirstName") &&
                                                                string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.OrchestratorFirstName);
            
            
            missingWorkDetailsVm.ArrangerLastNameMissing = workComponentPropertyKeys.Contains("ArrangerLastName") &&
                                                           string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.ArrangerLastName);
            
            missingWorkDetailsVm.ArrangerFirstNameMissing = workComponentPropertyKeys.Contains("ArrangerFirstName") &&
                                                            string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.ArrangerFirstName);
            
            missingWorkDetailsVm.WorkNumberMissing = workComponentPropertyKeys.Contains("WorkNumber") &&
                                                     string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.WorkNumber);
            
            missingWorkDetailsVm.SeasonMissing = workComponentPropertyKeys.Contains("Season") &&
                                                 string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.Season);
            
            missingWorkDetailsVm.SeriesMissing = workComponentPropertyKeys.Contains("Series") &&
                                                 string.IsNullOrWhiteSpace(FilesContext.SelectedFile.WorkDetails?.Series);
            // Validation is switched on only after all values and flags are set.
            missingWorkDetailsVm.EnableValidation = true;                                 

            // The dialog appears only when a used field is missing. Cancelling returns null and
            // aborts the insertion; otherwise the returned details replace the file's WorkDetails
            // before the page is built.
            if (missingWorkDetailsVm.HasMissingProperties)
            {
                var missingWorkDetailsDialog = new ContentDialogParamsModel<MissingWorkDetailsViewModel>(
                    _translationSource,
                    _translationSource["MissingWorkDetails"],
                    missingWorkDetailsVm,
                    primaryButtonText: _translationSource["Continue"],
                    showSecondaryButton: false,
                    closeButtonText: _translationSource["Cancel"],
                    showTypeSelectorInFooter: false
                );

                var updatedWorkDetails = await rallezo.Interactions.Interactions.ShowMissingWorkDetailsDialog.Handle(missingWorkDetailsDialog);

                if (updatedWorkDetails == null)
                    return;

                FilesContext.SelectedFile.WorkDetails = updatedWorkDetails;
            }

            await ExecuteFunctionWithErrorHandling(() =>
                InsertPagesFromTemplateImplAsync(FilesContext.SelectedFile, canvasTemplateModel, pageIndex));
        }
    }

    /// <summary>
    /// Awaits the service's template-based page creation, then posts a PagesInserted message for
    /// one page at pageIndex.
    /// </summary>
    private async Task InsertPagesFromTemplateImplAsync(IFile targetFileModel,
        CanvasTemplateModel canvasTemplateModel, int pageIndex)
    {
        await _pdfDocumentService.AddNewPageFromCanvasTemplateAsync(
            targetFileModel, canvasTemplateModel, pageIndex);
        MessageBus.Current.SendMessage(new PagesInsertedPayload(targetFileModel.FullFileName, pageIndex, 1),
            "PagesInserted");
    }

    public ICommand DuplicatePageCommand { get; }

    /// <summary>
    /// With no selected file, an error dialog replaces the action; otherwise the page is duplicated
    /// under the shared error handling.
    /// </summary>
    private async Task DuplicatePageAsync(int pageIndex)
    {
        if (FilesContext.SelectedFile == null)
        {
            var selectedFileMissingErrorDialog =
                ContentDialogParamsModel<string>.Error(_translationSource, _translationSource["PleaseSelectAFile"]);
            await rallezo.Interactions.Interactions.ShowContentDialog.Handle(selectedFileMissingErrorDialog);
            return;
        }

        await ExecuteFunctionWithErrorHandling(() =>
            DuplicatePageImpl(FilesContext.SelectedFile, pageIndex));
    }

    private void DuplicatePageImpl(IFile targetFileModel, int pageIndexToDuplicate)
    {
        _pdfDocumentService.DuplicatePage(targetFileModel, pageIndexToDuplicate);
        // NumPages is read after DuplicatePage, so the message carries the updated page count
        // along with the duplicated index and the current page number.
        MessageBus.Current.SendMessage(
            new PageDuplicatedPayload(targetFileModel.FullFileName, pageIndexToDuplicate, FilesContext.PageNumber,
                targetFileModel.NumPages), "PageDuplicated");
    }

    public ICommand DeletePagesCommand { get; }

    /// <summary>
    /// Deletes the pages marked IsSelected after three checks: a file and pages view model exist,
    /// at least one page is selected, and at least one page would remain. Each failed check shows
    /// an error dialog and returns.
    /// </summary>
    private async Task DeletePagesAsync()
    {
        if (FilesContext.SelectedFile == null || PagesViewModel == null)
        {
            var fileSelectionErrorDialog =
                ContentDialogParamsModel<string>.Error(_translationSource, _translationSource["PleaseSelectAFile"]);
            await rallezo.Interactions.Interactions.ShowContentDialog.Handle(fileSelectionErrorDialog);
            return;
        }

        var pageIndicesToDelete = PagesViewModel.Pages
            .Where(p => p.PageModel.IsSelected)
            .Select(p => p.PageIndex);

        if (!pageIndicesToDelete.Any())
        {
            var noPagesSelectedErrorDialog =
                ContentDialogParamsModel<string>.Error(_translationSource, _translationSource["PleaseSelectAPageToDelete"]);
            await rallezo.Interactions.Interactions.ShowContentDialog.Handle(noPagesSelectedErrorDialog);
            return;
        }

        // Refuses when the selection covers the whole file. For example, 5 selected pages in a
        // 5-page file show the CannotDeleteAllPages error.
        if (pageIndicesToDelete.Count() >= FilesContext.SelectedFile.NumPages)
        {
            var cantDeleteAllPagesErrorDialog =
                ContentDialogParamsModel<string>.Error(_translationSource, _translationSource["CannotDeleteAllPages"]);
            await rallezo.Interactions.Interactions.ShowContentDialog.Handle(cantDeleteAllPagesErrorDialog);
            return;
        }
        
        // The page-range text built from the indices is used both in the confirmation prompt and
        // in the PagesRemoved message.
        var pageNumbersString = PageRangeHelper.GetPageRangeFromPageIndices(pageIndicesToDelete);
    
        var deleteConfirmationDialog = ContentDialogParamsModel<string>.Confirm(_translationSource,
            _translationSource.GetString("DeletePagesConfirmation", pageNumbersString),
            primaryButtonText: _translationSource["Delete"], closeButtonText: _translationSource["Cancel"]);
        var result = await rallezo.Interactions.Interactions.ShowContentDialog.Handle(deleteConfirmationDialog);

        // Only the primary (Delete) button proceeds; any other dialog result leaves the file
        // unchanged.
        if (result == ContentDialogResult.Primary)
        {
            await ExecuteFunctionWithErrorHandling(() =>
                DeletePagesImpl(pageIndicesToDelete, pageNumbersString));
        }
    }

    private void DeletePagesImpl(IEnumerable<int> pageIndicesToDelete, string pageNumbersString)
    {
        _pdfDocumentService.DeletePages(FilesContext.SelectedFile, pageIndicesToDelete);

            // Keeps the current page in range after deletion. Example: a 10-page file viewed at
            // page number 10 with 2 pages deleted now has 8 pages, so PageIndex becomes 7.
            if (FilesContext.PageNumber > FilesContext.SelectedFile.NumPages)
                FilesContext.PageIndex = FilesContext.SelectedFile.NumPages - 1;

            MessageBus.Current.SendMessage(
                new PagesRemovedPayload(FilesContext.SelectedFile.FullFileName,
                    pageNumbersString), "PagesRemoved");
    }
    
    public ICommand MovePagesForwardCommand { get; set; }

    /// <summary>
    /// Moves the selected pages one position later. It needs a file and pages view model, and at
    /// least one selected page; otherwise it shows an error dialog.
    /// </summary>
    private async Task MovePagesForward()
    {
        if (FilesContext.SelectedFile == null || PagesViewModel == null)
        {
            var fileSelectionErrorDialog =
                ContentDialogParamsModel<string>.Error(_translationSource, _translationSource["PleaseSelectAFile"]);
            await rallezo.Interactions.Interactions.ShowContentDialog.Handle(fileSelectionErrorDialog);
            return;
        }
        
        var pageIndicesToMove = PagesViewModel.Pages
            .Where(p => p.PageModel.IsSelected)
            .Select(p => p.PageIndex)
            .ToList();

        if (!pageIndicesToMove.Any())
        {
            var noPagesSelectedErrorDialog =
                ContentDialogParamsModel<string>.Error(_translationSource, _translationSource["PleaseSelectAPageToMove"]);
            await rallezo.Interactions.Interactions.ShowContentDialog.Handle(noPagesSelectedErrorDialog);
            return;
        }

        // The target is one past the lowest selected index. For example, selected [3, 4] gives
        // target 4 with moveBy 1.
        var targetPageIndex = pageIndicesToMove.Min() + 1;

        await ExecuteFunctionWithErrorHandling(() => MovePagesImpl(FilesContext.SelectedFile, pageIndicesToMove, targetPageIndex, 1));
    }

    public ICommand MovePagesBackwardCommand { get; set; }

    /// <summary>
    /// Mirror of MovePagesForward that moves the selection one position earlier, with the same file
    /// and selection checks.
    /// </summary>
    private async Task MovePagesBackward()
    {
        if (FilesContext.SelectedFile == null || PagesViewModel == null)
        {
            var fileSelectionErrorDialog =
                ContentDialogParamsModel<string>.Error(_translationSource, _translationSource["PleaseSelectAFile"]);
            await rallezo.Interactions.Interactions.ShowContentDialog.Handle(fileSelectionErrorDialog);
            return;
        }
        
        var pageIndicesToMove = PagesViewModel.Pages
            .Where(p => p.PageModel.IsSelected)
            .Select(p => p.PageIndex)
            .ToList();

        if (!pageIndicesToMove.Any())
        {
            var noPagesSelectedErrorDialog =
                ContentDialogParamsModel<string>.Error(_translationSource, _translationSource["PleaseSelectAPageToMove"]);
            await rallezo.Interactions.Interactions.ShowContentDialog.Handle(noPagesSelectedErrorDialog);
            return;
        }

        // The target is one before the lowest selected index. For example, selected [3, 4] gives
        // target 2 with moveBy -1.
        var targetPageIndex = pageIndicesToMove.Min() - 1;

        await ExecuteFunctionWithErrorHandling(() => MovePagesImpl(FilesContext.SelectedFile, pageIndicesToMove, targetPageIndex, -1));
    }

    /// <summary>
    /// Asks the service to move the pages to targetPageIndex, then posts the original indices and
    /// the signed offset in a PagesMoved message.
    /// </summary>
    private void MovePagesImpl(IFile file, List<int> pageIndicesToMove, int targetPageIndex, int moveBy)
    {
        _pdfDocumentService.MovePages(file, pageIndicesToMove,
            targetPageIndex);
        MessageBus.Current.SendMessage(
            new PagesMovedPayload(file.FullFileName, pageIndicesToMove, moveBy),
            "PagesMoved");
    }

    /// <summary>
    /// Refills the template menu with default cover templates, then applies the stored default
    /// display mode, which rebuilds PagesViewModel through the constructor's subscription.
    /// </summary>
    public override async Task InitialiseAsync()
    {
        var templates = await _editorService.GetCanvasTemplatesAsync(pageType: PageType.Cover, showOnlyDefault: true);
        // Clearing before adding keeps repeated initialisation from duplicating menu entries.
        Templates.Clear();
        Templates.AddRange(templates.Select(t => new CanvasTemplateMenuViewModel
        {
            Id = t.Id,
            DisplayName = t.DisplayName
        }));

        CurrentDisplayMode = await _settingsService.ReadSettingAsync<PaginationDisplayMode>("PaginationSettings.DefaultDisplayMode");
    }
}
