/*
 * Keeps the editor's page drawing, selection state, command availability and undo history in step
 * with the shared files context through reactive pipelines set up in the constructor. Changes to
 * the file, page, page version or recovered objects feed a throttled draw-ahead pass. History
 * events mark the files unsaved, refresh the objects shown and re-key recovered object ids when
 * files move. Those recovered ids live in _recoveredFromMoved, which history also tracks, so undo
 * and redo restore it along with the files. The add, undo and redo commands stay disabled while no
 * files are loaded or history is restoring.
 */
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using DynamicData;
using DynamicData.Binding;
using rallezo.Context;
using rallezo.Context.Canvas;
using rallezo.Context.History;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Editor;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.Services.TextAndNumbering;
using rallezo.Utilities;
using rallezo.ViewModels.Editor.CanvasObjects;
using rallezo.ViewModels.Pages;
using ReactiveUI;

namespace rallezo.ViewModels.Editor;

public partial class EditorViewModel : ViewModelBase, IActivatableViewModel
{
    /// <summary>
    /// Source of the files, the selected file and page, and the canvas and history contexts that
    /// CanvasContext and HistoryContext forward to.
    /// </summary>
    private IFilesContext _filesContext;
    private readonly CanvasObjectFactory _canvasObjectFactory;
    private readonly IFontService _fontService;
    private readonly IServiceProvider _serviceProvider;
    private readonly IFileService _fileService;
    private readonly TranslationSource _translationSource;
    private readonly IPdfDrawingService _pdfDrawingService;
    private readonly RulerPreferences _rulerPreferences;
    private const double _renderScale = 4D;
    /// <summary>
    /// Single-slot semaphore that serialises draw-ahead passes, so one Expire and DrawAhead
    /// sequence finishes before the next begins.
    /// </summary>
    private readonly SemaphoreSlim _recovering = new(1, 1);
    private bool _isShown;
    private PageViewModel? _currentPage;
    private readonly ObservableAsPropertyHelper<bool> _isRegionSelectionAdornerVisible;
    private readonly ObservableAsPropertyHelper<bool> _isRegionSelectMode;
    private SelectionMode _selectionMode;
    private double _selectedRegionLeft;
    private double _selectedRegionTop;
    private double _selectedRegionWidth;
    private double _selectedRegionHeight;
    private bool _isLassoSelect;
    private bool _isEditingRegionPoints;
    private (int, int)? _selectedRegionPoint;
    private double _canvasWidth;
    private double _canvasHeight;
    private Avalonia.Media.Imaging.Bitmap? _backgroundImage;
    private (PageViewModel, PageDrawnFrom)? _drawn;
    /// <summary>
    /// The SerialDisposable means that assigning a new Disposable to it disposes the one it held
    /// before.
    /// </summary>
    private (PageViewModel, PageDrawnFrom, SerialDisposable)? _drawing;
    private readonly IDisposable _filesChanged;
    private readonly IDisposable _drawAhead;

    public ViewModelActivator Activator { get; } = new();

