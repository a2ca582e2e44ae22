/*
 * Draws a closed shape given as rings of LinePoint in a ShapeWidth by ShapeHeight box, with fill,
 * stroke and, in editing mode, anchor handles. Rings() passes Outline through
 * FreeformGeometry.ToBox and shifts each point by Pad, and both drawing and pointer handling use
 * its result, so handles and hover tests share one coordinate space. Render smooths the rings with
 * FreeformCurve.SmoothRings and draws them as one geometry. The control is grown by Pad on every
 * side through its measured size and a matching negative margin. OnPointerMoved stores in
 * _isOverPoint whether the last hover with the button up was on an anchor, and a later drag reads
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using rallezo.Services.Editor;

namespace rallezo.Controls;

/// <summary>
/// A closed freeform shape on the canvas. It is stored as a set of closed
/// rings and drawn as one smoothed geometry. In edit mode every anchor of
/// every ring is shown as a handle.
/// </summary>
public class CanvasFreeform : Control
{
    /// <summary>
    /// Radius passed to DrawEllipse, so a handle is 8 units across before its 1-unit outline.
    /// </summary>
    private const double HandleSize = 4;

    private static readonly IBrush HandleFill;

    private static readonly IBrush SelectedHandleFill;

    private static readonly IPen HandlePen;

    /// <summary>
    /// Written only while no button is down, and read while the left button is held, so a drag
    /// keeps the drag cursor only if it began on an anchor.
    /// </summary>
    private bool _isOverPoint;

    public static readonly StyledProperty<double> ShapeWidthProperty =
        AvaloniaProperty.Register<CanvasFreeform, double>(nameof(ShapeWidth));

    public static readonly StyledProperty<double> ShapeHeightProperty =
        AvaloniaProperty.Register<CanvasFreeform, double>(nameof(ShapeHeight));

    /// <summary>
    /// The outline, as closed rings. All rings go into one geometry, so the
    /// stroke is drawn once for the whole shape.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<IReadOnlyList<LinePoint>>> OutlineProperty =
        AvaloniaProperty.Register<CanvasFreeform, IReadOnlyList<IReadOnlyList<LinePoint>>>(nameof(Outline), []);

    public static readonly StyledProperty<double> StrokeThicknessProperty =
        AvaloniaProperty.Register<CanvasFreeform, double>(nameof(StrokeThickness), 1);

    public static readonly StyledProperty<Color> StrokeColorProperty =
        AvaloniaProperty.Register<CanvasFreeform, Color>(nameof(StrokeColor), Colors.Black);

    public static readonly StyledProperty<Color> FillColorProperty =
        AvaloniaProperty.Register<CanvasFreeform, Color>(nameof(FillColor), Colors.Transparent);

    public static readonly StyledProperty<bool> IsEditingPointsProperty =
        AvaloniaProperty.Register<CanvasFreeform, bool>(nameof(IsEditingPoints), false);

    /// <summary>
    /// The selected anchor, as (ring, index).
    /// </summary>
    public static readonly StyledProperty<(int, int)?> SelectedPointProperty =
        AvaloniaProperty.Register<CanvasFreeform, (int, int)?>(nameof(SelectedPoint));

    public CanvasFreeform()
    {
        // Pad is read at construction, so with the default stroke of 1 the margin starts at -9 on
        // every side.
        Margin = new Thickness(-Pad);
    }

    static CanvasFreeform()
    {
        HandleFill = Brushes.White;
        SelectedHandleFill = Brushes.Teal;
        HandlePen = new ImmutablePen(Brushes.Black.ToImmutable(), 1);

        // StrokeThickness is not listed here; OnPropertyChanged invalidates the visual itself when
        // it changes.
        AffectsRender<CanvasFreeform>(
            OutlineProperty,
            StrokeColorProperty,
            FillColorProperty,
            IsEditingPointsProperty,
            SelectedPointProperty);

        AffectsMeasure<CanvasFreeform>(
            ShapeWidthProperty,
            ShapeHeightProperty,
            StrokeThicknessProperty);
    }

    public double ShapeWidth
    {
        get => GetValue(ShapeWidthProperty);
        set => SetValue(ShapeWidthProperty, value);
    }

    public double ShapeHeight
    {
        get => GetValue(ShapeHeightProperty);
        set => SetValue(ShapeHeightProperty, value);
    }

    public IReadOnlyList<IReadOnlyList<LinePoint>> Outline
    {
        get => GetValue(OutlineProperty);
        set => SetValue(OutlineProperty, value);
    }

    public double StrokeThickness
    {
        get => GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public Color StrokeColor
    {
        get => GetValue(StrokeColorProperty);
        set => SetValue(StrokeColorProperty, value);
    }

    public Color FillColor
    {
        get => GetValue(FillColorProperty);
        set => SetValue(FillColorProperty, value);
    }

    public bool IsEditingPoints
    {
        get => GetValue(IsEditingPointsProperty);
        set => SetValue(IsEditingPointsProperty, value);
    }

    public (int Ring, int Index)? SelectedPoint
    {
        get => GetValue(SelectedPointProperty);
        set => SetValue(SelectedPointProperty, value);
    }

    /// <summary>
    /// How far the strokes and handles reach past the path, which the widget
    /// is grown by on every side, so the box stays on the mark.
    /// </summary>
    public double Pad => StrokeThickness + HandleSize + 4;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // A new thickness changes Pad, so the negative margin is rebuilt to keep the shape on the
        // same spot.
        if (change.Property == StrokeThicknessProperty)
        {
            Margin = new Thickness(-Pad);
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Sizes below zero count as zero. With width 100, height 50 and stroke 2, Pad is 10 and the
    /// result is 120 by 70.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(
            Math.Max(ShapeWidth, 0) + 2 * Pad,
            Math.Max(ShapeHeight, 0) + 2 * Pad);

    /// <summary>
    /// Built anew on every call, so edits to Outline show at the next render or pointer move
    /// without any cache to clear.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<Point>> Rings() =>
        FreeformGeometry.ToBox(Outline, Math.Max(ShapeWidth, 0), Math.Max(ShapeHeight, 0))
            .Select(ring => (IReadOnlyList<Point>)ring
                .Select(point => new Point(point.X + Pad, point.Y + Pad))
                .ToList())
            .ToList();

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var rings = Rings();

        // An empty outline draws nothing, not even the hit area, so the control then takes no
        // drags.
        if (rings.Count == 0)
            return;

        // Fill and stroke both follow the smoothed rings.
        var smoothed = Geometry(FreeformCurve.SmoothRings(
            rings.Select(ring => (IReadOnlyList<LinePoint>)ring
                .Select(point => new LinePoint(point.X, point.Y))
                .ToList()).ToList())
            .Select(ring => (IReadOnlyList<Point>)ring.Select(point => new Point(point.X, point.Y)).ToList())
            .ToList());

        // An invisible, wider stroke under the shape, so a drag can start
        // anywhere near the line rather than only on it.
        var hitReach = StrokeThickness / 2 + 4;

        // The transparent brush makes the inside hittable too. With stroke 2, hitReach is 5 and
        // the pen is 10 wide, reaching 5 past each side of the line.
        context.DrawGeometry(
            Brushes.Transparent,
            new Pen(Brushes.Transparent, 2 * hitReach, lineJoin: PenLineJoin.Round),
            smoothed);

        // Only alpha is checked: any color with alpha 0 gets no brush, whatever its RGB.
        var fill = FillColor.A == 0 ? null : new ImmutableSolidColorBrush(FillColor);

        // A thickness of zero or below gives no pen, so the shape is fill-only.
        var strokePen = StrokeThickness > 0
            ? new Pen(
                new ImmutableSolidColorBrush(StrokeColor),
                StrokeThickness,
                lineJoin: PenLineJoin.Round)
            : null;

        // If both are null the visible draw is skipped, but the hit stroke above is still drawn.
        if (fill is not null || strokePen is not null)
            context.DrawGeometry(fill, strokePen, smoothed);

        if (!IsEditingPoints)
            return;

        // Handles sit on the unsmoothed ring points, not on the smoothed curve. A selection whose
        // ring or index is out of range highlights nothing.
        for (int ring = 0; ring < rings.Count; ring++)
            for (int index = 0; index < rings[ring].Count; index++)
                context.DrawEllipse(
                    SelectedPoint is (var r, var i) && r == ring && i == index
                        ? SelectedHandleFill
                        : HandleFill,
                    HandlePen,
                    rings[ring][index],
                    HandleSize,
                    HandleSize);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        // While the button is down the cursor is not re-evaluated: a drag that
        // began on an anchor keeps the drag cursor, and a move off it must not
        // rename the gesture it's in the middle of.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            // Without an anchor under the press the cursor is left as it was.
            if (_isOverPoint)
                Cursor = CanvasLine.DragCursor;

            return;
        }

        var position = e.GetPosition(this);
        // In control units, measured from the unsmoothed anchors. When anchors tie in distance,
        // the one found first, in ring and point order, wins.
        double reach = 5;

        // The nearest anchor, in any ring.
        var point = IsEditingPoints
            ? Rings()
                .SelectMany(ring => ring.Select((point, i) => (Ring: ring, Index: i, Point: point)))
                .Where(p => Point.Distance(p.Point, position) <= reach)
                .OrderBy(p => Point.Distance(p.Point, position))
                .Select(p => ((IReadOnlyList<Point> Ring, int Index)?)(p.Ring, p.Index))
                .FirstOrDefault()
            : null;

        // Set before the cursor changes, so the next press already knows whether it began on an
        // anchor.
        _isOverPoint = point.HasValue;

        // Neighbours wrap around the ring: for index 0 of a 5-point ring they are points 4 and 1.
        // In a one-point ring both neighbours are the point itself, so Across gets (0,0).
        if (point is var (ring, index))
            Cursor = CanvasLine.AlongCursor(default, Across(ring[(index - 1 + ring.Count) % ring.Count], ring[(index + 1) % ring.Count]));
        else
            ClearValue(CursorProperty);
    }

    /// <summary>
    /// The axis across the line at the anchor — perpendicular to the segment
    /// between its neighbours — so the move cursor's arrows point across
    /// the outline.
    /// </summary>
    public static Point Across(Point previous, Point next) =>
        new(-(next.Y - previous.Y), next.X - previous.X);

    /// <summary>
    /// One stream over every ring, each its own figure, filled by EvenOdd so a
    /// ring inside another is a hole rather than both at once.
    /// </summary>
    private static StreamGeometry Geometry(IReadOnlyList<IReadOnlyList<Point>> rings)
    {
        var geometry = new StreamGeometry();

        using var context = geometry.Open();

        context.SetFillRule(FillRule.EvenOdd);

        // Empty rings are skipped because BeginFigure needs a first point. A one-point ring still
        // opens a figure with no segments.
        foreach (var ring in rings.Where(ring => ring.Count > 0))
        {
            context.BeginFigure(ring[0], isFilled: true);

            foreach (var point in ring.Skip(1))
                context.LineTo(point, isStroked: true);

            // Closing joins the last point back to the first, so a ring need not repeat its first
            // point.
            context.EndFigure(isClosed: true);
        }

        return geometry;
    }
}
