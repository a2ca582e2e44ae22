/*
 * Keeps the state of a cut marker that spans a page range, and edits its per-page curve and
 * background overrides through hit tests and handle edits. Overrides are stored in dictionaries
 * keyed by page offset from StartPageIndex. Each edit replaces the whole dictionary, so the
 * setters raise change notifications and the derived HasAdjusted flags. After each redraw,
 * OnRedrawn rebuilds the visible handles from the drawn page, and the click, move, insert and
 * remove methods then act on those handles for CurrentPageIndex. ToModel and SetStyle convert to
 * and from the stored model.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.Services.Settings;
using rallezo.Services.Canvas;
using rallezo.Utilities.Extensions;
using ReactiveUI;

namespace rallezo.ViewModels.Editor.CanvasObjects;

/// <summary>
/// Adds cut styling, curve control handles and an editable background outline to the marked-range
/// base. Base hooks such as OnEndsSet, OnMovedBy and OnRedrawn keep the overrides in step with the
/// range.
/// </summary>
public class CutCanvasObject : MarkedRangeCanvasObject
{
    /// <summary>
    /// These names are reported both as page-context properties and as drawn properties, so changes
    /// to them are treated like the base's per-page drawn properties.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlySet<string> CutPageContextProperties =
        new System.Collections.Generic.HashSet<string>
        {
            nameof(CurveHandles),
            nameof(HasAdjustedCurve),
            nameof(BackgroundHandles),
            nameof(HasAdjustedBackground),
            nameof(SelectedBackgroundPoint),
        };

    private float _strokeWidth;
    private CutLinkStyle _linkStyle;
    private Color _strokeColor = Colors.Black;
    private Color _fillColor = Colors.Transparent;
    /// <summary>
    /// The default is two arrowheads per page; the setter clamps any later value to zero or more.
    /// </summary>
    private int _arrowHeadsPerPage = 2;
    private double _cornerMarginMillimeters = 5;
    /// <summary>
    /// Always replaced, never mutated, so each change goes through the Curves setter and its
    /// notifications.
    /// </summary>
    private System.Collections.Generic.IReadOnlyDictionary<int, CutCurve> _curves =
        new System.Collections.Generic.Dictionary<int, CutCurve>();
    private Color _arrowColor = Colors.Black;
    private bool _hasBackground;
    private System.Collections.Generic.IReadOnlyDictionary<int,
        System.Collections.Generic.IReadOnlyList<LinePoint>> _backgrounds =
            new System.Collections.Generic.Dictionary<int, System.Collections.Generic.IReadOnlyList<LinePoint>>();
    /// <summary>
    /// Filled by OnRedrawn from the current page's drawn outline, and empty while the cut is
    /// unselected.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<LinePoint> _backgroundHandles = [];
    private int? _selectedBackgroundPoint;
    private System.Collections.Generic.IReadOnlyList<LinePoint> _curveHandles = [];

    public CutCanvasObject(ISettingsService settingsService, IEditorService editorService,
        TranslationSource translationSource)
        : base(settingsService, editorService, translationSource)
    {
        // Each reset command can execute only while there is at least one override to clear.
        ResetCurveCommand = ReactiveCommand.Create(ResetCurves, this.WhenAnyValue(cut => cut.HasAdjustedCurve));
        ResetBackgroundCommand = ReactiveCommand.Create(ResetBackgrounds,
            this.WhenAnyValue(cut => cut.HasAdjustedBackground));

        // Clears the background's edit focus when the object is deselected.
        this.WhenAnyValue(cut => cut.IsSelected)
            .Where(isSelected => !isSelected)
            .Subscribe(_ => SelectedBackgroundPoint = null);
    }

    public override bool IsPageContextProperty(string propertyName)
    {
        return base.IsPageContextProperty(propertyName) || CutPageContextProperties.Contains(propertyName);
    }

    protected override bool IsDrawnProperty(string propertyName)
    {
        return base.IsDrawnProperty(propertyName) || CutPageContextProperties.Contains(propertyName);
    }

    public float StrokeWidth
    {
        get => _strokeWidth;
        set => this.RaiseAndSetIfChanged(ref _strokeWidth, value);
    }

    public Color StrokeColor
    {
        get => _strokeColor;
        set => this.RaiseAndSetIfChanged(ref _strokeColor, value);
    }

    public Color FillColor
    {
        get => _fillColor;
        set => this.RaiseAndSetIfChanged(ref _fillColor, value);
    }

    public CutLinkStyle LinkStyle
    {
        get => _linkStyle;
        set => this.RaiseAndSetIfChanged(ref _linkStyle, value);
    }

    public int ArrowHeadsPerPage
    {
        get => _arrowHeadsPerPage;
        // Negative counts are stored as zero, e.g. -3 becomes 0; the same clamp applies to
        // CornerMarginMillimeters.
        set => this.RaiseAndSetIfChanged(ref _arrowHeadsPerPage, Math.Max(value, 0));
    }

    public double CornerMarginMillimeters
    {
        get => _cornerMarginMillimeters;
        set => this.RaiseAndSetIfChanged(ref _cornerMarginMillimeters, Math.Max(value, 0));
    }

    /// <summary>
    ///     Page-relative curve overrides keyed by the page index relative
    ///     to StartPageIndex.
    /// </summary>
    public System.Collections.Generic.IReadOnlyDictionary<int, CutCurve> Curves
    {
        get => _curves;
        set
        {
            // HasAdjustedCurve is computed from Curves and has no setter, so it has to be raised
            // by hand here.
            this.RaiseAndSetIfChanged(ref _curves, value);
            this.RaisePropertyChanged(nameof(HasAdjustedCurve));
        }
    }

    public bool HasAdjustedCurve => Curves.Count > 0;

    /// <summary>
    ///     The arrow color of every arrowhead in one cut.
    /// </summary>
    public Color ArrowColor
    {
        get => _arrowColor;
        set => this.RaiseAndSetIfChanged(ref _arrowColor, value);
    }

    /// <summary>
    ///     True if the cut fills the area it encloses with
    ///     FillColor. If false no background is drawn.
    /// </summary>
    public bool HasBackground
    {
        get => _hasBackground;
        set => this.RaiseAndSetIfChanged(ref _hasBackground, value);
    }

    /// <summary>
    ///     Page-relative background overrides: the freeform outline
    ///     enclosing the shaded area for a page, keyed by the page index
    ///     relative to StartPageIndex. A page without an entry falls back
    ///     to the rectangle spanning its printable area.
    /// </summary>
    public System.Collections.Generic.IReadOnlyDictionary<int,
        System.Collections.Generic.IReadOnlyList<LinePoint>> Backgrounds
    {
        get => _backgrounds;
        set
        {
            this.RaiseAndSetIfChanged(ref _backgrounds, value);
            this.RaisePropertyChanged(nameof(HasAdjustedBackground));
        }
    }

    public bool HasAdjustedBackground => Backgrounds.Count > 0;

    public ReactiveCommand<Unit, Unit> ResetBackgroundCommand { get; }

    /// <summary>
    ///     The background outline corners drawn while editing; empty when
    ///     the cut is unselected, has no background or the current page is outside
    ///     the cut's range.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<LinePoint> BackgroundHandles
    {
        get => _backgroundHandles;
        private set => this.RaiseAndSetIfChanged(ref _backgroundHandles, value);
    }

    /// <summary>
    ///     Index focus of the background editor's keyboard controls — the
    ///     corner a tap or step moved and the corner insertion targets; null
    ///     for none. Editor session state, identical on every page the cut
    ///     spans.
    /// </summary>
    public int? SelectedBackgroundPoint
    {
        get => _selectedBackgroundPoint;
        set => this.RaiseAndSetIfChanged(ref _selectedBackgroundPoint, value);
    }

    public ReactiveCommand<Unit, Unit> ResetCurveCommand { get; }

    /// <summary>
    ///     The control corners of the bezier curve the cut follows, drawn
    ///     while editing; empty when the cut has a straight link, is
    ///     unselected, or the current page is outside the cut's range.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<LinePoint> CurveHandles
    {
        get => _curveHandles;
        private set => this.RaiseAndSetIfChanged(ref _curveHandles, value);
    }

    /// <summary>
    /// Builds a fresh style on every read, converting millimetre values to points through
    /// CutGeometry.ToPoints and passing the override dictionaries as they stand.
    /// </summary>
    public override CutStyle Style => new(
        MarkerStyle,
        CutGeometry.ToPoints(MarkerHeightMillimeters),
        MarkerLineWidth,
        LinkStyle,
        StrokeWidth,
        ArrowHeadsPerPage,
        CutGeometry.ToPoints(CornerMarginMillimeters),
        Curves,
        HasBackground, Backgrounds);

    protected override async Task<MarkedRangeCanvasObjectModel> GetDefaultModelAsync()
    {
        // Loads the stored model whose id is set as the default cut in the settings.
        return await _editorService.GetCutCanvasObjectModelByIdAsync(DefaultCanvasObjectSettings
            .CutCanvasObjectId);
    }

    /// <summary>
    /// A model that is not a cut model only gets the base styling applied.
    /// </summary>
    public override void SetStyle(MarkedRangeCanvasObjectModel model)
    {
        base.SetStyle(model);

        if (model is not CutCanvasObjectModel cutModel)
        {
            return;
        }

        StrokeWidth = cutModel.StrokeWidth;
        // An unparseable stroke or fill colour leaves the current colour unchanged, while an
        // unparseable arrow colour falls back to black below.
        if (Color.TryParse(cutModel.StrokeHexColor, out var strokeColor))
        {
            StrokeColor = strokeColor;
        }

        if (Color.TryParse(cutModel.FillHexColor, out var fillColor))
        {
            FillColor = fillColor;
        }

        LinkStyle = cutModel.LinkStyle;
        ArrowHeadsPerPage = cutModel.ArrowHeadsPerPage;
        CornerMarginMillimeters = cutModel.CornerMarginMillimeters;
        ArrowColor = Color.TryParse(cutModel.ArrowHexColor, out var arrowColor) ? arrowColor : Colors.Black;
        HasBackground = cutModel.HasBackground;
    }

    /// <summary>
    /// Re-keys overrides after the range ends change, so each one stays on the same absolute page.
    /// Example: old start 10, new start 12, key 3 (page 13) becomes 3 + 10 - 12 = 1, still page 13.
    /// Key 1 (page 11) becomes -1 and is dropped, as is any key past EndPageIndex - StartPageIndex.
    /// </summary>
    protected override void OnEndsSet(int oldStartPage)
    {
        if (Curves.Count > 0)
        {
            Curves = Curves
                .Select(curve => (index: curve.Key + oldStartPage - StartPageIndex, curve: curve.Value))
                .Where(curve => curve.index >= 0 && curve.index <= EndPageIndex - StartPageIndex)
                .ToDictionary(curve => curve.index, curve => curve.curve);
        }

        if (Backgrounds.Count > 0)
        {
            Backgrounds = Backgrounds
                .Select(background => (index: background.Key + oldStartPage - StartPageIndex, background.Value))
                .Where(background => background.index >= 0 && background.index <= EndPageIndex - StartPageIndex)
                .ToDictionary(background => background.index, background => background.Value);
        }
    }

    /// <summary>
    /// Drops curve overrides on absolute pages at or after pageIndex. Example: start 10, keys {0,
    /// 2, 4}, pageIndex 12 keeps only {0}. The Any check skips the reassignment, and so the
    /// notifications, when nothing would be removed.
    /// </summary>
    public void ResetCurvesFrom(int pageIndex)
    {
        if (Curves.Any(curve => StartPageIndex + curve.Key >= pageIndex))
        {
            Curves = Curves.Where(curve => StartPageIndex + curve.Key < pageIndex)
                .ToDictionary(curve => curve.Key, curve => curve.Value);
        }
    }

    public void ResetCurves()
    {
        Curves = new System.Collections.Generic.Dictionary<int, CutCurve>();
    }

    /// <summary>
    /// Trims curves and then backgrounds with the same absolute-page cut-off.
    /// </summary>
    public override void ResetShapesFrom(int pageIndex)
    {
        ResetCurvesFrom(pageIndex);

        if (Backgrounds.Any(background => StartPageIndex + background.Key >= pageIndex))
        {
            Backgrounds = Backgrounds
                .Where(background => StartPageIndex + background.Key < pageIndex)
                .ToDictionary(background => background.Key, background => background.Value);
        }
    }

    public override void ResetShapes()
    {
        ResetCurves();
        ResetBackgrounds();
    }

    /// <summary>
    /// The focus is cleared too, because the index it held pointed into an outline that is now
    /// gone.
    /// </summary>
    public void ResetBackgrounds()
    {
        Backgrounds = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.IReadOnlyList<LinePoint>>();
        SelectedBackgroundPoint = null;
    }

    /// <summary>
    ///     True when the click falls within the page's adjusted background
    ///     outline. The outline is output-left-down; the hit test shares its
    ///     coordinate space.
    /// </summary>
    public bool IsClickInsideBackground(double clickX, double clickY)
    {
        if (!IsVisible)
        {
            return false;
        }

        if (IsSelectable && PageDrawing.Background is { Count: > 2 } background)
        {
            return FreeformGeometry.Contains([background], new LinePoint(clickX, clickY));
        }

        return false;
    }

    /// <summary>
    ///     The index of the background corner handle under the given output mm
    ///     click, or null when none does. Only handles of the selected object
    ///     are targeted.
    /// </summary>
    public int? GetClickedBackgroundPoint(double clickX, double clickY)
    {
        if (!IsSelected || BackgroundHandles.Count <= 0)
        {
            return null;
        }

        var hit = FreeformGeometry.NearestPoint([BackgroundHandles], new LinePoint(clickX, clickY), 5);
        return hit?.Item2;
    }

    /// <summary>
    ///     The polygon edge and projected point under the given output mm
    ///     click, or null when none lies within the hit radius. Only edges of
    ///     the selected object are targeted.
    /// </summary>
    private (int Edge, LinePoint Point)? GetClickedBackgroundEdge(double clickX, double clickY)
    {
        if (!IsSelected || BackgroundHandles.Count <= 0)
        {
            return null;
        }

        const double edgeHitRadius = 4;
        var hit = FreeformGeometry.NearestEdge([BackgroundHandles],
            new LinePoint(clickX, clickY), edgeHitRadius);
        return hit is { } edge ? (edge.Item2, edge.Item3) : null;
    }

    /// <summary>
    ///     Moves one background outline corner to the given output mm point,
    ///     clamped inside the page's printable area.
    /// </summary>
    public void MoveBackgroundPoint(int index, double x, double y)
    {
        if (index < 0 || index >= BackgroundHandles.Count)
        {
            return;
        }

        // OnPage keeps the point within the page's printable area.
        var moved = OnPage(new LinePoint(x, y));
        SetPageBackground(BackgroundHandles.Select((point, i) => i == index ? moved : point).ToList());
    }

    /// <summary>
    ///     Inserts a corner on the selected outline at the edge under the
    ///     given click, selects it and returns its index, or null when no
    ///     edge is in range.
    /// </summary>
    public int? InsertBackgroundPointAt(double clickX, double clickY)
    {
        if (GetClickedBackgroundEdge(clickX, clickY) is not (var edge, var point))
        {
            return null;
        }

        var outline = new System.Collections.Generic.List<LinePoint>();
        outline.AddRange(BackgroundHandles.Take(edge + 1));
        outline.Add(point);
        outline.AddRange(BackgroundHandles.Skip(edge + 1));

        SetPageBackground(outline);
        SelectedBackgroundPoint = edge + 1;
        return SelectedBackgroundPoint;
    }

    /// <summary>
    ///     Removes the selected outline corner, keeping the minimum of three.
    /// </summary>
    public bool RemoveSelectedBackgroundPoint()
    {
        // A count of at least four is required, so the outline keeps three corners after removal;
        // e.g. 4 goes to 3, but 3 is refused.
        if (SelectedBackgroundPoint is not { } index || index >= BackgroundHandles.Count ||
            BackgroundHandles.Count <= 3)
        {
            return false;
        }

        SetPageBackground(BackgroundHandles.Where((_, i) => i != index).ToList());
        // The index no longer names the same corner after removal, so the focus is dropped.
        SelectedBackgroundPoint = null;
        return true;
    }

    /// <summary>
    ///     Moves the selected outline corner by the given output mm step,
    ///     clamped inside the page's printable area.
    /// </summary>
    public bool NudgeSelectedBackgroundPoint(double dx, double dy)
    {
        if (SelectedBackgroundPoint is not { } index || index >= BackgroundHandles.Count)
        {
            return false;
        }

        var point = BackgroundHandles[index];
        MoveBackgroundPoint(index, point.X + dx, point.Y + dy);
        return true;
    }

    /// <summary>
    /// Copies the dictionary and sets the current page's offset key, so other pages' outlines are
    /// kept and the setter sees a new reference.
    /// </summary>
    private void SetPageBackground(System.Collections.Generic.IReadOnlyList<LinePoint> outline)
    {
        Backgrounds = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.IReadOnlyList<LinePoint>>(Backgrounds)
        {
            [CurrentPageIndex - StartPageIndex] = outline
        };
    }

    /// <summary>
    ///     The index of the control corner under the given output mm click,
    ///     or null when none does.
    /// </summary>
    public int? GetClickedCurveHandle(double clickX, double clickY)
    {
        for (var i = 0; i < CurveHandles.Count; i++)
        {
            var handle = CurveHandles[i];
            if (Math.Abs(clickX - handle.X) <= HandleReach && Math.Abs(clickY - handle.Y) <= HandleReach)
            {
                return i;
            }
        }

        return null;
    }

    /// <summary>
    ///     Moves one control corner of the page's curve to the given
    ///     output mm point, clamped inside the page's printable area.
    /// </summary>
    public void MoveCurveHandle(int handle, double x, double y)
    {
        if (CurveHandles.Count != 2)
        {
            return;
        }

        var moved = OnPage(new LinePoint(x, y));
        var curve = handle == 0
            ? new CutCurve(moved, CurveHandles[1])
            : new CutCurve(CurveHandles[0], moved);

        // Written under the current page's offset key, which makes the page adjusted and enables
        // ResetCurveCommand.
        Curves = new System.Collections.Generic.Dictionary<int, CutCurve>(Curves)
        {
            [CurrentPageIndex - StartPageIndex] = curve
        };
    }

    /// <summary>
    /// Translates only the overrides at offset 0 and at the last offset, and leaves middle pages
    /// unchanged. In a one-page cut both tests match key 0, so that single entry moves once.
    /// </summary>
    protected override void OnMovedBy(double dx, double dy)
    {
        if (Curves.Count > 0)
        {
            Curves = Curves.ToDictionary(curve => curve.Key,
                // Overrides of the range's first and last pages anchor the
                // outer corners of the cut's wings — geometry the move
                // translated there (and of every page of a one page cut) — so they
                // follow the wings to stay equal.
                curve => curve.Key == 0 || curve.Key == EndPageIndex - StartPageIndex
                    ? new CutCurve(
                        OnPage(new LinePoint(curve.Value.First.X + dx, curve.Value.First.Y + dy)),
                        OnPage(new LinePoint(curve.Value.Second.X + dx, curve.Value.Second.Y + dy)))
                    : curve.Value);
        }

        if (Backgrounds.Count > 0)
        {
            Backgrounds = Backgrounds.ToDictionary(background => background.Key,
                // Outlines of the range's first and last pages anchor the
                // outer edges of the cut's wings — geometry the move
                // translated there — so they follow the wings to stay
                // aligned.
                background => background.Key == 0 || background.Key == EndPageIndex - StartPageIndex
                    ? background.Value.Select(point =>
                        OnPage(new LinePoint(point.X + dx, point.Y + dy))).ToList()
                    : background.Value);
        }
    }

    /// <summary>
    /// Background corners and edges only produce hits while the object is selected, so an
    /// unselected cut falls back to the base bounds.
    /// </summary>
    public override bool IsClickInsideBounds(double clickX, double clickY)
    {
        return base.IsClickInsideBounds(clickX, clickY) || IsVisible &&
            (GetClickedBackgroundPoint(clickX, clickY) is not null
             || GetClickedBackgroundEdge(clickX, clickY) is not null);
    }

    /// <summary>
    /// Curve and background handles grab the pointer as selection handles only while selected.
    /// </summary>
    public override bool IsClickInsideSelectionHandle(double clickX, double clickY)
    {
        return base.IsClickInsideSelectionHandle(clickX, clickY) || IsSelected &&
            (GetClickedCurveHandle(clickX, clickY) is not null
             || GetClickedBackgroundPoint(clickX, clickY) is not null);
    }

    /// <summary>
    /// Runs after each redraw and derives the editing state from PageDrawing, which describes the
    /// current page. The background handles are refreshed first, so that the focus check below
    /// compares against the new corner count.
    /// </summary>
    protected override void OnRedrawn()
    {
        BackgroundHandles = IsSelected ? PageDrawing.Background ?? [] : [];

        // The focus can go stale with the stored fill's corner count.
        if (SelectedBackgroundPoint >= BackgroundHandles.Count)
        {
            SelectedBackgroundPoint = null;
        }

        // Straight links, and wavy lines with fewer than two points, get no curve handles.
        if (LinkStyle != CutLinkStyle.Wavy || PageDrawing.WavyLine is not { Count: > 1 } wavyLine)
        {
            CurveHandles = [];
            return;
        }

        // A stored override wins; otherwise the handles are derived from the drawn wavy line, so
        // the first drag starts from what is on screen.
        if (Curves.GetValueOrDefault(CurrentPageIndex - StartPageIndex) is { } curve)
        {
            CurveHandles = [curve.First, curve.Second];
            return;
        }

        var handles = CutGeometry.CurveHandlesOn(wavyLine);
        CurveHandles = [handles.First, handles.Second];
    }

    /// <summary>
    /// Copies both override dictionaries, and each outline list, into the model so later edits here
    /// do not reach the saved model. Colours are stored as hex strings, which SetStyle parses back.
    /// </summary>
    public override CanvasObjectModel ToModel()
    {
        var model = this.ToRangeModel<CutCanvasObjectModel>();
        model.FillHexColor = FillColor.ToHexString();
        model.StrokeHexColor = StrokeColor.ToHexString();
        model.StrokeWidth = StrokeWidth;
        model.LinkStyle = LinkStyle;
        model.ArrowHeadsPerPage = ArrowHeadsPerPage;
        model.CornerMarginMillimeters = CornerMarginMillimeters;
        model.Curves = new System.Collections.Generic.Dictionary<int, CutCurve>(Curves);
        model.ArrowHexColor = ArrowColor.ToHexString();
        model.HasBackground = HasBackground;
        model.Backgrounds = Backgrounds.ToDictionary(page => page.Key, page => page.Value.ToList());
        return model;
    }
}
