/*
 * Represents a straight line or arrow as a bounding box (X, Y, Width, Height) plus StartCorner,
 * the corner where the line begins, so the line runs along one diagonal of the box. StartPoint and
 * EndPoint derive the absolute ends from that box through CanvasLineGeometry.GetEnds. SetEnds goes
 * the other way through GetBox, so dragging an end with MoveEnd rebuilds the whole box. Hit
 * testing checks the end handles first, then the distance to the segment, then circles around any
 * arrow heads.
 */
using Avalonia.Media;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.Services.Settings;
using ReactiveUI;
using System;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Editor.CanvasObjects;

public class LineCanvasObject : ShapeCanvasObject
{
    // Radius of the draggable circle at each end of a selected line.
    private const double EndHandleRadius = 5;

    private PageLocation _startCorner;
    private LineStyle _lineStyle;
    private ArrowHead _startArrowHead;
    private ArrowHead _endArrowHead;

    public LineCanvasObject(ISettingsService settingsService, IEditorService editorService, TranslationSource translationSource) : base(settingsService, editorService, translationSource)
    {
        // A line encloses no area, so the inherited fill is cleared from the start.
        FillColor = Colors.Transparent;
    }

    public PageLocation StartCorner
    {
        get => _startCorner;
        set => this.RaiseAndSetIfChanged(ref _startCorner, value);
    }

    public LineStyle LineStyle
    {
        get => _lineStyle;
        set => this.RaiseAndSetIfChanged(ref _lineStyle, value);
    }

    public ArrowHead StartArrowHead
    {
        get => _startArrowHead;
        set => this.RaiseAndSetIfChanged(ref _startArrowHead, value);
    }

    public ArrowHead EndArrowHead
    {
        get => _endArrowHead;
        set => this.RaiseAndSetIfChanged(ref _endArrowHead, value);
    }

    // Absolute position of the line's ends, taken from the start corner of its bounding box.
    public LinePoint StartPoint
    {
        get
        {
            // GetEnds yields offsets within the box, which are shifted by X and Y into page
            // coordinates.
            var (start, _) = CanvasLineGeometry.GetEnds(StartCorner, Width, Height);
            return new LinePoint(X + start.X, Y + start.Y);
        }
    }

    public LinePoint EndPoint
    {
        get
        {
            var (_, end) = CanvasLineGeometry.GetEnds(StartCorner, Width, Height);
            return new LinePoint(X + end.X, Y + end.Y);
        }
    }

    /// <summary>
    /// Builds the full view model from the defaults without going through the database layer.
    /// Used when the caller holds the surface dimensions in hand and wants a ready to render
    /// canvas object back. Throws <c>InvalidOperationException</c> when the default cannot be
    /// loaded, as the app has no model to start from.
    /// </summary>
    public async Task InitialiseAsync(double canvasWidth, double canvasHeight, int pageIndex, string fullFileName, bool isArrow, bool isInPageTemplate = false)
    {
        var model = await _editorService.GetLineCanvasObjectModelByIdAsync(isArrow ? DefaultCanvasObjectSettings.ArrowCanvasObjectId : DefaultCanvasObjectSettings.LineCanvasObjectId) ?? throw new InvalidOperationException("Error");

        // Shared shape settings come through InitialiseFrom with the same arguments. The four
        // line-only fields are then copied from the same default model, which isArrow chose.
        InitialiseFrom(model, canvasWidth, canvasHeight, pageIndex, fullFileName, isInPageTemplate);
        StartCorner = model.StartCorner;
        LineStyle = model.LineStyle;
        StartArrowHead = model.StartArrowHead;
        EndArrowHead = model.EndArrowHead;
    }

    /// <summary>
    /// Sets the bounding box from two end points and records which corner of that box the
    /// line starts at, so the diagonal it follows is known.
    /// </summary>
    public void SetEnds(LinePoint start, LinePoint end)
    {
        var (x, y, width, height, startCorner) = CanvasLineGeometry.GetBox(start, end);

        Width = width;
        Height = height;
        X = x;
        Y = y;
        StartCorner = startCorner;
    }