    public EditorViewModel(
        IFilesContext filesContext,
        CanvasObjectFactory canvasObjectFactory,
        IServiceProvider serviceProvider,
        IFontService fontService,
        IFileService fileService,
        TranslationSource translationSource,
        IPdfDrawingService pdfDrawingService,
        RulerPreferences rulerPreferences)
    {
        _filesContext = filesContext;
        _serviceProvider = serviceProvider;
        _canvasObjectFactory = canvasObjectFactory;
        _fontService = fontService;
        _fileService = fileService;
        _translationSource = translationSource;
        _pdfDrawingService = pdfDrawingService;
        _rulerPreferences = rulerPreferences;

        // The icon shows the close glyph while the properties panel is open and the open glyph
        // while it is closed.
        TogglePropertiesOpenCommand = ReactiveCommand.Create(TogglePropertiesOpen);

        TogglePropertiesButtonIconObservable = this.WhenAnyValue(x => x.IsPropertiesOpen)
            .Select(x => x ?
                "avares://rallezo/Assets/Icons/right-panel-close.svg" :
                "avares://rallezo/Assets/Icons/right-panel-open.svg"
        );

        // WhenAnyValue also emits the current value on subscription, so every object takes the
        // canvas size at construction and again on every canvas resize.
        this.WhenAnyValue(vm => vm.CanvasWidth)
            .Subscribe(ApplyCanvasWidth);

        this.WhenAnyValue(vm => vm.CanvasHeight)
            .Subscribe(ApplyCanvasHeight);

        // Kept as a field so the Files collection-changed handler can be detached when this
        // subscription is disposed.
        _filesChanged = Observable
            .FromEventPattern<
                NotifyCollectionChangedEventHandler,
                NotifyCollectionChangedEventArgs
            >(
            h => _filesContext.Files.CollectionChanged += h,
            h => _filesContext.Files.CollectionChanged -= h)
            .Subscribe(OnFilesChanged);

        // Any of these eight values changing starts a draw-ahead pass, but only while the selected
        // file is selected and the editor draws ahead. Throttle waits for a quiet spell of
        // DrawAheadAfter, so rapid page flips collapse into one pass, which then waits for the
        // shown pages to be drawn. Switch follows only the newest pass.
        _drawAhead = Observable.Switch(this.WhenAnyValue(
                vm => vm._filesContext.SelectedFile,
                vm => vm._filesContext.PageIndex,
                vm => vm._filesContext.SelectedPage,
                vm => vm._filesContext.SelectedPage.Version,
                vm => vm.RecoveredObjectsVersion,
                vm => vm._filesContext.SelectedFile.IsSelected,
                vm => vm.PagesVersion,
                vm => vm._filesContext.CanvasContext.RecoveredObjectIds,
                (_, _, _, _, _, _, _, _) => Unit.Default
            ).Where(_ => _filesContext.SelectedFile?.IsSelected == true)
            .Where(DrawsAheadNow)
            .Throttle(ShownPagesDrawing.DrawAheadAfter)
            .Select(PageDrawnNotice))
        .ObserveOn(RxSchedulers.MainThreadScheduler)
        .Subscribe(DrawAheadOnNotice);

        this.WhenActivated((Action<IDisposable> deactivation) =>
        {
            var disposables = new CompositeDisposable();
            deactivation(disposables);
            OnActivated(disposables);
        });

        HasSelectedCanvasObject = this.WhenAnyValue(x => x.CanvasContext.SelectedCanvasObject)
            .Select(x => x != null);

        // The adorner is visible only outside Object mode and only when the region has positive
        // width and height. For example, Region mode with width 120 and height 0 keeps it hidden.
        _isRegionSelectionAdornerVisible = this.WhenAnyValue(
            vm => vm.SelectionMode,
            vm => vm.SelectedRegionWidth,
            vm => vm.SelectedRegionHeight
        ).Select(x =>
        {
            var (selectionMode, width, height) = x;

            return selectionMode != SelectionMode.ObjectSelect && width > 0 && height > 0;
        }).ToProperty(this, x => x.IsRegionSelectionAdornerVisible);

        _isRegionSelectMode = this
            .WhenAnyValue(vm => vm.SelectionMode)
            .Select(x =>
            {
                return x == SelectionMode.RegionSelect;
            })
            .ToProperty(this, x => x.IsRegionSelectMode, initialValue: false);

        // Any mode that gives the left button its own job (region selection, freeform drawing or
        // placing) makes panning with the left button need Space.
        RequireSpaceToLeftButtonPan = this
            .WhenAnyValue(vm => vm.SelectionMode, vm => vm.IsDrawingFreeform, vm => vm.IsPlacing)
            .Select(x =>
            {
                var (selectionMode, isDrawingFreeform, isPlacingObject) = x;

                return selectionMode != SelectionMode.ObjectSelect || isDrawingFreeform || isPlacingObject;
            });

        // Follows whether the current page has its image or is loading it, switching to each new
        // page and emitting false when there is no page. The 50 ms throttle absorbs brief flips
        // between the two states, and DistinctUntilChanged drops repeats.
        var pageLoadedOrLoading = Observable.Switch(this
            .WhenAnyValue(vm => vm.CurrentPage)
            .Select(p => p != null
                ? p.WhenAnyValue(page => page.Image).CombineLatest(p.LoadImageCommand.IsExecuting, (image, loading) => image != null || loading)
                : Observable.Return(false)))
            .Throttle(TimeSpan.FromMilliseconds(50))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .DistinctUntilChanged();

        // CombineLatest emits only after every source has produced a value. StartWith seeds the
        // restoring flag so the result does not wait for the first Restoring event. Commands are
        // enabled when files exist and history is not restoring.
        CommandsEnabled = _filesContext.HasFilesObservable
            .CombineLatest(pageLoadedOrLoading, HistoryContext.Restoring.StartWith(HistoryContext.IsRestoring),
            (hasFiles, loading, restoring) => !restoring && hasFiles)
            .DistinctUntilChanged();

        // Edited objects leave the files unsaved; an undo or redo that swaps the canvas objects
        // recomputes which of them show on the page.
        HistoryContext.Edited.Subscribe(MarkUnsaved);

        HistoryContext.CanvasRestored.Subscribe(RefreshSelectedPage);

        // Objects and recovered ids drawn into a moved file follow it to its new path.
        HistoryContext.FilesMoved.Subscribe(OnFileMovedNotice);

        // Capture hands history the immutable dictionary itself, so later SetItem calls cannot
        // change a captured snapshot. Two states are equal when they are the same reference, or
        // when they have the same count and every key maps to id sequences that match in order.
        HistoryContext.Track(new HistoryState<ImmutableDictionary<string, IReadOnlySet<System.Guid>>>(
            GetRecoveredFromMoved,
            SetRecoveredFromMovedAsync,
            (a, b) => ReferenceEquals(a, b) || (a.Count == b.Count && !a.Any(kv => !b.TryGetValue(kv.Key, out var v) || !kv.Value.SequenceEqual(v)))));

        // Each added file first takes over any ids recovered from its moved path, then is marked
        // unsaved if it was drawn into. SubscribeMany gives each file its own tick watch, which is
        // disposed when the file leaves the collection.
        _filesContext.Files
            .ToObservableChangeSet()
            .OnItemAdded(TakeRecoveredFromMovedFile)
            .OnItemAdded(MarkUnsavedIfDrawnInto)
            .SubscribeMany(WatchFileSelection)
        .Subscribe();

        // True when either a region is showing or a canvas object is selected.
        var canvasObjectSelectedObservable = this.WhenAnyValue(vm => vm.IsRegionSelectionAdornerVisible, vm => vm.CanvasContext.SelectedCanvasObject, (regionVisible, selectedObj) =>
        {
            return regionVisible || selectedObj != null;
        });

        CanCutOrCopy = CommandsEnabled.CombineLatest(canvasObjectSelectedObservable, (commandsEnabled, canvasObjSelected) =>
        {
            return commandsEnabled && canvasObjSelected;
        }).DistinctUntilChanged();


        // Every add command takes a bool argument and follows CommandsEnabled for whether it can
        // execute.
        AddPartNumbersCommand = ReactiveCommand.CreateFromTask<bool>(AddPartNumbers, CommandsEnabled);
        AddPageNumbersCommand = ReactiveCommand.CreateFromTask<bool>(AddPageNumbers, CommandsEnabled);
        AddPartInstrumentsCommand = ReactiveCommand.CreateFromTask<bool>(AddPartInstruments, CommandsEnabled);
        AddWorkDetailsCommand = ReactiveCommand.CreateFromTask<bool>(AddWorkDetails, CommandsEnabled);
        AddImageCommand = ReactiveCommand.CreateFromTask<bool>(AddImageCanvasObjectAsync, CommandsEnabled);
        AddTextCommand = ReactiveCommand.CreateFromTask<bool>(ToggleTextPlacingAsync, CommandsEnabled);
        AddRectangleCommand = ReactiveCommand.CreateFromTask<bool>(ToggleRectanglePlacingAsync, CommandsEnabled);
        AddOvalCommand = ReactiveCommand.CreateFromTask<bool>(ToggleOvalPlacingAsync, CommandsEnabled);
        AddCircleCommand = ReactiveCommand.CreateFromTask<bool>(ToggleCirclePlacingAsync, CommandsEnabled);
        AddLineCommand = ReactiveCommand.CreateFromTask<bool>(ToggleLinePlacingAsync, CommandsEnabled);
        AddArrowCommand = ReactiveCommand.CreateFromTask<bool>(ToggleArrowPlacingAsync, CommandsEnabled);
        AddCutCommand = ReactiveCommand.CreateFromTask<bool>(ToggleCutPlacingAsync, CommandsEnabled);
        AddExcerptCommand = ReactiveCommand.CreateFromTask<bool>(ToggleExcerptPlacingAsync, CommandsEnabled);

        // While a marked-range object is selected, each end it asks to move arms placing for that
        // end. Switch drops the previous object's subscription when the selection changes.
        Observable.Switch(this.WhenAnyValue(x => x.CanvasContext.SelectedCanvasObject)
            .Select(x => x is MarkedRangeCanvasObject mrObj ? mrObj.MoveEndRequests.Select(end => (mrObj, end)) : Observable.Empty<(MarkedRangeCanvasObject, LineEnd)>()))
            .Subscribe(OnMovingCutEndRequested);

        this.WhenAnyValue(vm => vm._filesContext.PageIndex).Subscribe(_ =>
        {
            if (CanvasContext.SelectedCanvasObject is MarkedRangeCanvasObject mrObj)
            {
                // The user has changed pages - deselect the selected cut.
                SelectCanvasObject(null);
            }
        });
        // A pending cut start shows only on its own page.
        this.WhenAnyValue(vm => vm._filesContext.PageIndex).Subscribe(OnPendingCutChanged);
        // Skip(1) ignores the value present at construction, so only an actual switch to another
        // file cancels a cut being placed.
        this.WhenAnyValue(vm => vm._filesContext.SelectedFile)
            .Skip(1)
            .Where(HasCutInProgress)
            .Subscribe(CancelPlacingFor);

        // Each freeform command cancels any placing first, so placing and freeform drawing are
        // never active together.
        AddFreeformCommand = ReactiveCommand.Create<bool>(StartFreeformDrawing, CommandsEnabled);

        AddFreeformLineCommand = ReactiveCommand.Create<bool>(StartFreeformLineDrawingDefault, CommandsEnabled);

        AddFreeformArrowCommand = ReactiveCommand.Create<bool>(StartFreeformLineDrawingAlternate, CommandsEnabled);

        // StartWith(false) gives CombineLatest a page-ready value before the throttled page stream
        // first emits. Undo therefore starts disabled until a page is loaded or loading and
        // history can undo.
        var undoCanExecute = pageLoadedOrLoading.StartWith(false)
            .CombineLatest(HistoryContext.CanUndo, (pageReady, canUndo) => pageReady && canUndo)
            .DistinctUntilChanged();

        UndoCommand = ReactiveCommand.CreateFromTask(UndoAsync, undoCanExecute);

        // Gated the same way as undo, using CanRedo.
        var redoCanExecute = pageLoadedOrLoading.StartWith(false)
            .CombineLatest(HistoryContext.CanRedo, (pageReady, canRedo) => pageReady && canRedo)
            .DistinctUntilChanged();

        RedoCommand = ReactiveCommand.CreateFromTask(RedoAsync, redoCanExecute);
    }
    private bool _isLoading;
    public ICanvasContext CanvasContext => _filesContext.CanvasContext;
    public IHistoryContext HistoryContext => _filesContext.HistoryContext;

