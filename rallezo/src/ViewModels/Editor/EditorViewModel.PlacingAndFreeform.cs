/*
 * Places marking-up objects on the current page of the selected PDF and records each addition in
 * history before adding it. The Placing tool drives PlaceAsync: a press and release either create
 * an object through the factory, size it by the drag and clamp it to the page, or, for cuts and
 * excerpts, set one end at a time. A cut's first end is held in _pendingCut and shown as a marker
 * until the second press completes it. A cut end can also be armed through _movingCut and moved by
 * the next press. Freeform drawing is a separate mode, exclusive with placing and selection, that
 * turns a finished path into a shape outline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using System.Windows.Input;
using rallezo.Domain.Entities;
using rallezo.Services.Editor;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI;
using CanvasObjectModel = rallezo.Services.Editor.Models.CanvasObjectModel;
using HistoryDescription = rallezo.Context.History.HistoryDescription;

namespace rallezo.ViewModels.Editor;

public partial class EditorViewModel : ViewModelBase, IActivatableViewModel
{
    public bool HasObjectsHiddenByTick
    {
        get => _hasObjectsHiddenByTick;
        private set => this.RaiseAndSetIfChanged(ref _hasObjectsHiddenByTick, value);
    }

    public double ZoomPercentage
    {
        get => _zoomPercentage;
        set => this.RaiseAndSetIfChanged(ref _zoomPercentage, value);
    }

    public IObservable<bool> HasSelectedCanvasObject { get; }

    public ICommand AddTextCommand { get; }
    public ICommand AddPartNumbersCommand { get; }
    public ICommand AddPageNumbersCommand { get; }
    public ICommand AddPartInstrumentsCommand { get; }
    public ICommand AddWorkDetailsCommand { get; }
    public ICommand AddImageCommand { get; }
    public ICommand AddRectangleCommand { get; }
    public ICommand AddOvalCommand { get; }
    public ICommand AddCircleCommand { get; }
    public ICommand AddLineCommand { get; }
    public ICommand AddArrowCommand { get; }
    public ICommand AddCutCommand { get; }
    public ICommand AddExcerptCommand { get; }

    public ICommand AddFreeformCommand { get; }
    public ICommand AddFreeformLineCommand { get; }
    public ICommand AddFreeformArrowCommand { get; }

    /// <summary>
    /// The LINQ projection is deferred, so each enumeration converts the canvas objects as they are
    /// at that moment.
    /// </summary>
    public IEnumerable<CanvasObjectModel> CanvasObjectModels => CanvasContext.CanvasObjects.Select(co => co.ToModel());

    /// <summary>
    /// Returns without change when no PDF is selected. The new object is initialised against the
    /// current page's size and index, and history is pushed just before it is added. If the factory
    /// returns another type, nothing is added and no history entry is made.
    /// </summary>
    public async Task AddPartNumbers(bool isInPageTemplate)
    {
        if (_filesContext.SelectedFile is not PDFFileModel file)
            return;

        rallezo.Services.Pdf.Size pageSize = _pdfDrawingService.GetPageSize(file, _filesContext.PageIndex);

        var canvasObject = _canvasObjectFactory(CanvasObjectType.PartNumber);

        if (canvasObject is PartNumbersCanvasObject partNumbersCanvasObject)
        {
            await partNumbersCanvasObject.InitialiseAsync(
                _fontService.Fonts,
                pageSize.Width,
                pageSize.Height,
                _filesContext.PageIndex,
                _filesContext.SelectedFile!.FullFileName,
                isInPageTemplate);

            HistoryContext.PushHistory(HistoryDescription.AddObjects);
            AddCanvasObject(partNumbersCanvasObject);
        }
    }

    /// <summary>
    /// Same flow as AddPartNumbers, using the page-number object.
    /// </summary>
    public async Task AddPageNumbers(bool isInPageTemplate)
    {
        if (_filesContext.SelectedFile is not PDFFileModel file)
            return;

        rallezo.Services.Pdf.Size pageSize = _pdfDrawingService.GetPageSize(file, _filesContext.PageIndex);

        var canvasObject = _canvasObjectFactory(CanvasObjectType.PageNumber);

        if (canvasObject is PageNumbersCanvasObject pageNumbersCanvasObject)
        {
            await pageNumbersCanvasObject.InitialiseAsync(
                _fontService.Fonts,
                pageSize.Width,
                pageSize.Height,
                _filesContext.PageIndex,
                _filesContext.SelectedFile!.FullFileName,
                isInPageTemplate);

            HistoryContext.PushHistory(HistoryDescription.AddObjects);
            AddCanvasObject(pageNumbersCanvasObject);
        }
    }

    /// <summary>
    /// Same flow as AddPartNumbers, using the part-instruments object.
    /// </summary>
    public async Task AddPartInstruments(bool isInPageTemplate)
    {
        if (_filesContext.SelectedFile is not PDFFileModel file)
            return;

        rallezo.Services.Pdf.Size pageSize = _pdfDrawingService.GetPageSize(file, _filesContext.PageIndex);

        var canvasObject = _canvasObjectFactory(CanvasObjectType.PartInstruments);

        if (canvasObject is PartInstrumentsCanvasObject partInstrumentsCanvasObject)
        {
            await partInstrumentsCanvasObject.InitialiseAsync(
                _fontService.Fonts,
                pageSize.Width,
                pageSize.Height,
                _filesContext.PageIndex,
                _filesContext.SelectedFile!.FullFileName,
                isInPageTemplate);

            HistoryContext.PushHistory(HistoryDescription.AddObjects);
            AddCanvasObject(partInstrumentsCanvasObject);
        }
    }

    /// <summary>
    /// Same flow as AddPartNumbers, using the work-details object.
    /// </summary>
    public async Task AddWorkDetails(bool isInPageTemplate)
    {
        if (_filesContext.SelectedFile is not PDFFileModel file)
            return;

        rallezo.Services.Pdf.Size pageSize = _pdfDrawingService.GetPageSize(file, _filesContext.PageIndex);

        var canvasObject = _canvasObjectFactory(CanvasObjectType.WorkDetails);

        if (canvasObject is WorkDetailsCanvasObject workDetailsCanvasObject)
        {
            await workDetailsCanvasObject.InitialiseAsync(
                _fontService.Fonts,
                pageSize.Width,
                pageSize.Height,
                _filesContext.PageIndex,
                _filesContext.SelectedFile!.FullFileName,
                isInPageTemplate);

            HistoryContext.PushHistory(HistoryDescription.AddObjects);
            AddCanvasObject(workDetailsCanvasObject);
        }
    }

    /// <summary>
    /// Every assignment, even of the current value, drops a half-placed cut and its marker and
    /// disarms a moving cut end. So switching or cancelling a tool always abandons those gestures.
    /// IsPlacing and IsObjectSelectMode are raised on every assignment, because
    /// RaiseAndSetIfChanged only notifies when the value really changes.
    /// </summary>
    public PlacingTool Placing
    {
        get => _placing;
        private set
        {
            _pendingCut = null;
            ShowPendingCutStart();

            if (_movingCut is { } leavingCut)
            {
                leavingCut.MovingEnd = null;
                _movingCut           = null;
            }

            this.RaiseAndSetIfChanged(ref _placing, value);
            this.RaisePropertyChanged(nameof(IsPlacing));
            this.RaisePropertyChanged(nameof(IsObjectSelectMode));
        }
    }

    public bool HasPendingCutStart => _pendingCut is not null;

    /// <summary>
    /// The marker is drawn only while a pending start exists and lies on the page now shown.
    /// Otherwise an empty list clears it. HasPendingCutStart is computed, so it is raised here by
    /// hand.
    /// </summary>
    private void ShowPendingCutStart()
    {
        IReadOnlyList<IReadOnlyList<LinePoint>> marker =
            _pendingCut is var (cut, pageIndex, start) && pageIndex == _filesContext.PageIndex
                ? CutGeometry.GetMarker(start, true, cut.MarkerStyle, cut.MarkerHeight)
                : Array.Empty<IReadOnlyList<LinePoint>>();

        PendingCutMarker = marker;
        this.RaisePropertyChanged(nameof(HasPendingCutStart));
    }

    public IReadOnlyList<IReadOnlyList<LinePoint>> PendingCutMarker
    {
        get => _pendingCutMarker;
        private set => this.RaiseAndSetIfChanged(ref _pendingCutMarker, value);
    }

    /// <summary>
    /// Arms moving one end of a cut. A second press disarms it.
    /// </summary>
    public void ToggleMovingCutEnd(MarkedRangeCanvasObject cut, LineEnd end)
    {
        // Pressing the same end of the same cut a second time hits the branch below and disarms
        // it. Pressing the other end, or another cut, re-arms instead.
        var tool = end == LineEnd.Start ? PlacingTool.CutStart : PlacingTool.CutEnd;

        if (Placing == tool && ReferenceEquals(_movingCut, cut))
        {
            CancelPlacing();
            return;
        }

        if (SelectionMode != SelectionMode.ObjectSelect)
            SelectionMode = SelectionMode.ObjectSelect;
        IsDrawingFreeform = false;

        // Placing must be set before _movingCut and MovingEnd, because its setter clears
        // _movingCut and resets the MovingEnd of whatever cut was armed before.
        Placing           = tool;
        _movingCut        = cut;
        cut.MovingEnd     = end;

        SelectCanvasObject(cut);
    }

    public bool IsPlacing => Placing != PlacingTool.None;

    /// <summary>
    /// Pressing the active tool again cancels it. Otherwise selection mode and freeform drawing are
    /// switched off and the selection is cleared. The page-template flag is stored for
    /// CreatePlacedObjectAsync, which reads it when the object is made.
    /// </summary>
    public Task TogglePlacingAsync(PlacingTool tool, bool isInPageTemplate)
    {
        if (Placing == tool)
        {
            CancelPlacing();
            return Task.CompletedTask;
        }

        if (SelectionMode != SelectionMode.ObjectSelect)
            SelectionMode = SelectionMode.ObjectSelect;
        IsDrawingFreeform = false;

        SelectCanvasObject(null);

        _isPlacingInPageTemplate = isInPageTemplate;

        Placing = tool;
        return Task.CompletedTask;
    }

    public void CancelPlacing() => Placing = PlacingTool.None;

    /// <summary>
    /// Creates the object for the press/release pair, adds it and selects it.
    /// </summary>
    public async Task<ICanvasObject?> PlaceAsync(LinePoint pressed, LinePoint released, bool snap)
    {
        if (Placing is PlacingTool.Cut or PlacingTool.Excerpt)
            return await PlaceCutAsync(pressed);

        if (Placing is PlacingTool.CutStart or PlacingTool.CutEnd)
            return MoveCutEnd(pressed);

        var placed = await CreatePlacedObjectAsync();

        if (placed is null)
            return null;

        var distanceX = released.X - pressed.X;
        var distanceY = released.Y - pressed.Y;

        // A click that has not moved anywhere is not a drag: a line or shape pressed-and-released
        // in place would be zero-sized and invisible, so it keeps its default size at the press instead.
        var dragged = Math.Abs(distanceX) >= MinimumDrag || Math.Abs(distanceY) >= MinimumDrag;

        switch (placed)
        {
            case LineCanvasObject line when dragged:
                // Snapping is applied to the release relative to the press, then both ends are
                // clamped to the page.
                line.SetEnds(
                    OnPage(pressed, line),
                    OnPage(snap ? CanvasLineGeometry.Snap(pressed, released) : released, line));
                break;
            case RectangleCanvasObject or OvalCanvasObject or TextCanvasObject when dragged:
                // Only the far corner is clamped, and the box grows from the press toward the
                // drag. With a press at (100,50) and a far corner at (60,80), the size is 40 by
                // 30, X is 100−40=60 and Y is 50. For a circle both sides become 40, with the same
                // X and Y.
                var far      = OnPage(released, placed);
                var sizeX    = Math.Abs(far.X - pressed.X);
                var sizeY    = Math.Abs(far.Y - pressed.Y);

                // A circle is bounded by a square.
                if (placed is OvalCanvasObject { IsCircle: true })
                    sizeX = sizeY = Math.Max(sizeX, sizeY);

                // The 1-unit floor keeps a drag along one axis from giving a zero-sized side.
                placed.Width  = Math.Max(sizeX, 1);
                placed.Height = Math.Max(sizeY, 1);
                placed.X      = far.X < pressed.X ? pressed.X - placed.Width : pressed.X;
                placed.Y      = far.Y < pressed.Y ? pressed.Y - placed.Height : pressed.Y;
                break;
            default:
                placed.X = pressed.X;
                placed.Y = pressed.Y;
                break;
        }

        // Runs for every case, so a default-sized object placed near an edge is pulled fully onto
        // the page.
        KeepOnPage(placed);

        return Add(placed);
    }

    /// <summary>
    /// A cut is placed end by end: the first press places its start, the next one completes it.
    /// </summary>
    private async Task<ICanvasObject?> PlaceCutAsync(LinePoint clicked)
    {
        if (_filesContext.SelectedFile is not PDFFileModel file)
            return null;

        var pageSize = _pdfDrawingService.GetPageSize(file, _filesContext.PageIndex);

        // The press is pulled onto the page first.
        var at = new LinePoint(
            Math.Clamp(clicked.X, 0, pageSize.Width),
            Math.Clamp(clicked.Y, 0, pageSize.Height));

        if (this._pendingCut is not var (pending, pageIndex, start))
        {
            // Placing is checked again after the await. If the tool was changed or cancelled while
            // the object initialised, no pending start is stored.
            if (await CreatePlacedObjectAsync() is MarkedRangeCanvasObject created &&
                Placing is PlacingTool.Cut or PlacingTool.Excerpt)
            {
                _pendingCut = (created, _filesContext.PageIndex, at);
                ShowPendingCutStart();
            }

            return null;
        }

        // The object was initialised with the first page's size. Its canvas size and current page
        // are updated to the page of the second press.
        pending.CanvasWidth  = pageSize.Width;
        pending.CanvasHeight = pageSize.Height;

        pending.CurrentPageIndex = _filesContext.PageIndex;
        pending.SetEnds(pageIndex, start, _filesContext.PageIndex, at);

        // Add cancels placing, and the Placing setter then clears _pendingCut, so the next press
        // starts a new cut.
        return Add(pending);
    }

    /// <summary>
    /// Moves the armed end of a cut to the press; the other end stays where it is.
    /// </summary>
    private ICanvasObject? MoveCutEnd(LinePoint clicked)
    {
        // The tool and the cut are read before CancelPlacing, because the Placing setter clears
        // _movingCut.
        var movingStart = Placing == PlacingTool.CutStart;
        var cut         = _movingCut;

        CancelPlacing();

        // Returns null if the cut has been removed from the canvas since it was armed.
        if (cut is null || _filesContext.SelectedFile is not PDFFileModel file ||
            !CanvasContext.CanvasObjects.Contains(cut))
            return null;

        var pageSize = _pdfDrawingService.GetPageSize(file, _filesContext.PageIndex);

        // The press is pulled onto the page first, as placing the cut does.
        var at = new LinePoint(
            Math.Clamp(clicked.X, 0, pageSize.Width),
            Math.Clamp(clicked.Y, 0, pageSize.Height));

        int pageIndex = _filesContext.PageIndex;

        // The end change is bracketed as a canvas object transform. Its end is scheduled on the
        // main-thread scheduler rather than called at once, so it runs after the current work.
        BeginCanvasObjectTransform();

        cut.CanvasWidth      = pageSize.Width;
        cut.CanvasHeight     = pageSize.Height;
        cut.CurrentPageIndex = pageIndex;

        // Only the armed end takes the new page and point. The other end is passed back unchanged.
        if (movingStart)
            cut.SetEnds(pageIndex, at, cut.EndPageIndex, cut.EndPoint);
        else
            cut.SetEnds(cut.StartPageIndex, cut.StartPoint, pageIndex, at);

        Avalonia.Threading.Dispatcher.UIThread.Post(EndCanvasObjectTransform);

        RefreshPageShown(file.FullFileName, false);
        SelectCanvasObject(cut);

        return cut;
    }

    /// <summary>
    /// Places the selected tool's object at its default position. A cut or an excerpt is placed
    /// end by end instead.
    /// </summary>
    public async Task<ICanvasObject?> PlaceAtDefaultAsync()
    {
        RectangleSelectingCanvasObject? placed = null;

        if (Placing is not (PlacingTool.Cut or PlacingTool.Excerpt))
            placed = await CreatePlacedObjectAsync();

        return placed is not null ? Add(placed) : null;
    }

    /// <summary>
    /// History is pushed before the object is added, and the object is then selected so the next
    /// drag acts on it.
    /// </summary>
    private ICanvasObject Add(RectangleSelectingCanvasObject placed)
    {
        // The tool's job is done: the next drag should manipulate the object, not place another one.
        CancelPlacing();

        HistoryContext.PushHistory(HistoryDescription.AddObjects);
        AddCanvasObject(placed);
        SelectCanvasObject(placed);
        return placed;
    }

    /// <summary>
    /// Each case checks the factory's result type. A mismatch falls through to default and returns
    /// null. Oval and Circle share one object type and differ only by a flag, as do Line and Arrow.
    /// </summary>
    private async Task<RectangleSelectingCanvasObject?> CreatePlacedObjectAsync()
    {
        if (Placing == PlacingTool.None || _filesContext.SelectedFile is not PDFFileModel file)
            return null;

        var pageSize  = _pdfDrawingService.GetPageSize(file, _filesContext.PageIndex);
        var width     = pageSize.Width;
        var height    = pageSize.Height;
        var pageIndex = _filesContext.PageIndex;
        var fileName  = file.FullFileName;
        var pageTemplate = _isPlacingInPageTemplate;

        switch (Placing)
        {
            case PlacingTool.Text when _canvasObjectFactory(CanvasObjectType.Text) is TextCanvasObject text:
                await text.InitialiseAsync(_fontService.Fonts, width, height, pageIndex, fileName, pageTemplate);
                return text;
            case PlacingTool.Rectangle when _canvasObjectFactory(CanvasObjectType.Rectangle) is RectangleCanvasObject rectangle:
                await rectangle.InitialiseAsync(width, height, pageIndex, fileName, pageTemplate);
                return rectangle;
            case PlacingTool.Oval or PlacingTool.Circle when _canvasObjectFactory(CanvasObjectType.Oval) is OvalCanvasObject oval:
                await oval.InitialiseAsync(width, height, pageIndex, fileName, Placing == PlacingTool.Circle, pageTemplate);
                return oval;
            case PlacingTool.Line or PlacingTool.Arrow when _canvasObjectFactory(CanvasObjectType.Line) is LineCanvasObject line:
                await line.InitialiseAsync(width, height, pageIndex, fileName, Placing == PlacingTool.Arrow, pageTemplate);
                return line;
            case PlacingTool.Cut when _canvasObjectFactory(CanvasObjectType.Cut) is CutCanvasObject cut:
                await cut.InitialiseAsync(_fontService.Fonts, width, height, pageIndex, fileName, pageTemplate);
                return cut;
            case PlacingTool.Excerpt when _canvasObjectFactory(CanvasObjectType.Excerpt) is ExcerptCanvasObject excerpt:
                await excerpt.InitialiseAsync(_fontService.Fonts, width, height, pageIndex, fileName, pageTemplate);
                return excerpt;
            default:
                return null;
        }
    }

    /// <summary>
    /// Clamps a point to the range [0, canvas size] of the given object's page.
    /// </summary>
    private static LinePoint OnPage(LinePoint point, ICanvasObject on) =>
        new(Math.Clamp(point.X, 0, on.CanvasWidth), Math.Clamp(point.Y, 0, on.CanvasHeight));

    /// <summary>
    /// Pulls the placed object's bounds back onto the page.
    /// </summary>
    private static void KeepOnPage(RectangleSelectingCanvasObject placed)
    {
        placed.X = Math.Clamp(placed.X, 0, Math.Max(0, placed.CanvasWidth - placed.Width));
        placed.Y = Math.Clamp(placed.Y, 0, Math.Max(0, placed.CanvasHeight - placed.Height));
    }

    /// <summary>
    /// The three derived tool flags are raised here along with IsObjectSelectMode, since they
    /// depend on this value.
    /// </summary>
    public bool IsDrawingFreeform
    {
        get => _isDrawingFreeform;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isDrawingFreeform, value);
            this.RaisePropertyChanged(nameof(IsObjectSelectMode));
            RaiseFreeformToolChanged();
        }
    }

    /// <summary>
    /// Changing the tool alone also refreshes the derived flags.
    /// </summary>
    public FreeformTool FreeformTool
    {
        get => _freeformTool;
        private set
        {
            this.RaiseAndSetIfChanged(ref _freeformTool, value);
            RaiseFreeformToolChanged();
        }
    }

    public bool IsDrawingFreeformShape => IsDrawingFreeform && FreeformTool == FreeformTool.Shape;
    public bool IsDrawingFreeformLine => IsDrawingFreeform && FreeformTool == FreeformTool.Line;
    public bool IsDrawingFreeformArrow => IsDrawingFreeform && FreeformTool == FreeformTool.Arrow;

    private void RaiseFreeformToolChanged()
    {
        this.RaisePropertyChanged(nameof(IsDrawingFreeformShape));
        this.RaisePropertyChanged(nameof(IsDrawingFreeformLine));
        this.RaisePropertyChanged(nameof(IsDrawingFreeformArrow));
    }

    public void StartFreeformDrawing(bool isInPageTemplate) => ToggleFreeformDrawing(FreeformTool.Shape, isInPageTemplate);

    public void StartFreeformLineDrawing(bool isArrow, bool isInPageTemplate) =>
        ToggleFreeformDrawing(isArrow ? FreeformTool.Arrow : FreeformTool.Line, isInPageTemplate);

    /// <summary>
    /// Pressing the active tool again stops drawing. A different tool switches directly, without
    /// leaving drawing mode.
    /// </summary>
    private void ToggleFreeformDrawing(FreeformTool tool, bool isInPageTemplate)
    {
        if (IsDrawingFreeform && FreeformTool == tool)
        {
            CancelFreeformDrawing();
            return;
        }

        // Drawing leaves region selection for object selection.
        if (SelectionMode != SelectionMode.ObjectSelect)
            SelectionMode = SelectionMode.ObjectSelect;

        // The two left-button tools would otherwise fight over the same gesture.
        CancelPlacing();

        SelectCanvasObject(null);

        _isFreeformInPageTemplate = isInPageTemplate;

        // The tool is set before drawing is turned on, so the derived flags never show drawing
        // with the previous tool.
        FreeformTool      = tool;
        IsDrawingFreeform = true;
    }

    public void CancelFreeformDrawing() => IsDrawingFreeform = false;

    /// <summary>
    /// Any tool other than Shape, meaning line or arrow, goes to the line finisher.
    /// </summary>
    public async Task<ICanvasObject?> FinishDrawingAsync(IReadOnlyList<LinePoint> path) =>
        FreeformTool == FreeformTool.Shape
            ? await FinishFreeformDrawingAsync(path)
            : await FinishFreeformLineDrawingAsync(path);

    public async Task<FreeformCanvasObject?> FinishFreeformDrawingAsync(IReadOnlyList<LinePoint> path)
    {
        // Drawing mode ends before the path is checked, so a stroke that produces no shape still
        // leaves freeform mode.
        IsDrawingFreeform = false;

        // When FromDrawing gives no result, nothing is created and null is returned.
        if (FreeformGeometry.FromDrawing(FreeformCurve.Steady(path), 1.5) is not var (left, top, width, height, ring))
            return null;

        if (_filesContext.SelectedFile is not PDFFileModel file ||
            _canvasObjectFactory(CanvasObjectType.Freeform) is not FreeformCanvasObject shape)
            return null;

        var pageSize = _pdfDrawingService.GetPageSize(file, _filesContext.PageIndex);

        await shape.InitialiseAsync(
            pageSize.Width,
            pageSize.Height,
            _filesContext.PageIndex,
            file.FullFileName,
            _isFreeformInPageTemplate);

        // ToBox fits the ring to the width and height, and each point is shifted by left and top
        // into page coordinates. For example, with left 40 and top 20, the point (5,7) becomes
        // (45,27).
        shape.SetPageOutline(FreeformGeometry.ToBox(ring, width, height)
                                             .Select(outline => (IReadOnlyList<LinePoint>)outline.Select(
                                                 p => new LinePoint(p.X + left, p.Y + top)).ToList())
                                             .ToList());

        // The shape is selected like any placed object, but placing is not cancelled here, since
        // ToggleFreeformDrawing already did that.
        HistoryContext.PushHistory(HistoryDescription.AddObjects);
        AddCanvasObject(shape);
        SelectCanvasObject(shape);
        return shape;
    }
}
