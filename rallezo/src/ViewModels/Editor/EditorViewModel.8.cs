/*
 * Shows the selected PDF page as a background bitmap and lets the user place, edit, cut, copy,
 * paste and undo canvas objects over it. The flow starts when the files context changes its
 * selected file or page. A throttled subscription then builds a PageViewModel and runs its image
 * load. The result sets BackgroundImage and the canvas size, and the canvas size is pushed out to
 * every canvas object. A second subscription re-evaluates each object's visibility and live text
 * whenever the page, the object count or the numbering override changes. Object edits push history
 * before they change the canvas, while page-structure edits rewrite page ranges and then clear
 * history.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reactive;
using System.Windows.Input;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using DynamicData;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Context;
using rallezo.Context.Canvas;
using rallezo.Context.History;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Extensions;
using rallezo.Infrastructure.Helpers;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.Editor.Models;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.Services.TextAndNumbering;
using rallezo.Utilities;
using rallezo.Utilities.Extensions;
using rallezo.ViewModels.Editor.CanvasObjects;
using rallezo.ViewModels.Pages;
using ReactiveUI;
using Path = System.IO.Path;
using ImageCanvasObject = rallezo.ViewModels.Editor.CanvasObjects.ImageCanvasObject;
using System.Reactive.Disposables.Fluent;
using ReactiveUI.Validation.Extensions;
using System.Collections.ObjectModel;
using Avalonia.Platform.Storage;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text.Json;
using System.Threading.Tasks;
using rallezo.Utilities.Extensions;
using ReactiveUI.Validation.Helpers;

namespace rallezo.ViewModels.Editor;

/// <summary>
/// Canvas and history state are not held here; both are read through the files context, so they
/// follow whatever that context currently exposes.
/// </summary>
public class EditorViewModel : ViewModelBase, IActivatableViewModel
{
    /// <summary>
    /// Supplies the selected file, page index, file list, canvas context and history context that
    /// nearly every member reads.
    /// </summary>
    private IFilesContext _filesContext;
    private readonly CanvasObjectFactory _canvasObjectFactory;
    private readonly IFontService _fontService;
    private readonly IServiceProvider _serviceProvider;
    private readonly IFileService _fileService;
    private readonly TranslationSource _translationSource;
    private readonly IPdfDrawingService _pdfDrawingService;
    /// <summary>
    /// Passed to LoadImageCommand on each page load in the activation block.
    /// </summary>
    private const double _renderScale = 4.0;

    /// <summary>
    /// Drives the WhenActivated block in the constructor; everything registered there is disposed
    /// when the view deactivates.
    /// </summary>
    public ViewModelActivator Activator { get; } = new();

    public EditorViewModel(
        IFilesContext filesContext,
        CanvasObjectFactory canvasObjectFactory,
        IServiceProvider serviceProvider,
        IFontService fontService,
        IFileService fileService,
        TranslationSource translationSource,
        IPdfDrawingService pdfDrawingService)
    {
        _filesContext = filesContext;
        _serviceProvider = serviceProvider;
        _canvasObjectFactory = canvasObjectFactory;
        _fontService = fontService;
        _fileService = fileService;
        _translationSource = translationSource;
        _pdfDrawingService = pdfDrawingService;

        TogglePropertiesOpenCommand = ReactiveCommand.Create(TogglePropertiesOpen);
        // Maps the panel state to an icon name: open gives the right chevron, closed gives the
        // left chevron.
        TogglePropertiesButtonIconObservable = this
            .WhenAnyValue(vm => vm.IsPropertiesOpen)
            .Select(open => open ? "mdi-chevron-right" : "mdi-chevron-left");

        // These two subscriptions live for the view model's whole lifetime, not just one
        // activation. Each change updates only the objects in the collection at that moment.
        this.WhenAnyValue(vm => 
            vm.CanvasWidth).Subscribe(cw => 
            {
                foreach (var co in CanvasContext.CanvasObjects)
                {
                    co.CanvasWidth = cw;
                }
            });
        this.WhenAnyValue(vm => 
            vm.CanvasHeight).Subscribe(ch => 
            {
                foreach (var co in CanvasContext.CanvasObjects)
                {
                    co.CanvasHeight = ch;
                }
            });

        this.WhenActivated(disposables =>
        {
            // Page loader. It watches the selected file, page index, selected page and that page's
            // Version, so bumping Version reloads the same page. A 50 ms throttle merges bursts
            // into one load. Only a PDFFileModel whose index is in range passes; for example, with
            // 3 pages an index of 3 is dropped.
            this
                .WhenAnyValue(
                    vm => vm._filesContext.SelectedFile,
                    vm => vm._filesContext.PageIndex,
                    vm => vm._filesContext.SelectedPage,
                    vm => vm._filesContext.SelectedPage.Version)
                .Throttle(TimeSpan.FromMilliseconds(50))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Where(f => f is { Item1: PDFFileModel, Item2: var pageIndex } && pageIndex < f.Item1.NumPages )
                .Subscribe(fileAndPage =>
                {
                    // dispose existing page
                    var oldPage = CurrentPage;
                    // The old page and bitmap are captured here but disposed only after the new
                    // image is assigned, so the view never holds a disposed bitmap in between.
                    var oldEditorBackgroundImage = BackgroundImage;
                    
                    var (file, pageIndex, _, _) = fileAndPage;

                    // Pairs the file's page model with its index for the new PageViewModel.
                    var pageModel = new PageModelWithIndex(file.PageModels[pageIndex], pageIndex);
                    // ActivatorUtilities resolves the remaining constructor arguments from the
                    // service provider and takes the file and page model as explicit arguments.
                    CurrentPage = ActivatorUtilities.CreateInstance<PageViewModel>(_serviceProvider, file, pageModel);

                    // Captured locally so the callback can check whether this page is still
                    // current when its image arrives.
                    var page = CurrentPage;
                    page.LoadImageCommand.Execute(_renderScale)
                        .Subscribe(image =>
                        {
                            // A page replaced or let go meanwhile is not shown.
                            if (!ReferenceEquals(page, CurrentPage))
                            {
                                // No other reference to this image exists once it is rejected, so
                                // it is released here.
                                image?.Dispose();
                                return;
                            }
                            BackgroundImage = image;
                            // Setting the canvas size fires the constructor subscriptions, which
                            // copy the size to every canvas object.
                            CanvasWidth = page.PageModel.Width;
                            CanvasHeight = page.PageModel.Height;
                            
                            // dispose of any data not disposed of in the rendering process
                            oldPage?.Dispose();
                            oldEditorBackgroundImage?.Dispose();
                        });
                })
                .DisposeWith(disposables);
            
            // On deactivation, the page and bitmap are released and nulled. On the next
            // activation, WhenAnyValue emits the current selection again and the loader builds a
            // fresh page.
            Disposable.Create(() =>
            {
                CurrentPage?.Dispose();
                CurrentPage = null;
                BackgroundImage?.Dispose();
                BackgroundImage = null;
            })
            .DisposeWith(disposables);
            
            // WhenAnyObservable switches to the new page's IsExecuting each time CurrentPage
            // changes, so IsLoading always reflects the current page's load.
            this.WhenAnyObservable(vm => vm.CurrentPage.LoadImageCommand.IsExecuting)
                .Subscribe(isExecuting => IsLoading = isExecuting)
                .DisposeWith(disposables);

            // Holds the per-object subscriptions of the latest visibility run; assigning a new
            // value disposes the previous run's subscriptions.
            var pageSubscriptions = new SerialDisposable().DisposeWith(disposables);

            // Visibility and live-text pipeline. It runs again when the current page changes, an
            // object is added or removed, or the part-number override changes. The 50 ms throttle
            // merges these triggers. The projection turns the zero-based PageIndex into a
            // one-based page number, for example 0 into 1.
            this
                .WhenAnyValue(
                    vm => vm.CurrentPage, 
                    vm => vm.CanvasContext.CanvasObjects.Count,
                    vm => vm._filesContext.SelectedFile.OverrideNumbering,
                    vm => vm._filesContext.SelectedFile.PartNumberOverride)
                .Throttle(TimeSpan.FromMilliseconds(50))
                .Where(vm => vm is { Item1: {} currentPage, Item1.FileModel: { } })
                .Select(vm => new
                {
                    pageNumber = vm.Item1.PageIndex + 1,
                    numPages = vm.Item1.FileModel.NumPages,
                    file = vm.Item1.FileModel.FullFileName,
                })
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async file =>
                {
                    // Replacing the serial disposable stops the listeners of the previous run. It
                    // also marks that run's composite as disposed, which the check after the await
                    // relies on.
                    var runSubscriptions = new CompositeDisposable();
                    pageSubscriptions.Disposable = runSubscriptions;
                    // Iterates a snapshot so changes to the collection during the await below
                    // cannot disturb the loop.
                    foreach (var canvasObject in CanvasContext.CanvasObjects.ToList())
                    {
                        // Application-scoped objects pass this check for every file. File-scoped
                        // objects pass only when their stored full file name equals the current
                        // file. Any other scope fails.
                        var isVisibleForFile = canvasObject.FileScope == FileScope.Application
                                               || (canvasObject.FileScope == FileScope.File &&
                                               canvasObject.SpecifiedFullFileName == file.file);
                        // The file check and the page rule must both hold. For example, an Odd
                        // rule on page 2 hides the object even when the file matches.
                        canvasObject.IsVisible = isVisibleForFile && canvasObject.PagesToAddTo
                            .IsVisibleOnPage(canvasObject.SpecifiedPageRange, file.pageNumber, file.numPages);
                        
                        // listen for changes of pagesToAddTo
                        canvasObject.WhenAnyValue(co => co.PagesToAddTo)
                            .Subscribe(pagesToAddTo => 
                            {
                                // Recomputed with the file result and page numbers captured by
                                // this run, so a rule change takes effect without waiting for the
                                // next run.
                                canvasObject.IsVisible = isVisibleForFile && canvasObject.PagesToAddTo
                                    .IsVisibleOnPage(canvasObject.SpecifiedPageRange, file.pageNumber, file.numPages);
                            })
                            .DisposeWith(runSubscriptions);

                        // update the part numbers with live changes
                        if (canvasObject is PartNumbersCanvasObject pnCanvasObject
                            && _filesContext.SelectedFile is not null)
                        {
                            // Zero-based position of the selected file in Files, or -1 when it is
                            // not in the list, in which case the text is left unchanged.
                            var numberOfFiles = _filesContext.Files.IndexOf(_filesContext.SelectedFile);

                            if (numberOfFiles != -1)
                            {
                                // Without an override, the position gives the part number. For
                                // example, the third file (index 2) of 5 gets part 3 with a total
                                // of 5. With OverrideNumbering set, PartNumberOverride is used
                                // instead.
                                var partNumber = _filesContext.SelectedFile.OverrideNumbering
                                    ? _filesContext.SelectedFile.PartNumberOverride
                                    : numberOfFiles + 1;
                                var totalNumParts = _filesContext.Files.Count;

                                pnCanvasObject.SetText(partNumber, totalNumParts, pnCanvasObject.FractionBarDisplayType);
                                
                                // Changing the total style or fraction bar display redraws the
                                // text with this run's part number and total.
                                pnCanvasObject
                                    .WhenAnyValue(co => co.TotalStyle, co => co.FractionBarDisplayType)
                                    .Subscribe(items => pnCanvasObject.SetText(partNumber, totalNumParts, items.Item2))
                                    .DisposeWith(runSubscriptions);
                            }
                        }

                        if (canvasObject is PartInstrumentsCanvasObject instrumentsCanvasObject
                            && _filesContext.SelectedFile is not null)
                        {
                            // The only await in the loop. A newer run may start while it is
                            // pending.
                            var workDetails = await _fileService.GetPartInstrumentsFromFileAsync(_filesContext.SelectedFile);
                            // If a newer run replaced this one during the await, its composite is
                            // already disposed. This run then stops and leaves the remaining
                            // objects to the newer run.
                            if (runSubscriptions.IsDisposed)
                            {
                                return;
                            }
                            // A null result from the file service falls back to the translated
                            // not-found text.
                            instrumentsCanvasObject.SetText(workDetails ?? _translationSource["PartInstrumentNotFound"]);
                        }
                        
                        if (canvasObject is WorkDetailsCanvasObject wdCanvasObject)
                        {
                            // Without work details on the selected file, the object's text is not
                            // touched.
                            if (_filesContext.SelectedFile?.WorkDetails is not null)
                            {
                                wdCanvasObject.SetText(_filesContext.SelectedFile.WorkDetails);
                                
                                wdCanvasObject.WhenAnyValue(wdco => wdco.TextTemplate)
                                    .Subscribe(textTemplate =>
                                    {
                                        // Reads WorkDetails at the moment the template changes,
                                        // not the value captured when the run started.
                                        wdCanvasObject.SetText(_filesContext.SelectedFile.WorkDetails);
                                    })
                                    .DisposeWith(runSubscriptions);
                            }
                        }
                    }
                })
                .DisposeWith(disposables);
        });
        
        // True while any canvas object is selected, false when the selection is null.
        HasSelectedCanvasObject = this.WhenAnyValue(vm => vm.CanvasContext.SelectedCanvasObject)
            .Select(sco =>  sco is not null);

        // The region adorner shows only in rectangle mode with a positive width and height.
        // Leaving rectangle mode zeroes the size, so the adorner hides.
        _isRegionSelectionAdornerVisible =
            this.WhenAnyValue(
                    vm => vm.SelectionMode,
                    vm => vm.SelectedRegionWidth,
                    vm => vm.SelectedRegionHeight)
                .Select(props => props.Item1 == SelectionMode.Rectangle && props.Item2 > 0 && props.Item3 > 0)
                .ToProperty(this, vm => vm.IsRegionSelectionAdornerVisible);

        _isRegionSelectMode =
            this.WhenAnyValue(
                    vm => vm.SelectionMode)
                .Select(sm => sm == SelectionMode.Rectangle)
                .ToProperty(this, vm => vm.IsRegionSelectMode);

        // True exactly when the selection mode is Rectangle.
        RequireSpaceToLeftButtonPan =
            this.WhenAnyValue(
                vm => vm.SelectionMode)
                .Select(sm => sm == SelectionMode.Rectangle);

        // Tracks whether the current page is rendering. Switch follows the latest page's
        // IsExecuting and drops the old page's stream, and a null page counts as not rendering.
        // The result is throttled and de-duplicated on the main thread.
        var serialized = this.WhenAnyValue(
                    vm => vm.CurrentPage)
            .Select(page => page?.LoadImageCommand.IsExecuting ?? Observable.Return(false))
            .Switch()
            .Throttle(TimeSpan.FromMilliseconds(50))
            .ObserveOn(RxApp.MainThreadScheduler)
            .DistinctUntilChanged();

        // Commands are enabled only while files exist and no page render is running.
        CommandsEnabled = _filesContext.HasFilesObservable.CombineLatest(serialized,
                (hasFiles, isRendering) => hasFiles && !isRendering)
            .DistinctUntilChanged();

        var isObjectSelectedObservable = this.WhenAnyValue(
                vm => vm.IsRegionSelectionAdornerVisible,
                vm => vm.CanvasContext.SelectedCanvasObject)
            .Select(data => data.Item1 || data.Item2 is not null);

        // Cut and copy need enabled commands plus either a visible region or a selected canvas
        // object.
        CanCutOrCopy = CommandsEnabled.CombineLatest(isObjectSelectedObservable, (commandsEnabled, canCutOrCopy) => canCutOrCopy && commandsEnabled)
            .DistinctUntilChanged();

        // Each add command takes a bool that is passed on as the isInPageTemplate flag.
        AddTextCommand = ReactiveCommand.CreateFromTask<bool>(AddText, CommandsEnabled);
        AddPartNumbersCommand = ReactiveCommand.CreateFromTask<bool>(AddPartNumbers, CommandsEnabled);
        AddPartInstrumentsCommand = ReactiveCommand.CreateFromTask<bool>(AddPartInstruments, CommandsEnabled);
        AddWorkDetailsCommand = ReactiveCommand.CreateFromTask<bool>(AddWorkDetails, CommandsEnabled);
        AddImageCommand = ReactiveCommand.CreateFromTask<bool>(AddImage, CommandsEnabled);
        AddRectangleCommand = ReactiveCommand.CreateFromTask<bool>(AddRectangle, CommandsEnabled);
        
        // Undo and redo each require both their history flag and the general enabled state.
        var canUndoObservable = CommandsEnabled.CombineLatest(HistoryContext.CanUndo, (commandsEnabled, _canUndo) => _canUndo && commandsEnabled)
            .DistinctUntilChanged();
        UndoCommand = ReactiveCommand.CreateFromTask(UndoAsync, canUndoObservable);
        var canRedoObservable = CommandsEnabled.CombineLatest(HistoryContext.CanRedo, (commandsEnabled, _canRedo) => _canRedo && commandsEnabled)
            .DistinctUntilChanged();
        RedoCommand = ReactiveCommand.CreateFromTask(RedoAsync, canRedoObservable);
    }

    public async Task InitialiseAsync()
    {
    }

    /// <summary>
    /// Waits for one true-to-false transition of IsLoading. DistinctUntilChanged guarantees that
    /// neighbouring values differ, and Buffer(2, 1) yields sliding pairs. For example, false, true,
    /// false gives the pairs [false,true] and [true,false], and the second pair completes the wait.
    /// A further 120 ms delay follows. Undo and redo pass this method to the history context as a
    /// callback.
    /// </summary>
    public async Task WaitForPageRenderedAsync()
    {
        await this.WhenAnyValue(vm => vm.IsLoading)
            .DistinctUntilChanged()
            .Buffer(2, 1)
            .Where(w => w.Count == 2 && w[0] && !w[1])
            .Take(1)
            .ToTask();
        
        await Task.Delay(120);
    }

    /// <summary>
    /// Set by the page loader and cleared on deactivation; the old instance is disposed by those
    /// paths, not by this setter.
    /// </summary>
    public PageViewModel? CurrentPage
    {
        get => _currentPage;
        set => this.RaiseAndSetIfChanged(ref _currentPage, value);
    }

    /// <summary>
    /// Read on every access, so it follows whatever canvas context the files context currently
    /// holds.
    /// </summary>
    public ICanvasContext CanvasContext => _filesContext.CanvasContext;
    
    public IObservable<bool> CommandsEnabled { get; }
    public IObservable<bool> CanCutOrCopy { get; }

    private PageViewModel? _currentPage;
    
    // region selection adorner
    private readonly ObservableAsPropertyHelper<bool> _isRegionSelectionAdornerVisible;
    public bool IsRegionSelectionAdornerVisible => _isRegionSelectionAdornerVisible.Value;
    
    public IHistoryContext HistoryContext => _filesContext.HistoryContext;
    
    // selection mode
    private readonly ObservableAsPropertyHelper<bool> _isRegionSelectMode;
    public bool IsRegionSelectMode => _isRegionSelectMode.Value;
    private SelectionMode _selectionMode;
    /// <summary>
    /// The side effects below run on every assignment, even when the value is unchanged. Leaving
    /// Rectangle zeroes the region, which hides the adorner. Any mode other than Pointer clears the
    /// object selection. So switching to Rectangle clears the selection but keeps the region, and
    /// switching to Pointer zeroes the region but keeps the selection.
    /// </summary>
    public SelectionMode SelectionMode
    {
        get => _selectionMode;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectionMode, value);
            
            if (value != SelectionMode.Rectangle)
            {
                SelectedRegionWidth = 0;
                SelectedRegionHeight = 0;
                SelectedRegionLeft = 0;
                SelectedRegionTop = 0;
            }

            if (value != SelectionMode.Pointer)
            {
                SelectCanvasObject(null);
            }
        }
    }

    public IObservable<bool> RequireSpaceToLeftButtonPan { get; }
    
    /// <summary>
    /// The region's left, top, width and height are filled by the view while dragging in rectangle
    /// mode. DeleteRegionAsync and CopyRegionAsync read them as the region's placement.
    /// </summary>
    private double _selectedRegionLeft;
    public double SelectedRegionLeft
    {
        get => _selectedRegionLeft;
        set => this.RaiseAndSetIfChanged(ref _selectedRegionLeft, value);
    }
    
    private double _selectedRegionTop;
    public double SelectedRegionTop
    {
        get => _selectedRegionTop;
        set => this.RaiseAndSetIfChanged(ref _selectedRegionTop, value);
    }

    private double _selectedRegionWidth;
    public double SelectedRegionWidth
    {
        get => _selectedRegionWidth;
        set => this.RaiseAndSetIfChanged(ref _selectedRegionWidth, value);
    }

    private double _selectedRegionHeight;
    public double SelectedRegionHeight
    {
        get => _selectedRegionHeight;
        set => this.RaiseAndSetIfChanged(ref _selectedRegionHeight, value);
    }
    
    // Properties panel
    private bool _isPropertiesOpen = true;
    public bool IsPropertiesOpen
    {
        get => _isPropertiesOpen;
        set => this.RaiseAndSetIfChanged(ref _isPropertiesOpen, value);
    }

    public IObservable<string> TogglePropertiesButtonIconObservable { get; }
    public ICommand TogglePropertiesOpenCommand { get; }
    /// <summary>
    /// Flips the panel state; the icon observable in the constructor follows it.
    /// </summary>
    private void TogglePropertiesOpen()
    {
        IsPropertiesOpen = !IsPropertiesOpen;
    }

    // Font sizes
    private ObservableCollection<int> _fontSizes = new([8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72]);

    public ObservableCollection<int> FontSizes
    {
        get => _fontSizes;
        set => _fontSizes = value;
    }

    /// <summary>
    /// Built lazily: every enumeration converts each canvas object to a fresh model.
    /// </summary>
    public IEnumerable<CanvasObjectModel> CanvasObjectModels =>
        CanvasContext.CanvasObjects.Select(co => co.ToModel());
    
    private double _canvasWidth;
    public double CanvasWidth
    {
        get => _canvasWidth;
        set => this.RaiseAndSetIfChanged(ref _canvasWidth, value);
    }
    
    private double _canvasHeight;
    public double CanvasHeight
    {
        get => _canvasHeight;
        set => this.RaiseAndSetIfChanged(ref _canvasHeight, value);
    }
    
    /// <summary>
    /// Owned by this view model: the page loader and deactivation dispose the bitmap it replaces or
    /// drops.
    /// </summary>
    private Bitmap? _backgroundImage;
    public Bitmap? BackgroundImage
    {
        get => _backgroundImage;
        set => this.RaiseAndSetIfChanged(ref _backgroundImage, value);
    }
    
    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }
    
    private double _zoomPercentage = 1.0;
    public double ZoomPercentage
    {
        get => _zoomPercentage;
        set => this.RaiseAndSetIfChanged(ref _zoomPercentage, value);
    }
    
    public IObservable<bool> HasSelectedCanvasObject { get; }

    // commands
    public ICommand AddTextCommand { get; }

    /// <summary>
    /// All add methods follow the same sequence. A non-PDF or missing selection returns without
    /// effect. The page size comes from the drawing service, and the factory builds an object of
    /// the requested type. After the type check, the object is initialised with the page size, page
    /// index, file name and template flag. History is pushed before the add so that undo returns to
    /// the state without the object. AddCanvasObject then switches to Pointer mode.
    /// </summary>
    public async Task AddText(bool isInPageTemplate)
    {
        if (_filesContext.SelectedFile is not PDFFileModel file)
        {
            return;
        }
        
        var pageSize = _pdfDrawingService.GetPageSize(file, _filesContext.PageIndex);
        
        var canvasObject = _canvasObjectFactory(CanvasObjectType.Text); 
        
        if (canvasObject is TextCanvasObject textCanvasObject)
        {
            // Text-based objects also receive the font list; the rectangle initialiser below does
            // not.
            await textCanvasObject.InitialiseAsync(_fontService.Fonts, pageSize.Width, pageSize.Height, _filesContext.PageIndex, _filesContext.SelectedFile.FullFileName, isInPageTemplate);
        
            HistoryContext.PushHistory();
            AddCanvasObject(textCanvasObject);
        }
    }

    public ICommand AddPartNumbersCommand { get; }

    public async Task AddPartNumbers(bool isInPageTemplate)
    {
        if (_filesContext.SelectedFile is not PDFFileModel file)
        {
            return;
        }
        
        var pageSize = _pdfDrawingService.GetPageSize(file, _filesContext.PageIndex);
        
        var canvasObject = _canvasObjectFactory(CanvasObjectType.PartNumber);
        
        if (canvasObject is PartNumbersCanvasObject partNumbersCanvasObject)
        {
            // Same sequence as AddText, with a part-number object.
            await partNumbersCanvasObject.InitialiseAsync(_fontService.Fonts, pageSize.Width, pageSize.Height, _filesContext.PageIndex, _filesContext.SelectedFile.FullFileName, isInPageTemplate);
        
            HistoryContext.PushHistory();
            AddCanvasObject(partNumbersCanvasObject);
        }
    }

    public ICommand AddPartInstrumentsCommand { get; }

    public async Task AddPartInstruments(bool isInPageTemplate)
    {
        if (_filesContext.SelectedFile is not PDFFileModel file)
        {
            return;
        }
        
        var pageSize = _pdfDrawingService.GetPageSize(file, _filesContext.PageIndex);
        
        var canvasObject = _canvasObjectFactory(CanvasObjectType.PartInstruments);
        
        if (canvasObject is PartInstrumentsCanvasObject partInstrumentsCanvasObject)
        {
            // Same sequence as AddText, with a part-instruments object. Its text is filled later
            // by the visibility pipeline from the file service.
            await partInstrumentsCanvasObject.InitialiseAsync(_fontService.Fonts, pageSize.Width, pageSize.Height, _filesContext.PageIndex, _filesContext.SelectedFile.FullFileName, isInPageTemplate);
        
            HistoryContext.PushHistory();
            AddCanvasObject(partInstrumentsCanvasObject);
        }
    }

    public ICommand AddWorkDetailsCommand { get; }

    public async Task AddWorkDetails(bool isInPageTemplate)
    {
        if (_filesContext.SelectedFile is not PDFFileModel file)
        {
            return;
        }
        
        var pageSize = _pdfDrawingService.GetPageSize(file, _filesContext.PageIndex);
        
        var canvasObject = _canvasObjectFactory(CanvasObjectType.WorkDetails);
        
        if (canvasObject is WorkDetailsCanvasObject workDetailsCanvasObject)
        {
            // Same sequence as AddText, with a work-details object.
            await workDetailsCanvasObject.InitialiseAsync(_fontService.Fonts, pageSize.Width, pageSize.Height, _filesContext.PageIndex, _filesContext.SelectedFile.FullFileName, isInPageTemplate);
        
            HistoryContext.PushHistory();
            AddCanvasObject(workDetailsCanvasObject);
        }
    }

    public ICommand AddImageCommand { get; }

    /// <summary>
    /// The image variant first asks the user for one image file through the file-picker
    /// interaction. A null or empty result ends the method without creating anything.
    /// </summary>
    public async Task AddImage(bool isInPageTemplate)
    {
        if (_filesContext.SelectedFile is not PDFFileModel file)
        {
            return;
        }

        var pageSize = _pdfDrawingService.GetPageSize(file, _filesContext.PageIndex);

        var result = await Interactions.Interactions.ShowFilePicker.Handle(
            new FilePickerOpenOptions
            {
                Title = "Choose Image",
                AllowMultiple = false,
                FileTypeFilter = [FilePickerTypes.Images]
            });

        if (result == null || result.Count == 0) return;

        var selectedFile = result[0];

        var canvasObject = _canvasObjectFactory(CanvasObjectType.Image);

        if (canvasObject is ImageCanvasObject imageCanvasObject)
        {
            // If opening the stream throws, nothing has been pushed to history yet. Once the
            // stream is open, the finally block disposes it whether initialisation succeeds or
            // fails.
            var stream = await selectedFile.OpenReadAsync();
            
            try
            {
                // The MIME type is chosen from the file name's extension.
                var mimeType = ContentTypesUtility.GetMimeType(Path.GetExtension(selectedFile.Name));
                
                await imageCanvasObject.InitialiseAsync(
                    stream,
                    mimeType,
                    selectedFile.Name,
                    pageSize.Width, pageSize.Height,
                    _filesContext.PageIndex, _filesContext.SelectedFile.FullFileName, isInPageTemplate);

                HistoryContext.PushHistory();
                AddCanvasObject(imageCanvasObject);
            }
            finally
            {
                if (stream != null)
                {
                    await stream.DisposeAsync(); // ✅ cleanup
                }
            }
        }
    }
    
    public ICommand AddRectangleCommand { get; }

    public async Task AddRectangle(bool isInPageTemplate)
    {
        if (_filesContext.SelectedFile is not PDFFileModel file)
        {
            return;
        }
        
        var pageSize = _pdfDrawingService.GetPageSize(file, _filesContext.PageIndex);
        
        var canvasObject = _canvasObjectFactory(CanvasObjectType.Rectangle); 
        
        if (canvasObject is RectangleCanvasObject rectangleCanvasObject)
        {
            // Same sequence as AddText, without fonts.
            await rectangleCanvasObject.InitialiseAsync(pageSize.Width, pageSize.Height, _filesContext.PageIndex, _filesContext.SelectedFile.FullFileName, isInPageTemplate);
        
            HistoryContext.PushHistory();
            AddCanvasObject(rectangleCanvasObject);
        }
    }

    /// <summary>
    /// Pushes no history itself; callers push first. Switching to Pointer keeps the selection and
    /// zeroes any region.
    /// </summary>
    public void AddCanvasObject(ICanvasObject canvasObject)
    {
        CanvasContext.AddCanvasObject(canvasObject);
        SelectionMode = SelectionMode.Pointer;
    }
    
    public void AddCanvasObjects(IEnumerable<ICanvasObject> canvasObjects)
    {
        CanvasContext.AddCanvasObjects(canvasObjects);
        SelectionMode = SelectionMode.Pointer;
    }

    public void SelectCanvasObject(ICanvasObject canvasObjectToSelect)
    {
        CanvasContext.SelectCanvasObject(canvasObjectToSelect);
    }

    /// <summary>
    /// Each delete variant pushes history before changing the canvas, so a single undo restores
    /// everything removed by that call.
    /// </summary>
    public void DeleteCanvasObject(ICanvasObject canvasObject)
    {
        HistoryContext.PushHistory();
        CanvasContext.DeleteCanvasObject(canvasObject);
    }
    
    public void DeleteSelectedCanvasObject()
    {
        HistoryContext.PushHistory();
        CanvasContext.DeleteSelectedCanvasObject();
    }
    
    /// <summary>
    /// The flag is passed straight to the canvas context. With its default of false, OnRemoveFiles
    /// uses this overload to empty the canvas.
    /// </summary>
    public void DeleteCanvasObjects(bool deleteWhenNotPermitted = false)
    {
        HistoryContext.PushHistory();
        CanvasContext.DeleteCanvasObjects(deleteWhenNotPermitted);
    }
    
    public void DeleteCanvasObjects(List<ICanvasObject> canvasObjectsToDelete)
    {
        HistoryContext.PushHistory();
        CanvasContext.DeleteCanvasObjects(canvasObjectsToDelete);
    }

    /// <summary>
    /// Covers the selected region with a white, zero-stroke rectangle that cannot be selected. It
    /// shows only on this page of this file. The region fields are read into the model before
    /// AddCanvasObject, because switching to Pointer zeroes them. The anchor is bottom-left, and
    /// the region left and top become the relative position.
    /// </summary>
    public async Task DeleteRegionAsync(int pageNumber, int numPages, string specifiedFullFileName)
    {
        HistoryContext.PushHistory();
        
        var currentPageRange = new RectangleCanvasObjectModel
        {
            Id = Guid.NewGuid(),
            WidthDeviceIndependentPixels = SelectedRegionWidth,
            HeightDeviceIndependentPixels = SelectedRegionHeight,
            RelativeXDeviceIndependentPixels = SelectedRegionLeft,
            RelativeYDeviceIndependentPixels = SelectedRegionTop,
            PositionAnchor = PageLocation.BottomLeft,
            PagesToAddTo = PagesToAddTo.Selected,
            SpecifiedPageRange = PageRangeHelper.GetPageRangeStringFromPageNumbers([pageNumber]),
            FileScope = FileScope.File,
            SpecifiedFullFileName = specifiedFullFileName,
            FillHexColor = Colors.White.ToHexString(),
            StrokeHexColor = Colors.White.ToHexString(),
            StrokeWidth = 0,
            IsSelectable = false
        };

        // Converts the model into a live object using the current canvas size and page
        // information.
        var canvasObject = CanvasObject.FromModel(currentPageRange, _serviceProvider, CanvasWidth, CanvasHeight, pageNumber, numPages);
        AddCanvasObject(canvasObject);
    }

    /// <summary>
    /// Without a selection this does nothing; otherwise the selected object's model goes to the
    /// clipboard.
    /// </summary>
    public async Task CopyObjectAsync(ClipboardMethod creationMethod = ClipboardMethod.Copy)
    {
        if (CanvasContext.SelectedCanvasObject is null)
        {
            return;
        }

        var model = CanvasContext.SelectedCanvasObject.ToModel();

        await CopyCanvasObjectModelAsync(model, creationMethod);
    }

    /// <summary>
    /// Turns the captured region pixels into an image model placed where the region was, limited to
    /// this page of this file, and labelled with the PNG content type.
    /// </summary>
    public async Task CopyRegionAsync(byte[] imageData, int pageNumber, string specifiedFullFileName, ClipboardMethod creationMethod = ClipboardMethod.Copy)
    {
        var model = new ImageCanvasObjectModel
        {
            Id = Guid.NewGuid(),
            WidthDeviceIndependentPixels = SelectedRegionWidth,
            HeightDeviceIndependentPixels = SelectedRegionHeight,
            RelativeXDeviceIndependentPixels = SelectedRegionLeft,
            RelativeYDeviceIndependentPixels = SelectedRegionTop,
            PositionAnchor = PageLocation.BottomLeft,
            PagesToAddTo = PagesToAddTo.Selected,
            SpecifiedPageRange = PageRangeHelper.GetPageRangeStringFromPageNumbers([pageNumber]),
            FileScope = FileScope.File,
            SpecifiedFullFileName = specifiedFullFileName,
            ImageData = imageData,
            ImageFileName = "",
            ImageContentType = ContentTypesUtility.GetMimeType(".png"),
        };
        
        await CopyCanvasObjectModelAsync(model, creationMethod);
    }

    private async Task CopyCanvasObjectModelAsync(CanvasObjectModel model, ClipboardMethod creationMethod)
    {
        // The payload stores the canvas size and copy or cut method with the model, and the JSON
        // text is passed to the clipboard interaction.
        var serialized = JsonSerializer.Serialize(new ClipboardPayload(model, CanvasWidth, CanvasHeight, creationMethod));

        if (serialized is not null)
        {
            await Interactions.Interactions.CopyCanvasObjectModel.Handle(serialized);
        }
    }

    /// <summary>
    /// Copies with the Cut method, so a later paste keeps the original position, and then deletes
    /// the still-selected object.
    /// </summary>
    public async Task CutObjectAsync()
    {
        await CopyObjectAsync(ClipboardMethod.Cut);
        DeleteCanvasObject(CanvasContext.SelectedCanvasObject!);
    }

    public async Task CutRegionAsync(
        byte[] imageData,
        int pageNumber,
        int numPages,
        string specifiedFullFileName)
    {
        // The copy runs first; DeleteRegionAsync then reads the same region fields, since copying
        // does not change them.
        await CopyRegionAsync(imageData, pageNumber, specifiedFullFileName, ClipboardMethod.Cut);
        await DeleteRegionAsync(pageNumber, numPages, specifiedFullFileName);
    }

    /// <summary>
    /// Pasting adapts the copied model to the target page. It deserializes the payload and returns
    /// on null. Page rules that no longer fit the target page are rewritten, and the page range and
    /// file name are retargeted. Copies are offset, then the object is built, history is pushed and
    /// the object is added.
    /// </summary>
    public async Task PasteObjectAsync(string json, int pageNumber, int numPages, string specifiedFullFileName)
    {
        var payload = JsonSerializer.Deserialize<ClipboardPayload>(json);

        if (payload is null || payload is not { Item: var model })
        {
            return;
        }

        // determine pages to paste onto  
        var containsCurrentPage = model.SpecifiedPageIndices.Select(i => i + 1).Contains(pageNumber);
        // Page numbers here are one-based, matching the +1 applied to the model's zero-based
        // indices above.
        var isOnFirstPage = pageNumber == 1;
        var isOnLastPage = pageNumber == numPages;
        var isOnFile = model.SpecifiedFullFileName == specifiedFullFileName;
        
        // A First rule survives only when pasting onto page 1; otherwise it becomes Selected. For
        // example, a First object pasted onto page 4 ends up on page 4 alone.
        if (model.PagesToAddTo == PagesToAddTo.First && !isOnFirstPage)
        {
            model.PagesToAddTo = PagesToAddTo.Selected;
        }

        // Likewise, a Last rule survives only on the final page. On page 4 of 10 it becomes
        // Selected.
        if (model.PagesToAddTo == PagesToAddTo.Last && !isOnLastPage)
        {
            model.PagesToAddTo = PagesToAddTo.Selected;
        }

        // The parity rule is flipped when the target page does not match it. Even runs first, so an
        // Even rule pasted on an odd page becomes Odd, and the Odd check then sees an odd page and
        // leaves it alone.
        if (model.PagesToAddTo == PagesToAddTo.EvenNumbered && pageNumber.IsOdd())
        {
            model.PagesToAddTo = PagesToAddTo.OddNumbered;
        }
        
        if (model.PagesToAddTo == PagesToAddTo.OddNumbered && pageNumber.IsEven())
        {
            model.PagesToAddTo = PagesToAddTo.EvenNumbered;
        }

        // A range that already includes the target page is kept whole. Otherwise, the range
        // becomes just the target page.
        if (!containsCurrentPage)
        {
            model.SpecifiedPageRange = PageRangeHelper.GetPageRangeStringFromPageNumbers([pageNumber]);
        }

        if (!isOnFile)
        {
            // Pasting into another file rebinds the model to that file, so the file-scope check in
            // the visibility pipeline matches it.
            model.SpecifiedFullFileName = specifiedFullFileName;
        }

        // offset slightly if this has been copied (rather than a cut)
        if (payload.CreationMethod == ClipboardMethod.Copy)
        {
            // Both coordinates move by 10 so the copy does not sit exactly on the original. A cut
            // pastes in place.
            model.RelativeXDeviceIndependentPixels += 10;
            model.RelativeYDeviceIndependentPixels += 10;
        }

        var canvasObject = CanvasObject.FromModel(model, _serviceProvider, CanvasWidth, CanvasHeight, pageNumber, numPages);
        
        SelectionMode = SelectionMode.Pointer;
        
        // History is pushed after the object is built but before it is added, so undo removes only
        // the pasted object.
        HistoryContext.PushHistory();
        AddCanvasObject(canvasObject);
    }
    
    /// <summary>
    /// Expects the files to be gone from Files already. If no files remain, every canvas object is
    /// deleted. Otherwise, only File-scoped objects bound to the removed names are deleted, and
    /// Application-scoped objects stay. Both paths end by clearing history, so no undo step crosses
    /// a file removal.
    /// </summary>
    public void OnRemoveFiles(List<string> fullFileNames)
    {
        if (!_filesContext.Files.Any())
        {
            // remove all if there are no remaining files to display
            DeleteCanvasObjects();
            HistoryContext.ClearHistory();
            return;
        }
        
        // otherwise loop through and remove any file specific to these files
        fullFileNames.Reverse();
        
        var cosToRemove = new List<ICanvasObject>();
        
        foreach (var fullFileName in fullFileNames)
        {
            foreach (var canvasObject in CanvasContext.CanvasObjects)
            {
                if (canvasObject.SpecifiedFullFileName == fullFileName && canvasObject.FileScope == FileScope.File)
                {
                    cosToRemove.Add(canvasObject);
                }
            }
        }
        
        DeleteCanvasObjects(cosToRemove);
        HistoryContext.ClearHistory();
    }
    
    public void OnRemovePages(string fullFileName, string pageRangeToRemove)
    { 
        // One-based page numbers parsed from the range string.
        var pageNumbersToRemove = PageRangeHelper.GetPageNumbersFromPageRangeString(pageRangeToRemove).ToList();
        // The list is reversed. Only its order changes; the count stays the same.
        pageNumbersToRemove.Reverse();
            
        int numPagesToRemove = pageNumbersToRemove.Count();
        
        var cosToRemove = new List<ICanvasObject>();
        
        foreach (var canvasObject in CanvasContext.CanvasObjects)
        {
            // The object's own one-based pages, used both for the delete test and for renumbering.
            var pageNumbers = PageRangeHelper.GetPageNumbersFromPageRangeString(canvasObject.SpecifiedPageRange).ToList();
            
            // Only File-scoped objects of this file with the Selected rule are removed, and only
            // when they sit on a removed page. Objects using rules such as First or Odd stay.
            foreach (var pageNumber in pageNumbersToRemove)
            {
                if (canvasObject.SpecifiedFullFileName == fullFileName 
                    && canvasObject.FileScope == FileScope.File
                    && canvasObject.PagesToAddTo == PagesToAddTo.Selected
                    && pageNumbers.Contains(pageNumber))
                {
                    cosToRemove.Add(canvasObject);
                }
            }
            
            // Each page moves down by the number of removed pages below it. For example, if pages
            // 2 and 4 are removed, page 6 becomes page 4, page 3 becomes page 2 and page 1 stays
            // as it is.
            if (canvasObject.SpecifiedFullFileName == fullFileName 
                && canvasObject.FileScope == FileScope.File
                && canvasObject.PagesToAddTo == PagesToAddTo.Selected)
            {
                var modifiedPageNumbers = pageNumbers.Select(pn => pn - pageNumbersToRemove.Count(r => r < pn));
                
                canvasObject.SpecifiedPageRange = PageRangeHelper.GetPageRangeStringFromPageNumbers(modifiedPageNumbers);
            }
        }
        
        DeleteCanvasObjects(cosToRemove);
        HistoryContext.ClearHistory();
    }

    /// <summary>
    /// Indices here are zero-based. Only File-scoped objects of this file with the Selected rule
    /// are shifted, and each index at or after the insertion point moves by the inserted count. For
    /// example, inserting 3 pages at index 2 keeps 1, moves 2 to 5 and moves 4 to 7. Nothing is
    /// deleted, and history is cleared afterwards.
    /// </summary>
    public void OnInsertPages(string fullFileName, int insertionIndex, int numPagesToInsert)
    {
        foreach (var canvasObject in CanvasContext.CanvasObjects)
        {
            var pageIndices = PageRangeHelper.GetPageIndicesFromPageRangeString(canvasObject.SpecifiedPageRange);
            
            if (canvasObject.SpecifiedFullFileName == fullFileName 
                && canvasObject.FileScope == FileScope.File
                && canvasObject.PagesToAddTo == PagesToAddTo.Selected)
            {
                var modifiedPageIndices = pageIndices.Select(pi => pi >= insertionIndex ? pi + numPagesToInsert : pi);
                
                canvasObject.SpecifiedPageRange = PageRangeHelper.GetPageRangeFromPageIndices(modifiedPageIndices);
            }
        }
        
        HistoryContext.ClearHistory();
    }

    public void OnDuplicatePage(string fullFileName, int pageToDuplicateIndex, int currentPageNumber, int numPages)
    {
        // Opens the slot first. The source index is below the insertion point, so it stays put,
        // while later indices shift before the copies are made.
        OnInsertPages(fullFileName, pageToDuplicateIndex + 1, 1);

        // New objects are gathered here and added after the loop, so the collection being iterated
        // is not changed during enumeration.
        var list = new List<ICanvasObject>();
        
        foreach (var canvasObject in CanvasContext.CanvasObjects)
        {
            var pageIndices = PageRangeHelper.GetPageIndicesFromPageRangeString(canvasObject.SpecifiedPageRange);
            
            if (canvasObject.SpecifiedFullFileName == fullFileName 
                && canvasObject.FileScope == FileScope.File
                && canvasObject.PagesToAddTo == PagesToAddTo.Selected
                && pageIndices.Contains(pageToDuplicateIndex))
            {
                // The copy gets a fresh Id so it is a separate object from the original.
                var model = canvasObject.ToModel();
                model.Id = Guid.NewGuid();

                // The copy takes only the new slot at source+1, and the original stays on the source
                // page. For example, duplicating index 3 gives the copy index 4, while the old
                // index 4 has already moved to 5.
                var modifiedPageIndices = model.SpecifiedPageIndices.Where(pi => pi == pageToDuplicateIndex).Select(pi => pi + 1);
                
                model.SpecifiedPageRange = PageRangeHelper.GetPageRangeFromPageIndices(modifiedPageIndices);

                var newCanvasObject = CanvasObject.FromModel(model, _serviceProvider, CanvasWidth, CanvasHeight, currentPageNumber, numPages);
                
                list.Add(newCanvasObject);
            }
        }
        
        // Adds all copies in one call and switches to Pointer mode. Like the other page-structure
        // edits, this clears history instead of pushing it.
        AddCanvasObjects(list);
        HistoryContext.ClearHistory();
    }

    /// <summary>
    /// Reorders the page ranges of File-scoped, Selected-rule objects of this file to follow a page
    /// move. For example, moving indices [2,3] by +2 gives destMin 4 and destMax 5: 2 becomes 4, 3
    /// becomes 5, the displaced 4 and 5 become 2 and 3, and 1 and 6 stay. An empty list makes Min
    /// throw. A move of 0 leaves every index unchanged.
    /// </summary>
    public void OnMovePages(string fullFileName, List<int> pageIndicesToMove, int moveBy)
    {
        var srcMin = pageIndicesToMove.Min();
        var srcMax = pageIndicesToMove.Max();

        var destMin = srcMin + moveBy;
        var destMax = srcMax + moveBy;

        var numPagesToMove = pageIndicesToMove.Count;

        foreach (var canvasObject in CanvasContext.CanvasObjects)
        {
            var pageIndices = PageRangeHelper.GetPageIndicesFromPageRangeString(canvasObject.SpecifiedPageRange);

            if (canvasObject.SpecifiedFullFileName == fullFileName
                && canvasObject.FileScope == FileScope.File
                && canvasObject.PagesToAddTo == PagesToAddTo.Selected)
            {
                // The projection is lazy; it runs when the new range string is built below.
                var modifiedPageIndices = pageIndices.Select(pi =>
                {
                    // the pages this canvas object were assigned to are moved
                    if (pageIndicesToMove.Contains(pi))
                    {
                        return pi + moveBy;
                    }
                    
                    // moving down, shift all pages between src and dest min (max) up
                    if (moveBy > 0)
                    {
                        if (pi > srcMax && pi <= destMax)
                        {
                            return pi - numPagesToMove;
                        }
                    }
                    
                    // moving up, shift all pages between dest and src min down
                    else
                    {
                        // Moving up, for example [4,5] by -2 gives destMin 2: the displaced 2 and
                        // 3 become 4 and 5, and the moved 4 and 5 become 2 and 3.
                        if (pi >= destMin && pi < srcMin)
                        {
                            return pi + numPagesToMove;
                        }
                    }
                    
                    return pi;
                });

                canvasObject.SpecifiedPageRange = PageRangeHelper.GetPageRangeFromPageIndices(modifiedPageIndices);
            }
        }
        
        HistoryContext.ClearHistory();
    }

    public ReactiveCommand<Unit, Unit> UndoCommand { get; }

    /// <summary>
    /// No-op without a selected file. Otherwise, it passes the canvas size, the fonts and
    /// WaitForPageRenderedAsync as a callback to the history context.
    /// </summary>
    public async Task UndoAsync()
    {
        if (_filesContext.SelectedFile is null)
        {
            return;
        }

        await HistoryContext.UndoAsync(CanvasWidth, CanvasHeight, _fontService.Fonts, WaitForPageRenderedAsync);
    }

    public ReactiveCommand<Unit, Unit> RedoCommand { get; }

    /// <summary>
    /// Mirrors UndoAsync in the other direction.
    /// </summary>
    public async Task RedoAsync()
    {
        if (_filesContext.SelectedFile is null)
        {
            return;
        }
        
        await HistoryContext.RedoAsync(CanvasWidth, CanvasHeight, _fontService.Fonts, WaitForPageRenderedAsync);
    }

    /// <summary>
    /// Starts a transform session in the history context; EndCanvasObjectTransform ends it.
    /// </summary>
    public void BeginCanvasObjectTransform()
    {
        HistoryContext.BeginTransformSession();
    }

    public void EndCanvasObjectTransform()
    {
        HistoryContext.EndTransformSession();
    }
}