    public void MoveEnd(LineEnd end, double x, double y, bool snap)
    {
        // The fixed end is read before SetEnds replaces the box, since both end points are
        // recomputed from that box.
        var anchor = end == LineEnd.End ? StartPoint : EndPoint;

        LinePoint moving = new LinePoint(x, y);
        // Snapping is measured from the fixed end, so only the dragged end moves.
        if (snap) moving = CanvasLineGeometry.Snap(anchor, moving);

        // Argument order keeps each end's identity, so StartArrowHead stays on the start. For
        // example, with start (10,10) and end (50,30), dragging End to (0,40) calls
        // SetEnds((10,10),(0,40)), and StartCorner still marks (10,10).
        if (end == LineEnd.Start)
        {
            SetEnds(moving, anchor);
        }
        else
        {
            SetEnds(anchor, moving);
        }
    }

    /// <summary>
    /// Works out which end of the line is under a click, if either, for the given coordinates.
    /// End wins where the two are close.
    /// </summary>
    public LineEnd? GetClickedEnd(double clickX, double clickY)
    {
        // With the ends 3 units apart and a click midway between them, both lie within the radius
        // of 5, and End is returned.
        if (IsNear(EndPoint, clickX, clickY)) return LineEnd.End;
        if (IsNear(StartPoint, clickX, clickY)) return LineEnd.Start;

        return null;
    }

    // Compares squared distances, avoiding a square root.
    private static bool IsNear(LinePoint point, double x, double y)
    {
        var dx = point.X - x;
        var dy = point.Y - y;
        // The boundary is inclusive: an offset of (3,4) gives 25, equal to 5 squared, and counts
        // as near.
        return dx * dx + dy * dy <= EndHandleRadius * EndHandleRadius;
    }

    // Unlike a rectangle or ellipse, a line's hit area is the run of the line itself rather than its enclosing bounds, so a click anywhere off the line is not this one.
    public override bool IsClickInsideBounds(double clickX, double clickY)
    {
        // End handles are tested first, so a click on either end always hits even where it misses
        // the stroke.
        if (IsClickInsideSelectionHandle(clickX, clickY)) return true;

        // A little beyond half the stroke, so the line can be grabbed without aiming for its exact centre.
        var tolerance = StrokeWidth / 2f + 4;

        // With a StrokeWidth of 2 the tolerance is 1 + 4 = 5, so a click 5 units from the segment
        // still hits.
        if (CanvasLineGeometry.DistanceToSegment(new LinePoint(clickX, clickY), StartPoint, EndPoint) <= tolerance) return true;

        var headReach = CanvasLineGeometry.ArrowHeadLength(StrokeWidth) / 2 + 4;

        // Each end that carries a head also accepts clicks within half the head length plus 4 of
        // that end; ends with ArrowHead.ArrowHeadNone add nothing.
        return (StartArrowHead != ArrowHead.ArrowHeadNone && IsWithin(StartPoint, clickX, clickY, headReach)) || (EndArrowHead != ArrowHead.ArrowHeadNone && IsWithin(EndPoint, clickX, clickY, headReach));
    }

    /// <summary>
    /// Uses the same squared-distance test as IsNear, with the radius chosen by the caller.
    /// </summary>
    private static bool IsWithin(LinePoint point, double x, double y, double reach)
    {
        var dx = point.X - x;
        var dy = point.Y - y;
        return dx * dx + dy * dy <= reach * reach;
    }

    // Its own ends rather than the corners of the handles around a rectangle, which is what the base method assumes.
    public override bool IsClickInsideSelectionHandle(double clickX, double clickY)
    {
        return GetClickedEnd(clickX, clickY) != null;
    }

    public override CanvasObjectModel ToModel()
    {
        var model = ToShapeModel<LineCanvasObjectModel>();

        // StartCorner must be stored alongside the box, since width and height alone cannot tell
        // which diagonal the line follows.
        model.StartCorner = StartCorner;
        model.LineStyle = LineStyle;
        model.StartArrowHead = StartArrowHead;
        model.EndArrowHead = EndArrowHead;

        return model;
    }
}