    private IReadOnlyList<IReadOnlyList<LinePoint>> _selectedRegionOutline = [];

    private bool _isPropertiesOpen = true;

    /// <summary>
    /// Immutable, so a new map replaces the old one on each update.
    /// </summary>
    private ImmutableDictionary<IFile, IReadOnlySet<Guid>> _savedIdsReadAhead = ImmutableDictionary<IFile, IReadOnlySet<Guid>>.Empty;
    private readonly HashSet<IFile> _readingAhead = [];
    private double _zoomPercentage = 1;
    private IReadOnlyList<IReadOnlyList<LinePoint>> _pendingCutMarker = [];
    private bool _releaseWhenHidden;
    private ImmutableDictionary<string, IReadOnlySet<Guid>> _recoveredFromMoved = ImmutableDictionary<string, IReadOnlySet<Guid>>.Empty;
    private bool _shownSinceSignIn;
    private IFile? _awaitingSavedObjectsOf;
    private bool _isAwaitingSavedObjectsRead;
    private bool _hasObjectsHiddenByTick;

    public async Task InitialiseAsync()
    {
    }

    public async Task WaitForPageRenderedAsync()
    {
        // DistinctUntilChanged with Buffer(2, 1) yields consecutive pairs of IsLoading values, and
        // only the true-to-false pair matches. If loading is already false, this waits for a whole
        // load to start and finish.
        _ = await this.WhenAnyValue(p => p.IsLoading).DistinctUntilChanged()
                   .Buffer(2, 1)
                   .Where(w => w.Count == 2 && w[0] && !w[1])
                   .Take(1).ToTask();

        // Just to make sure the bitmap has really rendered
        await Task.Delay(120);
    }

