/*
 * Models a range that spans pages, with each of its two markers on its own page at its own point,
 * and turns it into what a canvas view draws and hit-tests one page at a time. Style comes from a
 * default model through InitialiseAsync or SetStyle. Markers are placed through SetEnds,
 * MoveMarker and MoveBy, always clamped to the canvas. Redraw turns the current page index and
 * both ends into PageDrawing, MarkerHandles, PageLabels and the parallel label-handle lists, and
 * the click tests read those computed lists. ToRangeModel writes the state back out, with colours
 * as hex and the label font by name, while subclasses extend the behaviour through the OnEndsSet,
 * OnMovedBy and OnRedrawn hooks and the virtual Style.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Avalonia.Media;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Settings;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.Services.TextAndNumbering;
using rallezo.Services.TextAndNumbering.Models;
using rallezo.Utilities.Extensions;
using ReactiveUI;

namespace rallezo.ViewModels.Editor.CanvasObjects;

public abstract class MarkedRangeCanvasObject(
    ISettingsService settingsService, IEditorService editorService, TranslationSource translationSource)
    : RectangleSelectingCanvasObject(settingsService, editorService, translationSource)
{
    /// <summary>Names of the view-state properties reported by <see cref="IsPageContextProperty" />.</summary>
    public static readonly IReadOnlySet<string> PageContextProperties = new HashSet<string>
    {
        nameof(CurrentPageIndex), nameof(PageDrawing), nameof(PageLabels),
        nameof(MarkerHandles), nameof(MarkerHeight), nameof(Fonts),
        nameof(MovingEnd), nameof(IsMovingStart), nameof(IsMovingEnd),
        nameof(StartPageText), nameof(EndPageText), nameof(LabelHandles), nameof(HasMovedLabels)
    };

    /// <summary>
    /// A subset of PageContextProperties: the values Redraw assigns itself, plus MarkerHeight and
    /// HasMovedLabels, which are raised alongside other setters.
    /// </summary>
    private static readonly IReadOnlySet<string> DrawnProperties = new HashSet<string>
    {
        nameof(PageDrawing), nameof(PageLabels), nameof(MarkerHandles), nameof(MarkerHeight),
        nameof(LabelHandles), nameof(HasMovedLabels)
    };

    /// <summary>
    /// Half-width of the square hit box around each label handle, in canvas units;
    /// GetClickedLabelHandle tests each axis against it separately.
    /// </summary>
    protected const double HandleReach = 6d;
    /// <summary>
    /// Slack added around marker hit boxes, and the largest distance from the drawn bar that
    /// IsClickInsideBounds still accepts.
    /// </summary>
    private const double MarkerReach = 4d;

    /// <summary>
    /// Backs MoveEndRequests; only the IObservable side is exposed, so outside code can subscribe
    /// but cannot push requests.
    /// </summary>
    private readonly Subject<LineEnd> _moveEndRequests = new();
    private CutMarkerStyle _markerStyle;
    private double _markerHeightMillimeters;
    private float _markerLineWidth;
    private int _startPageIndex;
    private LinePoint _startPoint;
    private int _endPageIndex;
    private LinePoint _endPoint;
    private string _startLabel = string.Empty;
    private string _endLabel = string.Empty;
    private FontFamilyModel? _labelFont;
    // The label font's name, kept for saving while LabelFont is null.
    private string _labelFontName;
    private double _labelFontSize;
    private bool _labelIsBold;
    private bool _labelIsItalic;
    private Color _markerColor;
    private Color _labelColor;
    private LinePoint? _startLabelOffset;
    private LinePoint? _endLabelOffset;
    private IReadOnlyList<LinePoint> _labelHandles = [];
    /// <summary>
    /// Parallel to _labelHandles: entry i names the marker that the handle at index i belongs to.
    /// Redraw rebuilds both together, because a page may carry no label, only the start label, only
    /// the end label, or both.
    /// </summary>
    private IReadOnlyList<LineEnd> _labelHandleEnds = [];
    private LineEnd? _movingEnd;
    private int _currentPageIndex;
    private CutPageDrawing _pageDrawing = CutPageDrawing.Nothing;
    private IReadOnlyList<CutPageLabel> _pageLabels = [];
    private IReadOnlyList<LinePoint> _markerHandles = [];

    /// <summary>Supplies the default model that <see cref="InitialiseAsync" /> starts this object
    /// from. <see cref="InitialiseAsync" /> throws when it is missing.</summary>
    protected abstract Task<MarkedRangeCanvasObjectModel> GetDefaultModelAsync();

    /// <summary>Whether <paramref name="propertyName" /> is one of <see cref="PageContextProperties" />.</summary>
    public virtual bool IsPageContextProperty(string propertyName) =>
        PageContextProperties.Contains(propertyName);

    /// <summary>Whether <paramref name="propertyName" /> is one of the computed drawing outputs,
    /// whose own changes do not cause a redraw.</summary>
    protected virtual bool IsDrawnProperty(string propertyName) => DrawnProperties.Contains(propertyName);

    /// <summary>The shape of the markers.</summary>
    public CutMarkerStyle MarkerStyle
    {
        get => _markerStyle;
        set => this.RaiseAndSetIfChanged(ref _markerStyle, value);
    }

    /// <summary>The marker's height, in millimetres; never less than 1.</summary>
    public double MarkerHeightMillimeters
    {
        get => _markerHeightMillimeters;
        set
        {
            // The clamp runs before the change check, so setting 0.5 stores 1 and a later 0.3
            // raises nothing. MarkerHeight is raised every time, since it is computed and has no
            // field of its own.
            this.RaiseAndSetIfChanged(ref _markerHeightMillimeters, Math.Max(value, 1d));
            this.RaisePropertyChanged(nameof(MarkerHeight));
        }
    }

    /// <summary>The marker's height, in points, derived from <see cref="MarkerHeightMillimeters" />.</summary>
    public double MarkerHeight => CutGeometry.ToPoints(MarkerHeightMillimeters);

    /// <summary>The marker bar's stroke width, in points; never negative.</summary>
    public float MarkerLineWidth
    {
        get => _markerLineWidth;
        set => this.RaiseAndSetIfChanged(ref _markerLineWidth, Math.Max(value, 0f));
    }

    /// <summary>The document page on which the <see cref="StartPoint" /> marker sits.</summary>
    public int StartPageIndex
    {
        get => _startPageIndex;
        set => this.RaiseAndSetIfChanged(ref _startPageIndex, value);
    }

    /// <summary>The start marker's position on <see cref="StartPageIndex" />.</summary>
    public LinePoint StartPoint
    {
        get => _startPoint;
        set => this.RaiseAndSetIfChanged(ref _startPoint, value);
    }

    /// <summary>The document page on which the <see cref="EndPoint" /> marker sits.</summary>
    public int EndPageIndex
    {
        get => _endPageIndex;
        set => this.RaiseAndSetIfChanged(ref _endPageIndex, value);
    }

    /// <summary>The end marker's position on <see cref="EndPageIndex" />.</summary>
    public LinePoint EndPoint
    {
        get => _endPoint;
        set => this.RaiseAndSetIfChanged(ref _endPoint, value);
    }

    /// <summary>Text drawn beside the start marker. A null value is stored as empty.</summary>
    public string StartLabel
    {
        get => _startLabel;
        set => this.RaiseAndSetIfChanged(ref _startLabel, value ?? string.Empty);
    }

    /// <summary>Text drawn beside the end marker. A null value is stored as empty.</summary>
    public string EndLabel
    {
        get => _endLabel;
        set => this.RaiseAndSetIfChanged(ref _endLabel, value ?? string.Empty);
    }

    /// <summary>Installed font families, for the Property Grid.</summary>
    public ObservableCollection<FontFamilyModel> Fonts { get; } = [];

    /// <summary>The font to draw labels in. No labels are drawn while it is null.</summary>
    public FontFamilyModel? LabelFont
    {
        get => _labelFont;
        set
        {
            // A null value leaves _labelFontName untouched, so the last known name is still there
            // to save; any non-null font, even the current one, overwrites it.
            this.RaiseAndSetIfChanged(ref _labelFont, value);
            if (value is not null)
            {
                _labelFontName = value.Name;
            }
        }
    }

    /// <summary>The label text size, in points.</summary>
    public double LabelFontSize
    {
        get => _labelFontSize;
        set => this.RaiseAndSetIfChanged(ref _labelFontSize, FontSizes.Clamp(value));
    }

    /// <summary>Whether the label text is shown in bold. Saved with the object.</summary>
    public bool LabelIsBold
    {
        get => _labelIsBold;
        set => this.RaiseAndSetIfChanged(ref _labelIsBold, value);
    }

    /// <summary>Whether the label text is shown in italic. Saved with the object.</summary>
    public bool LabelIsItalic
    {
        get => _labelIsItalic;
        set => this.RaiseAndSetIfChanged(ref _labelIsItalic, value);
    }

    /// <summary>The marker bar's colour.</summary>
    public Color MarkerColor
    {
        get => _markerColor;
        set => this.RaiseAndSetIfChanged(ref _markerColor, value);
    }

    /// <summary>The label text's colour.</summary>
    public Color LabelColor
    {
        get => _labelColor;
        set => this.RaiseAndSetIfChanged(ref _labelColor, value);
    }

    /// <summary>The start label's dragged position, relative to where it is placed by default.
    /// Null while it sits at that default.</summary>
    public LinePoint? StartLabelOffset
    {
        get => _startLabelOffset;
        set
        {
            // HasMovedLabels is computed from both offsets, so it is raised after every
            // assignment, even when this offset did not change.
            this.RaiseAndSetIfChanged(ref _startLabelOffset, value);
            this.RaisePropertyChanged(nameof(HasMovedLabels));
        }
    }

    /// <summary>The end label's dragged position; see <see cref="StartLabelOffset" />.</summary>
    public LinePoint? EndLabelOffset
    {
        get => _endLabelOffset;
        set
        {
            this.RaiseAndSetIfChanged(ref _endLabelOffset, value);
            this.RaisePropertyChanged(nameof(HasMovedLabels));
        }
    }

    /// <summary>Whether either label has been dragged off the position it is placed by default.</summary>
    public bool HasMovedLabels => StartLabelOffset.HasValue || EndLabelOffset.HasValue;

    /// <summary>Returns both labels to their default places.</summary>
    public ReactiveCommand<Unit, Unit> ResetLabelPositionsCommand { get; }

    /// <summary>The label handles' positions on the current page; the i-th entry belongs to the
    /// label that <see cref="GetClickedLabelHandle" /> reports for it. Recomputed with
    /// <see cref="PageDrawing" />, as the marker handles are.</summary>
    public IReadOnlyList<LinePoint> LabelHandles
    {
        get => _labelHandles;
        private set => this.RaiseAndSetIfChanged(ref _labelHandles, value);
    }

    /// <summary>The localised text naming the document page the start marker sits on.</summary>
    public string StartPageText => string.Format(_translationSource["CutStartPage"], StartPageIndex + 1);

    /// <summary>The localised text naming the document page the end marker sits on.</summary>
    public string EndPageText => string.Format(_translationSource["CutEndPage"], EndPageIndex + 1);

    /// <summary>Asks the view to start a move of the given end of this object.</summary>
    public ReactiveCommand<LineEnd, Unit> MoveEndCommand { get; }

    /// <summary>Requests of <see cref="MoveEndCommand" />, delivered to the view.</summary>
    public IObservable<LineEnd> MoveEndRequests => _moveEndRequests;

    /// <summary>Which marker a move is currently carrying, if any.</summary>
    public LineEnd? MovingEnd
    {
        get => _movingEnd;
        set
        {
            // IsMovingStart and IsMovingEnd read MovingEnd, so both are raised on every assignment
            // to keep bindings in step.
            this.RaiseAndSetIfChanged(ref _movingEnd, value);
            this.RaisePropertyChanged(nameof(IsMovingStart));
            this.RaisePropertyChanged(nameof(IsMovingEnd));
        }
    }

    /// <summary>Whether the start marker is being dragged.</summary>
    public bool IsMovingStart => MovingEnd is LineEnd.Start;

    /// <summary>Whether the end marker is being dragged.</summary>
    public bool IsMovingEnd => MovingEnd is LineEnd.End;

    /// <summary>The document page the visual layer is drawn on. <see cref="Redraw" /> recomputes
    /// <see cref="PageDrawing" /> for it.</summary>
    public int CurrentPageIndex
    {
        get => _currentPageIndex;
        set => this.RaiseAndSetIfChanged(ref _currentPageIndex, value);
    }

    /// <summary>The drawing of this object on the current page, computed with
    /// <see cref="CutGeometry.GetPageDrawing" />. Exposed for the view to draw and hit-test.</summary>
    public CutPageDrawing PageDrawing
    {
        get => _pageDrawing;
        private set => this.RaiseAndSetIfChanged(ref _pageDrawing, value);
    }

    /// <summary>The labels to draw on the current page, placed with <see cref="CutLabels" /> at the
    /// start and end markers that fall on this page.</summary>
    public IReadOnlyList<CutPageLabel> PageLabels
    {
        get => _pageLabels;
        private set => this.RaiseAndSetIfChanged(ref _pageLabels, value);
    }

    /// <summary>The markers on the current page, shown as the selection handles when this object
    /// is selected. Recomputed with <see cref="PageDrawing" />.</summary>
    public IReadOnlyList<LinePoint> MarkerHandles
    {
        get => _markerHandles;
        private set => this.RaiseAndSetIfChanged(ref _markerHandles, value);
    }

    /// <summary>The style the drawing is computed with.</summary>
    public virtual CutStyle Style => new(MarkerStyle, CutGeometry.ToPoints(MarkerHeightMillimeters),
        MarkerLineWidth, CutLinkStyle.None, 0d, 0, 0d, null, false, null);

    /// <summary>
    /// Builds the label typeface from the family plus the bold and italic flags; Redraw and
    /// MoveLabel both use it, so a placed label and its measured handle agree.
    /// </summary>
    private Typeface LabelTypeface(FontFamilyModel font) =>
        new TypefaceModel(font, FontStyleExtensions.FromBooleans(LabelIsBold, LabelIsItalic)).TypeFace;

    /// <summary>
    /// The range has no single position, so X and Y always read 0 and any write is treated as a
    /// shift: setting X to 5 moves both markers 5 units right through MoveBy, and X still reads 0
    /// afterwards.
    /// </summary>
    public override double X
    {
        get => 0d;
        set => MoveBy(value, 0d);
    }

    public override double Y
    {
        get => 0d;
        set => MoveBy(0d, value);
    }

    public async Task InitialiseAsync(IEnumerable<FontFamilyModel> fonts, double canvasWidth, double canvasHeight,
        int pageIndex, string fullFileName, bool isInPageTemplate = false)
    {
        // Fonts must be filled before SetStyle, which looks up the model's font name in it.
        SetFonts(fonts);
        // A null default model stops setup here with an exception, before Id or any other state is
        // assigned.
        var model = await GetDefaultModelAsync() ?? throw new InvalidOperationException("Error");

        Id = Guid.NewGuid();
        PositionAnchor = PageLocation.TopLeft;
        PagesToAddTo = PagesToAddTo.CurrentPage;
        FileScope = FileScope.SingleFile;
        // Page ranges are one-based text, so page index 2 gives "3". SetEnds below rewrites this
        // through PageRange from the same index, with the same result.
        SpecifiedPageRange = (pageIndex + 1).ToString();
        SpecifiedFullFileName = fullFileName;
        Width = 0d;
        Height = 0d;
        RelativeX = 0d;
        RelativeY = 0d;
        CanvasWidth = canvasWidth;
        CanvasHeight = canvasHeight;
        IsInPageTemplate = isInPageTemplate;
        SetStyle(model);
        // Set before SetEnds, so the new range's markers, both on pageIndex, count as being on the
        // current page.
        CurrentPageIndex = pageIndex;
        SetEnds(pageIndex, model.StartPoint, pageIndex, model.EndPoint);
    }

    /// <summary>
    /// The same collection instance is cleared and refilled, so anything bound to Fonts follows the
    /// change through its collection events.
    /// </summary>
    public void SetFonts(IEnumerable<FontFamilyModel> fonts)
    {
        Fonts.Clear();
        foreach (var font in fonts)
        {
            Fonts.Add(font);
        }
    }

    public virtual void SetStyle(MarkedRangeCanvasObjectModel model)
    {
        StartLabel = model.StartLabel;
        EndLabel = model.EndLabel;
        // The name is stored before LabelFont is set. If Fonts holds no match, LabelFont falls
        // back to the first installed font and its setter replaces this name; the model's name
        // survives for saving only when Fonts is empty and LabelFont stays null.
        _labelFontName = model.LabelFont;
        LabelFont = Fonts.FirstOrDefault(font => font.Name == model.LabelFont) ?? Fonts.FirstOrDefault();
        LabelFontSize = model.LabelFontSize;
        LabelIsBold = model.LabelIsBold;
        LabelIsItalic = model.LabelIsItalic;
        MarkerStyle = model.MarkerStyle;
        MarkerHeightMillimeters = model.MarkerHeightMillimeters;
        MarkerLineWidth = model.MarkerLineWidth;
        // Colours arrive as hex strings; a missing or unparsable one becomes black rather than
        // failing.
        MarkerColor = Color.TryParse(model.MarkerHexColor, out var markerColor) ? markerColor : Colors.Black;
        LabelColor = Color.TryParse(model.LabelHexColor, out var labelColor) ? labelColor : Colors.Black;
    }

    /// <summary>Sets both markers, putting them in document order.</summary>
    public void SetEnds(int startPage, LinePoint start, int endPage, LinePoint end)
    {
        // Read before the tuple assignment overwrites it, so OnEndsSet can compare the previous
        // start page with the new one.
        var oldStartPage = StartPageIndex;
        (StartPageIndex, StartPoint, EndPageIndex, EndPoint) = CutGeometry.InOrder(startPage, start, endPage, end);
        // Example: ends ordered onto pages 0 and 2 give "1-3"; both ends on page 4 give "5".
        SpecifiedPageRange = PageRange(StartPageIndex, EndPageIndex);
        OnEndsSet(oldStartPage);
    }

    protected virtual void OnEndsSet(int oldStartPage)
    {
    }

    public virtual void ResetShapesFrom(int pageIndex)
    {
    }

    public virtual void ResetShapes()
    {
    }

    public void ResetLabelPositions()
    {
        StartLabelOffset = null;
        EndLabelOffset = null;
    }

    /// <summary>
    /// Label handles respond only while the object is selected. Each handle is a square reaching
    /// HandleReach along each axis, and the first match in LabelHandles wins, its index picking the
    /// owner from _labelHandleEnds. Example: a handle at (100, 50) and a click at (105, 44) differ
    /// by 5 and 6, both within 6, so the click hits.
    /// </summary>
    public LineEnd? GetClickedLabelHandle(double clickX, double clickY)
    {
        if (!IsSelected)
        {
            return null;
        }

        for (var i = 0; i < LabelHandles.Count; i++)
        {
            var handle = LabelHandles[i];
            if (Math.Abs(clickX - handle.X) <= HandleReach && Math.Abs(clickY - handle.Y) <= HandleReach)
            {
                return _labelHandleEnds[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Acts only while a font is set and only for a label whose marker is on the current page. The
    /// label is placed with no offset to find its default handle. The stored offset is the drag
    /// point, clamped to the canvas, minus that handle: a default handle at (120, 40) dragged to
    /// (150, 60) stores (30, 20). When Place gives no label, nothing changes.
    /// </summary>
    public void MoveLabel(LineEnd label, double x, double y)
    {
        var isStart = label == LineEnd.Start;
        if (LabelFont is null || CurrentPageIndex != (isStart ? StartPageIndex : EndPageIndex))
        {
            return;
        }

        var placed = CutLabels.Place(isStart ? StartLabel : EndLabel, isStart ? StartPoint : EndPoint, isStart,
            MarkerStyle, MarkerHeight, LabelTypeface(LabelFont), LabelFontSize, null);
        if (placed is null)
        {
            return;
        }

        var point = OnPage(new LinePoint(x, y));
        var handle = CutLabels.Handle(placed);
        var offset = new LinePoint(point.X - handle.X, point.Y - handle.Y);
        if (isStart)
        {
            StartLabelOffset = offset;
            return;
        }

        EndLabelOffset = offset;
    }

    /// <summary>
    /// Unlike SetEnds, this takes the pages as given without reordering them, leaves both points
    /// where they are and does not call OnEndsSet.
    /// </summary>
    public void SetPages(int startPage, int endPage)
    {
        StartPageIndex = startPage;
        EndPageIndex = endPage;
        SpecifiedPageRange = PageRange(startPage, endPage);
    }

    /// <summary>
    /// Page indices are zero-based and the text is one-based, with a dash only when the two pages
    /// differ.
    /// </summary>
    protected static string PageRange(int startPage, int endPage) =>
        startPage != endPage ? $"{startPage + 1}-{endPage + 1}" : $"{startPage + 1}";

    /// <summary>
    /// Each marker is clamped on its own, so at an edge the two can move by different amounts: on a
    /// canvas 600 wide, with the start at x 590 and the end at 100, dx 20 puts them at 600 and 120.
    /// OnMovedBy still receives the requested dx and dy. A zero shift returns early and raises no
    /// notifications.
    /// </summary>
    public void MoveBy(double dx, double dy)
    {
        if (dx == 0d && dy == 0d)
        {
            return;
        }

        StartPoint = OnPage(new LinePoint(StartPoint.X + dx, StartPoint.Y + dy));
        EndPoint = OnPage(new LinePoint(EndPoint.X + dx, EndPoint.Y + dy));
        OnMovedBy(dx, dy);
    }

    protected virtual void OnMovedBy(double dx, double dy)
    {
    }

    /// <summary>
    /// Only the point moves; the marker's page index stays as it is.
    /// </summary>
    public void MoveMarker(LineEnd marker, double x, double y)
    {
        var point = OnPage(new LinePoint(x, y));
        if (marker == LineEnd.Start)
        {
            StartPoint = point;
            return;
        }

        EndPoint = point;
    }

    /// <summary>
    /// Math.Clamp throws when its minimum exceeds its maximum, so a negative canvas size is floored
    /// at 0, which pins points to the origin instead.
    /// </summary>
    protected LinePoint OnPage(LinePoint point) =>
        new(Math.Clamp(point.X, 0d, Math.Max(CanvasWidth, 0d)), Math.Clamp(point.Y, 0d, Math.Max(CanvasHeight, 0d)));

    /// <summary>
    /// Each marker's hit box reaches height × 0.3 + MarkerReach to each side and half the height +
    /// MarkerReach up and down: a 20-point marker gives ±10 horizontally and ±14 vertically. Only
    /// markers on the current page are tested, and nothing hits while the object is hidden. The end
    /// is tested first, so where both markers sit on this page and overlap, End wins.
    /// </summary>
    public LineEnd? GetClickedMarker(double clickX, double clickY)
    {
        if (!IsVisible)
        {
            return null;
        }

        var height = CutGeometry.ToPoints(MarkerHeightMillimeters);

        bool IsOn(LinePoint marker) =>
            Math.Abs(clickX - marker.X) <= height * 0.3 + MarkerReach &&
            Math.Abs(clickY - marker.Y) <= height / 2d + MarkerReach;

        if (CurrentPageIndex == EndPageIndex && IsOn(EndPoint))
        {
            return LineEnd.End;
        }

        if (CurrentPageIndex == StartPageIndex && IsOn(StartPoint))
        {
            return LineEnd.Start;
        }

        return null;
    }

    /// <summary>
    /// A click counts when it hits a marker, hits a label handle (only while selected), or lies
    /// within MarkerReach of the last PageDrawing as measured by CutGeometry.DistanceTo.
    /// </summary>
    public override bool IsClickInsideBounds(double clickX, double clickY)
    {
        if (!IsVisible)
        {
            return false;
        }

        return GetClickedMarker(clickX, clickY).HasValue
               || GetClickedLabelHandle(clickX, clickY).HasValue
               || CutGeometry.DistanceTo(PageDrawing, new LinePoint(clickX, clickY)) <= MarkerReach;
    }

    /// <summary>
    /// Visibility is enforced inside GetClickedMarker, and label handles also require the object to
    /// be selected.
    /// </summary>
    public override bool IsClickInsideSelectionHandle(double clickX, double clickY) =>
        GetClickedMarker(clickX, clickY).HasValue || GetClickedLabelHandle(clickX, clickY).HasValue;

    /// <summary>
    /// Recomputes everything the view draws for CurrentPageIndex. Marker handles list the start
    /// before the end, so a range on a single page yields both and a page strictly between the two
    /// ends yields none.
    /// </summary>
    private void Redraw()
    {
        PageDrawing = CutGeometry.GetPageDrawing(CurrentPageIndex, StartPageIndex, StartPoint, EndPageIndex, EndPoint,
            Style, CanvasWidth, CanvasHeight);

        var markers = new List<LinePoint>();
        if (CurrentPageIndex == StartPageIndex)
        {
            markers.Add(StartPoint);
        }

        if (CurrentPageIndex == EndPageIndex)
        {
            markers.Add(EndPoint);
        }

        MarkerHandles = markers;
        // OnRedrawn runs after PageDrawing and MarkerHandles are updated but before the labels are
        // rebuilt, so an override still sees the previous PageLabels and LabelHandles.
        OnRedrawn();

        var labels = new List<CutPageLabel>();
        var labelEnds = new List<LineEnd>();
        // With no font, no labels are placed, so PageLabels and LabelHandles come out empty.
        if (LabelFont is not null)
        {
            var typeface = LabelTypeface(LabelFont);
            if (CurrentPageIndex == StartPageIndex)
            {
                var startLabel = CutLabels.Place(StartLabel, StartPoint, true, MarkerStyle, MarkerHeight, typeface,
                    LabelFontSize, StartLabelOffset);
                if (startLabel is not null)
                {
                    labels.Add(startLabel);
                    labelEnds.Add(LineEnd.Start);
                }
            }

            if (CurrentPageIndex == EndPageIndex)
            {
                var endLabel = CutLabels.Place(EndLabel, EndPoint, false, MarkerStyle, MarkerHeight, typeface,
                    LabelFontSize, EndLabelOffset);
                if (endLabel is not null)
                {
                    labels.Add(endLabel);
                    labelEnds.Add(LineEnd.End);
                }
            }
        }

        PageLabels = labels;
        // The owner list is swapped in before LabelHandles is raised, so a handler reacting to
        // LabelHandles finds the matching owners already in _labelHandleEnds.
        _labelHandleEnds = labelEnds;
        LabelHandles = labels.Select(CutLabels.Handle).ToList();
    }

    protected virtual void OnRedrawn()
    {
    }

    /// <summary>
    /// Fills any concrete model type with the shared range state. Page scope and file scope are
    /// written as fixed values. The page range is rebuilt from the two indices rather than copied
    /// from SpecifiedPageRange, so the saved range always matches the saved indices.
    /// </summary>
    protected TModel ToRangeModel<TModel>() where TModel : MarkedRangeCanvasObjectModel, new()
    {
        var model = new TModel();
        model.Id = Id;
        model.WidthPdfUnits = Width;
        model.HeightPdfUnits = Height;
        model.RelativeXPdfUnits = RelativeX;
        model.RelativeYPdfUnits = RelativeY;
        model.PositionAnchor = PositionAnchor;
        model.PagesToAddTo = PagesToAddTo.CurrentPage;
        model.SpecifiedPageRange = PageRange(StartPageIndex, EndPageIndex);
        model.FileScope = FileScope.SingleFile;
        model.SpecifiedFullFileName = SpecifiedFullFileName;
        model.IsSelectable = IsSelectable;
        model.MarkerStyle = MarkerStyle;
        model.MarkerHeightMillimeters = MarkerHeightMillimeters;
        model.MarkerLineWidth = MarkerLineWidth;
        model.StartPageIndex = StartPageIndex;
        model.StartPoint = StartPoint;
        model.EndPageIndex = EndPageIndex;
        model.EndPoint = EndPoint;
        model.StartLabel = StartLabel;
        model.EndLabel = EndLabel;
        // While no font is chosen, the last known name is saved in its place.
        model.LabelFont = LabelFont?.Name ?? _labelFontName;
        model.LabelFontSize = LabelFontSize;
        model.LabelIsBold = LabelIsBold;
        model.LabelIsItalic = LabelIsItalic;
        model.StartLabelOffset = StartLabelOffset;
        model.EndLabelOffset = EndLabelOffset;
        // Written as hex, which SetStyle parses back, falling back to black if parsing fails.
        model.MarkerHexColor = MarkerColor.ToHexString();
        model.LabelHexColor = LabelColor.ToHexString();
        return model;
    }
}
