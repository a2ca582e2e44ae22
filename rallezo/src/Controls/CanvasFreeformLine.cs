/*
 * Draws a freeform polyline as an Avalonia control, scaled by FreeformLineGeometry.ToBox into a
 * LineWidth by LineHeight box. The control reaches Pad units past that box on every side, so wide
 * strokes, arrow heads and handles are not clipped. Points() does the scaling and the Pad offset,
 * and both Render and OnPointerMoved use it, so drawn handles and pointer hit tests share the same
 * coordinates. Render draws an invisible widened trace, then the styled stroke through the static
 * Draw, then one handle per point when editing. Pointer moves find the nearest handle and set the
 * cursor, and _isOverPoint carries that result into a following left-button drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using rallezo.Domain.Entities;
using rallezo.Services.Editor;

namespace rallezo.Controls;

public class CanvasFreeformLine : Control
{
    public static readonly StyledProperty<double> LineWidthProperty;
    public static readonly StyledProperty<double> LineHeightProperty;
    public static readonly StyledProperty<IReadOnlyList<LinePoint>> PathProperty;
    public static readonly StyledProperty<double> StrokeThicknessProperty;
    public static readonly StyledProperty<Avalonia.Media.Color> StrokeColorProperty;
    public static readonly StyledProperty<LineStyle> LineStyleProperty;
    public static readonly StyledProperty<ArrowHead> StartArrowHeadProperty;
    public static readonly StyledProperty<ArrowHead> EndArrowHeadProperty;
    public static readonly StyledProperty<bool> IsEditingPointsProperty;
    public static readonly StyledProperty<int?> SelectedPointProperty;

    /// <summary>
    /// Set by the last pointer move made without the left button, so a drag keeps the drag cursor
    /// only if it began over a handle.
    /// </summary>
    private bool _isOverPoint;

    public CanvasFreeformLine()
    {
        // A negative margin equal to Pad cancels the 2 * Pad that MeasureOverride adds, so the box
        // stays at its layout position while the control grows outward. For example, Pad 10 and
        // LineWidth 100 measure 120 wide but take up 100 in layout.
        Margin = new Thickness(-Pad);
    }

    static CanvasFreeformLine()
    {
        LineWidthProperty = AvaloniaProperty.Register<CanvasFreeformLine, double>(nameof(LineWidth), 0);
        LineHeightProperty = AvaloniaProperty.Register<CanvasFreeformLine, double>(nameof(LineHeight), 0);
        PathProperty = AvaloniaProperty.Register<CanvasFreeformLine, IReadOnlyList<LinePoint>>(nameof(Path), Array.Empty<LinePoint>());
        StrokeThicknessProperty = AvaloniaProperty.Register<CanvasFreeformLine, double>(nameof(StrokeThickness), 1.0);
        StrokeColorProperty = AvaloniaProperty.Register<CanvasFreeformLine, Avalonia.Media.Color>(nameof(StrokeColor), Colors.Black);
        LineStyleProperty = AvaloniaProperty.Register<CanvasFreeformLine, LineStyle>(nameof(LineStyle), LineStyle.Solid);
        StartArrowHeadProperty = AvaloniaProperty.Register<CanvasFreeformLine, ArrowHead>(nameof(StartArrowHead), ArrowHead.ArrowHeadNone);
        EndArrowHeadProperty = AvaloniaProperty.Register<CanvasFreeformLine, ArrowHead>(nameof(EndArrowHead), ArrowHead.ArrowHeadNone);
        IsEditingPointsProperty = AvaloniaProperty.Register<CanvasFreeformLine, bool>(nameof(IsEditingPoints), false);
        SelectedPointProperty = AvaloniaProperty.Register<CanvasFreeformLine, int?>(nameof(SelectedPoint), null);

        // The first group only needs a repaint; the second group changes the size or Pad and so
        // needs a new measure.
        AffectsRender<CanvasFreeformLine>(PathProperty, StrokeColorProperty, LineStyleProperty, IsEditingPointsProperty, SelectedPointProperty);
        AffectsMeasure<CanvasFreeformLine>(LineWidthProperty, LineHeightProperty, StrokeThicknessProperty, StartArrowHeadProperty, EndArrowHeadProperty);
    }

    public double LineWidth
    {
        get => GetValue(LineWidthProperty);
        set => SetValue(LineWidthProperty, value);
    }

    public double LineHeight
    {
        get => GetValue(LineHeightProperty);
        set => SetValue(LineHeightProperty, value);
    }

    public IReadOnlyList<LinePoint> Path
    {
        get => GetValue(PathProperty);
        set => SetValue(PathProperty, value);
    }

    public double StrokeThickness
    {
        get => GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public Avalonia.Media.Color StrokeColor
    {
        get => GetValue(StrokeColorProperty);
        set => SetValue(StrokeColorProperty, value);
    }

    public LineStyle LineStyle
    {
        get => GetValue(LineStyleProperty);
        set => SetValue(LineStyleProperty, value);
    }

    public ArrowHead StartArrowHead
    {
        get => GetValue(StartArrowHeadProperty);
        set => SetValue(StartArrowHeadProperty, value);
    }

    public ArrowHead EndArrowHead
    {
        get => GetValue(EndArrowHeadProperty);
        set => SetValue(EndArrowHeadProperty, value);
    }

    public bool IsEditingPoints
    {
        get => GetValue(IsEditingPointsProperty);
        set => SetValue(IsEditingPointsProperty, value);
    }

    public int? SelectedPoint
    {
        get => GetValue(SelectedPointProperty);
        set => SetValue(SelectedPointProperty, value);
    }

    public const double HandleSize = 4;
    public static readonly IBrush HandleFill = Brushes.White;
    public static readonly IBrush SelectedHandleFill = Brushes.Teal;
    public static readonly IPen HandlePen = new ImmutablePen(Brushes.Black.ToImmutable());

    /// <summary>
    /// Render requires extra space for the factored stroke thickness and arrow heads
    /// that may extend beyond the original selection bounds.
    /// </summary>
    public double Pad => CanvasLineGeometry.ArrowHeadLength(StrokeThickness) + StrokeThickness + HandleSize + 4;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // These three properties feed Pad, so the margin has to be recomputed here; everything
        // else reads Pad live.
        if (change.Property == StrokeThicknessProperty
            || change.Property == StartArrowHeadProperty
            || change.Property == EndArrowHeadProperty)
        {
            Margin = new Thickness(-Pad);
            InvalidateVisual();
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Negative sizes are clamped to zero, the same way Points() clamps them.
        return new Size(
            Math.Max(LineWidth, 0) + 2 * Pad,
            Math.Max(LineHeight, 0) + 2 * Pad
        );
    }

    private IReadOnlyList<LinePoint> Points()
    {
        // ToBox returns box coordinates, and adding Pad shifts them into the padded space that the
        // negative margin creates.
        var points = FreeformLineGeometry.ToBox(Path, Math.Max(LineWidth, 0), Math.Max(LineHeight, 0));
        return points.Select(point => new LinePoint(point.X + Pad, point.Y + Pad)).ToList();
    }

    private static Point ToPoint(LinePoint point)
    {
        return new Point(point.X, point.Y);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var points = Points();
        // Geometry reads points[0], so an empty path has to stop here.
        if (points.Count == 0) return;

        // The pen width is 2 * (StrokeThickness / 2 + 4), which equals StrokeThickness + 8. A
        // thickness of 2 gives 10, a transparent band 4 units past each edge of the stroke along
        // the smoothed path.
        var pen = StrokeThickness / 2 + 4;
        context.DrawGeometry(
            null,
            new Pen(Brushes.Transparent, 2 * pen, null, PenLineCap.Round, PenLineJoin.Round),
            Geometry(FreeformCurve.Smooth(points, false))
        );

        // This guard keeps Draw from dividing dash lengths by a thickness of zero.
        if (StrokeThickness > 0)
            Draw(context, FreeformLineGeometry.GetDrawing(points, StrokeThickness, LineStyle, StartArrowHead, EndArrowHead), StrokeThickness, StrokeColor);

        if (!IsEditingPoints) return;

        // Handles are drawn last so they sit over the stroke. Only the handle whose index equals
        // SelectedPoint gets SelectedHandleFill.
        for (var i = 0; i < points.Count; i++)
            context.DrawEllipse(SelectedPoint == i ? SelectedHandleFill : HandleFill, HandlePen, ToPoint(points[i]), HandleSize, HandleSize);
    }

    public static void Draw(DrawingContext context, FreeformLineDrawing drawing, double strokeThickness, Avalonia.Media.Color color)
    {
        // A single point gives no segment to stroke, but the heads below are still drawn.
        if (drawing.Points.Count >= 2)
        {
            // Avalonia measures dash lengths in multiples of the pen thickness, so absolute
            // lengths are divided by it; a 6-unit dash at thickness 2 becomes 3.
            var dashes = drawing.Dashes.Count > 0
                ? new DashStyle(drawing.Dashes.Select(dash => dash / strokeThickness), 0)
                : null;

            context.DrawGeometry(
                null,
                new Pen(new ImmutableSolidColorBrush(color), strokeThickness, dashes, PenLineCap.Flat, PenLineJoin.Round),
                Geometry(drawing.Points)
            );
        }

        CanvasLine.DrawHeads(context, drawing.Heads, strokeThickness, color);
    }

    private static StreamGeometry Geometry(IReadOnlyList<LinePoint> points)
    {
        var geometry = new StreamGeometry();

        // Leaving the using block disposes the context and finishes the geometry before the caller
        // gets it, even though the return is inside the block.
        using (var context = geometry.Open())
        {
            // The figure is open and unfilled, and every LineTo segment is stroked.
            context.BeginFigure(ToPoint(points[0]), false);
            foreach (var point in points.Skip(1))
                context.LineTo(ToPoint(point), true);
            context.EndFigure(false);
            return geometry;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        // During a left-button drag the handle lookup is skipped, and _isOverPoint keeps the value
        // it had before the press.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            if (_isOverPoint) Cursor = CanvasLine.DragCursor;
            return;
        }

        var cursor = e.GetPosition(this);
        var points = Points().Select(ToPoint).ToList();
        // A reach of 5 is the handle radius of 4 plus 1.
        const double reach = HandleSize + 1;

        // Among the handles within reach, the nearest one wins. OrderBy is stable, so equal
        // distances go to the lower index; handles 3 and 4.5 away pick the first. Outside editing
        // mode no handle is ever found.
        var point = IsEditingPoints
            ? points.Select((point, i) => (point, i))
                .Where(p => Point.Distance(p.point, cursor) <= reach)
                .OrderBy(p => Point.Distance(p.point, cursor))
                .Select(p => (int?)p.i)
                .FirstOrDefault()
            : null;

        _isOverPoint = point.HasValue;

        if (point is { } index)
        {
            // At either end the clamp makes one neighbour the handle itself, so index 0 uses
            // points 0 and 1.
            var before = points[Math.Max(index - 1, 0)];
            var after = points[Math.Min(index + 1, points.Count - 1)];
            Cursor = CanvasLine.AlongCursor(default, CanvasFreeform.Across(before, after));
        }
        else
        {
            // Clearing the value, rather than setting one, lets the cursor fall back to styles or
            // the inherited value.
            ClearValue(CursorProperty);
        }
    }
}