    public PageViewModel? CurrentPage { get => _currentPage; set => this.RaiseAndSetIfChanged(ref _currentPage, value); }
    public IObservable<bool> CommandsEnabled { get; }
    public IObservable<bool> CanCutOrCopy { get; }
    public bool IsRegionSelectionAdornerVisible => _isRegionSelectionAdornerVisible.Value;
    public bool IsRegionSelectMode => _isRegionSelectMode.Value;
    /// <summary>
    /// The colour of the region's dashed outline; the region canvas is filled with a see-through brush of it so that
    /// presses anywhere on the page reach it while a region is being selected.
    /// </summary>
    public Avalonia.Media.Color OutlineColor => Avalonia.Media.Colors.Black;
    /// <summary>
    /// The setter always turns freeform drawing off and cancels placing, even when the mode is
    /// unchanged. It raises the derived mode flags, clears the region when leaving Region mode, and
    /// deselects the canvas object when leaving Object mode.
    /// </summary>
    public SelectionMode SelectionMode
    {
        get => _selectionMode;
        set
        {
            _ = this.RaiseAndSetIfChanged(ref _selectionMode, value);

            IsDrawingFreeform = false;

            CancelPlacing();

            this.RaisePropertyChanged(nameof(IsRectangleRegionSelectMode));
            this.RaisePropertyChanged(nameof(IsLassoRegionSelectMode));
            this.RaisePropertyChanged(nameof(IsObjectSelectMode));

            if (value != SelectionMode.RegionSelect)
            {
                ClearRegion();
            }
            if (value != SelectionMode.ObjectSelect)
            {
                SelectCanvasObject(null);
            }
        }
    }
    public bool IsObjectSelectMode
    {
        // Object select mode holds only while no freeform drawing and no placing is active, so
        // starting either tool clears this flag without changing SelectionMode.
        get => SelectionMode == SelectionMode.ObjectSelect && !IsDrawingFreeform && Placing == PlacingTool.None;
        // Setting false changes nothing and only re-raises the property, so the bound control
        // reverts to the computed value.
        set
        {
            if (value) SelectionMode = SelectionMode.ObjectSelect;
            this.RaisePropertyChanged(nameof(IsObjectSelectMode));
        }
    }
    public IObservable<bool> RequireSpaceToLeftButtonPan { get; }
    public RulerPreferences Rulers => _rulerPreferences;
    private const double MinimumDrag = 4.0;
    private PlacingTool _placing;
    /// <summary>
    /// A pending cut names the cut object, a vertex index and a point.
    /// </summary>
    private (MarkedRangeCanvasObject Cut, int VertexIndex, LinePoint Point)? _pendingCut;
    private MarkedRangeCanvasObject? _movingCut;

    private bool _isPlacingInPageTemplate;
    private bool _isDrawingFreeform;

    private FreeformTool _freeformTool;
    private bool _isFreeformInPageTemplate;

    private int _recoveredObjectsVersion;
    private bool _hasUnsavedChanges;
    private int _pagesVersion;
}
