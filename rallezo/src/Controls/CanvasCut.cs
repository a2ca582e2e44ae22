/*
 * Draws a page editor's cut-line drawing in two passes and picks a mouse cursor for whichever
 * editing handle is under the pointer. The first render pass paints a widened transparent copy of
 * every stroke, arrowhead and background outline, and the second paints the visible drawing
 * through the static Draw method. Labels follow. When IsSelected is true, an overlay with teal
 * highlights and handles comes last. OnPointerMoved tests the same handle lists against the
 * pointer and stores whether a handle was hit in _isOverMarker. It reads that flag on later moves
 * while the left button is held.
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

public partial class CanvasCut : Control
{
    private static readonly IBrush HandleFill = Brushes.White;
    /// <summary>
    /// Radius of a curve handle's circle, and half the side of a label handle's square.
    /// </summary>
    private const double CurveHandleRadius = 3.5;
    private static readonly ImmutablePen HandlePen = new(Brushes.Black.ToImmutable(), 1);
    private static readonly ImmutablePen _selectedPen = new(Brushes.Teal.ToImmutable(), 1);
    private static readonly IBrush _selectedHandleFill = Brushes.Teal;
    /// <summary>
    /// Dashed outline (4 on, 3 off) drawn around the background polygon only while the control is
    /// selected.
    /// </summary>
    private static readonly ImmutablePen _backgroundOutlinePen = new(
        Brushes.Teal.ToImmutable(),
        1,
        new ImmutableDashStyle([ 4, 3 ], 0));

    /// <summary>
    /// Set on every move with no button pressed and read on moves with the left button held, so a
    /// drag keeps the drag cursor only if it began over a handle.
    /// </summary>
    private bool _isOverMarker;
    /// <summary>
    /// Created on first use and then reused for every later hover over a move handle.
    /// </summary>
    private Cursor? _moveCursor;

    public static readonly StyledProperty<CutPageDrawing> DrawingProperty =
        AvaloniaProperty.Register<CanvasCut, CutPageDrawing>(nameof(Drawing), CutPageDrawing.Nothing);

    public static readonly StyledProperty<IReadOnlyList<CutPageLabel>> LabelsProperty =
        AvaloniaProperty.Register<CanvasCut, IReadOnlyList<CutPageLabel>>(
            nameof(Labels), Array.Empty<CutPageLabel>());

    public static readonly StyledProperty<IReadOnlyList<LinePoint>> HandlesProperty =
        AvaloniaProperty.Register<CanvasCut, IReadOnlyList<LinePoint>>(
            nameof(Handles), Array.Empty<LinePoint>());

    public static readonly StyledProperty<IReadOnlyList<LinePoint>> CurveHandlesProperty =
        AvaloniaProperty.Register<CanvasCut, IReadOnlyList<LinePoint>>(
            nameof(CurveHandles), Array.Empty<LinePoint>());

    public static readonly StyledProperty<IReadOnlyList<LinePoint>> LabelHandlesProperty =
        AvaloniaProperty.Register<CanvasCut, IReadOnlyList<LinePoint>>(
            nameof(LabelHandles), Array.Empty<LinePoint>());

    public static readonly StyledProperty<IReadOnlyList<LinePoint>> BackgroundHandlesProperty =
        AvaloniaProperty.Register<CanvasCut, IReadOnlyList<LinePoint>>(
            nameof(BackgroundHandles), Array.Empty<LinePoint>());

    public static readonly StyledProperty<int?> SelectedBackgroundPointProperty =
        AvaloniaProperty.Register<CanvasCut, int?>(nameof(SelectedBackgroundPoint));

    public static readonly StyledProperty<double> MarkerHeightProperty =
        AvaloniaProperty.Register<CanvasCut, double>(nameof(MarkerHeight));

    public static readonly StyledProperty<double> PageWidthProperty =
        AvaloniaProperty.Register<CanvasCut, double>(nameof(PageWidth));

    public static readonly StyledProperty<double> PageHeightProperty =
        AvaloniaProperty.Register<CanvasCut, double>(nameof(PageHeight));

    public static readonly StyledProperty<Color> StrokeColorProperty =
        AvaloniaProperty.Register<CanvasCut, Color>(nameof(StrokeColor), Colors.Black);

    public static readonly StyledProperty<Color> MarkerColorProperty =
        AvaloniaProperty.Register<CanvasCut, Color>(nameof(MarkerColor), Colors.Black);

    public static readonly StyledProperty<Color> ArrowColorProperty =
        AvaloniaProperty.Register<CanvasCut, Color>(nameof(ArrowColor), Colors.Black);

    public static readonly StyledProperty<Color> LabelColorProperty =
        AvaloniaProperty.Register<CanvasCut, Color>(nameof(LabelColor), Colors.Black);

    public static readonly StyledProperty<Color> BackgroundColorProperty =
        AvaloniaProperty.Register<CanvasCut, Color>(nameof(BackgroundColor), Colors.Transparent);

    public static readonly StyledProperty<bool> IsSelectedProperty =
        AvaloniaProperty.Register<CanvasCut, bool>(nameof(IsSelected));

    static CanvasCut()
    {
        // Any of these properties changing triggers a redraw. MarkerHeight is missing from the
        // list because only the pointer hit checks read it.
        AffectsRender<CanvasCut>(
            DrawingProperty,
            LabelsProperty,
            HandlesProperty,
            CurveHandlesProperty,
            LabelHandlesProperty,
            StrokeColorProperty,
            MarkerColorProperty,
            ArrowColorProperty,
            LabelColorProperty,
            BackgroundColorProperty,
            IsSelectedProperty,
            BackgroundHandlesProperty,
            SelectedBackgroundPointProperty);
        // Page size is the control's desired size, so changing it needs a new measure pass, not
        // just a repaint.
        AffectsMeasure<CanvasCut>(PageWidthProperty, PageHeightProperty);
    }

    public CutPageDrawing Drawing
    {
        get => GetValue(DrawingProperty);
        set => SetValue(DrawingProperty, value);
    }

    public IReadOnlyList<CutPageLabel> Labels
    {
        get => GetValue(LabelsProperty);
        set => SetValue(LabelsProperty, value);
    }

    public IReadOnlyList<LinePoint> Handles
    {
        get => GetValue(HandlesProperty);
        set => SetValue(HandlesProperty, value);
    }

    public IReadOnlyList<LinePoint> CurveHandles
    {
        get => GetValue(CurveHandlesProperty);
        set => SetValue(CurveHandlesProperty, value);
    }

    public IReadOnlyList<LinePoint> LabelHandles
    {
        get => GetValue(LabelHandlesProperty);
        set => SetValue(LabelHandlesProperty, value);
    }

    public IReadOnlyList<LinePoint> BackgroundHandles
    {
        get => GetValue(BackgroundHandlesProperty);
        set => SetValue(BackgroundHandlesProperty, value);
    }

    public int? SelectedBackgroundPoint
    {
        get => GetValue(SelectedBackgroundPointProperty);
        set => SetValue(SelectedBackgroundPointProperty, value);
    }

    public double MarkerHeight
    {
        get => GetValue(MarkerHeightProperty);
        set => SetValue(MarkerHeightProperty, value);
    }

    public double PageWidth
    {
        get => GetValue(PageWidthProperty);
        set => SetValue(PageWidthProperty, value);
    }

    public double PageHeight
    {
        get => GetValue(PageHeightProperty);
        set => SetValue(PageHeightProperty, value);
    }

    public Color StrokeColor
    {
        get => GetValue(StrokeColorProperty);
        set => SetValue(StrokeColorProperty, value);
    }

    public Color MarkerColor
    {
        get => GetValue(MarkerColorProperty);
        set => SetValue(MarkerColorProperty, value);
    }

    public Color ArrowColor
    {
        get => GetValue(ArrowColorProperty);
        set => SetValue(ArrowColorProperty, value);
    }

    public Color LabelColor
    {
        get => GetValue(LabelColorProperty);
        set => SetValue(LabelColorProperty, value);
    }

    public Color BackgroundColor
    {
        get => GetValue(BackgroundColorProperty);
        set => SetValue(BackgroundColorProperty, value);
    }

    public bool IsSelected
    {
        get => GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Ignores the available size and asks for exactly the page size, with negative values
        // raised to zero.
        return new Size(Math.Max(PageWidth, 0), Math.Max(PageHeight, 0));
    }

    private static Point ToPoint(LinePoint point)
    {
        return new Point(point.X, point.Y);
    }

    /// <summary>
    /// Drawing order matters: invisible hit areas first, then visible content, then labels, then
    /// the selection overlay on top.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        CutPageDrawing drawing = Drawing;
        // A transparent brush, unlike null, still counts as drawn content, so each stroke gains a
        // band 4 px wider on each side than its visible width.
        foreach (CutStroke stroke in drawing.Strokes)
        {
            context.DrawGeometry(
                null,
                new Pen(
                    Brushes.Transparent,
                    stroke.Width + 8,
                    lineCap: PenLineCap.Round,
                    lineJoin: PenLineJoin.Round),
                Polyline(stroke.Points, false));
        }
        // Arrowheads get a transparent fill and an 8 px transparent edge, so both the inside and
        // the rim of each head count as drawn content.
        foreach (LineHeadShape head in drawing.Heads)
        {
            context.DrawGeometry(
                Brushes.Transparent,
                new Pen(Brushes.Transparent, 8),
                Polyline(head.Points, true));
        }
        // With fewer than three points there is no area to outline, so the background gets no
        // invisible band.
        IReadOnlyList<LinePoint> backgroundHandles = BackgroundHandles;
        if (backgroundHandles.Count > 2)
        {
            context.DrawGeometry(
                null,
                new Pen(Brushes.Transparent, 8, lineJoin:PenLineJoin.Round),
                Polyline(backgroundHandles, true));
        }
        // The visible pass is shared with the public static Draw, which other callers can use
        // without a control instance.
        Draw(context, drawing, StrokeColor, MarkerColor, ArrowColor, BackgroundColor);
        DrawLabels(context, Labels, LabelColor);
        // Everything below this point is drawn only for a selected control.
        if (!IsSelected)
        {
            return;
        }

        // Traces each stroke with a thin teal line on top of its real color to show that the
        // drawing is selected.
        foreach (CutStroke stroke in drawing.Strokes)
        {
            context.DrawGeometry(null, _selectedPen, Polyline(stroke.Points, false));
        }
        foreach (LinePoint handle in Handles)
        {
            context.DrawEllipse(
                HandleFill, HandlePen,
                ToPoint(handle),
                4, 4);
        }
        foreach (LinePoint handle in CurveHandles)
        {
            context.DrawEllipse(
                HandleFill, _selectedPen,
                ToPoint(handle),
                CurveHandleRadius, CurveHandleRadius);
        }
        // The selected outline uses the live BackgroundHandles, not drawing.Background, so the
        // dashed shape follows the handles being edited.
        if (backgroundHandles.Count > 2)
        {
            context.DrawGeometry(null, _backgroundOutlinePen, Polyline(backgroundHandles, true));
        }
        // The handle whose index equals SelectedBackgroundPoint is filled teal. When
        // SelectedBackgroundPoint is null it matches no index, so every handle stays white.
        for (var i = 0; i < backgroundHandles.Count; i++)
        {
            context.DrawEllipse(
                SelectedBackgroundPoint == i ? _selectedHandleFill : HandleFill, HandlePen,
                ToPoint(backgroundHandles[i]),
                4, 4);
        }
        // Label handles are 7 px squares whose top-left corner sits CurveHandleRadius above and to
        // the left of the handle point.
        foreach (LinePoint handle in LabelHandles)
        {
            context.DrawRectangle(
                HandleFill, _selectedPen,
                new Rect(
                    handle.X - CurveHandleRadius,
                    handle.Y - CurveHandleRadius,
                    7,
                    7) );
        }
    }

    private static void DrawLabels(
        DrawingContext context,
        IReadOnlyList<CutPageLabel> labels,
        Color color)
    {
        var brush = new ImmutableSolidColorBrush(color);
        foreach (CutPageLabel label in labels)
        {
            // Wraps text centered within the label width minus 6 px padding on each side, and lets
            // it grow downward without limit.
            using var layout = new Avalonia.Media.TextFormatting.TextLayout(
                label.Text,
                label.Typeface,
                label.FontSize,
                brush,
                TextAlignment.Center,
                TextWrapping.WrapWithOverflow,
                maxWidth: label.Width - 12,
                maxHeight: double.PositiveInfinity);
            // The 6 px offset matches the padding taken off the wrap width above.
            layout.Draw(context, new Point(label.X + 6, label.Y + 6));
        }
    }

    /// <summary>
    /// Paints the background fill, then the strokes, then the arrowheads, so heads sit on top of
    /// the lines. The marker and arrow colors fall back to lineColor when null.
    /// </summary>
    public static void Draw(
        DrawingContext context,
        CutPageDrawing drawing,
        Color lineColor,
        Color? markerColor = null,
        Color? arrowColor = null,
        Color? backgroundColor = null)
    {
        IReadOnlyList<LinePoint> background = drawing.Background;
        // Fills only a polygon of at least three points and only with a color that is not fully
        // transparent. A null color, or the property's default Colors.Transparent, skips the fill
        // entirely.
        if (background is { Count: > 2 } && backgroundColor is { A: > 0 } color)
        {
            context.DrawGeometry(
                new ImmutableSolidColorBrush(color),
                null,
                Polyline(background, true));
        }
        var lineBrush = new ImmutableSolidColorBrush(lineColor);
        var markerBrush = new ImmutableSolidColorBrush(markerColor ?? lineColor);
        // Strokes with zero or negative width are skipped here, though Render still gives them an
        // invisible hit band.
        foreach (CutStroke stroke in drawing.Strokes.Where(stroke => stroke.Width > 0))
        {
            context.DrawGeometry(
                null,
                new Pen(stroke.IsMarker ? markerBrush : lineBrush, stroke.Width),
                Polyline(stroke.Points, false));
        }
        var arrowBrush = new ImmutableSolidColorBrush(arrowColor ?? lineColor);
        foreach (LineHeadShape head in drawing.Heads)
        {
            // A filled head is closed and painted as a solid shape. An open head is stroked as an
            // open polyline using the drawing's HeadWidth and round caps.
            if (head.IsFilled)
            {
                context.DrawGeometry(arrowBrush, null, Polyline(head.Points, true));
            }
            else
            {
                context.DrawGeometry(
                    null,
                    new Pen(arrowBrush, drawing.HeadWidth, lineCap: PenLineCap.Round),
                    Polyline(head.Points, false));
            }
        }
    }

    /// <summary>
    /// Builds one figure through the points in order. When isClosed is true, the figure joins the
    /// last point back to the first.
    /// </summary>
    private static StreamGeometry Polyline(IReadOnlyList<LinePoint> points, bool isClosed)
    {
        var geometry = new StreamGeometry();
        // An empty list gives an empty geometry, and a single point gives a figure with no
        // segments, so neither case draws anything.
        if (points.Count == 0)
        {
            return geometry;
        }
        using StreamGeometryContext context = geometry.Open();
        context.BeginFigure(ToPoint(points[0]), isClosed);
        foreach (LinePoint point in points.Skip(1))
        {
            context.LineTo(ToPoint(point));
        }
        context.EndFigure(isClosed);
        return geometry;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // While dragging, the cursor is not recalculated, so it cannot flicker as the pointer
        // outruns the handle. It switches to the drag cursor only if the last hover hit a handle.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            if (_isOverMarker)
            {
                Cursor = CanvasLine.DragCursor;
            }
            return;
        }
        Point position = e.GetPosition(this);
        // Curve handles are hit inside a 15 × 15 px box centered on the point, and the first match
        // in list order wins.
        LinePoint? handle = IsSelected
            ? CurveHandles.Where(handle =>
                    Math.Abs(position.X - handle.X) <= 7.5
                    && Math.Abs(position.Y - handle.Y) <= 7.5)
                .Select(handle => (LinePoint?)handle).FirstOrDefault()
            : null;
        // The marker hit box scales with MarkerHeight. For example, with MarkerHeight 20 it spans
        // ±10 px horizontally (20 × 0.3 + 4) and ±14 px vertically (20 / 2 + 4). Label handles use
        // a fixed ±7.5 px box.
        bool hasMarker = IsSelected
            && (Handles.Any(handle =>
                    Math.Abs(position.X - handle.X) <= MarkerHeight * 0.3 + 4
                    && Math.Abs(position.Y - handle.Y) <= MarkerHeight / 2 + 4)
                || LabelHandles.Any(handle =>
                    Math.Abs(position.X - handle.X) <= 7.5
                    && Math.Abs(position.Y - handle.Y) <= 7.5));
        IReadOnlyList<LinePoint> backgroundHandles = BackgroundHandles;
        // Background handles use a smaller ±5 px box and yield the index of the first match. All
        // three checks give nothing when the control is not selected, so the cursor is then
        // cleared.
        int? backgroundHandle = IsSelected
            ? Enumerable.Range(0, backgroundHandles.Count)
                .Where(i =>
                    Math.Abs(position.X - backgroundHandles[i].X) <= 5
                    && Math.Abs(position.Y - backgroundHandles[i].Y) <= 5)
                .Select(i => (int?)i)
                .FirstOrDefault()
            : null;
        // Any of the three hits counts, even a curve handle whose cursor ends up null below.
        _isOverMarker = handle is not null || hasMarker || backgroundHandle is not null;
        // Priority order is background handle, then curve handle, then move handle. For a
        // background point the direction comes from its two neighbours with wrap-around: with 4
        // points and i = 0, those are indices 3 and 1. A curve handle with no usable stroke falls
        // through to the move check.
        Cursor = backgroundHandle switch
        {
            { } i => CanvasLine.AlongCursor(default(Point),
                CanvasFreeform.Across(
                    ToPoint(backgroundHandles[(i - 1 + backgroundHandles.Count) % backgroundHandles.Count]),
                    ToPoint(backgroundHandles[(i + 1) % backgroundHandles.Count]))),
            _ when handle is { } h && Across(h) is { } a => CanvasLine.AlongCursor(default(Point), a),
            _ when hasMarker => _moveCursor ??= new Cursor(StandardCursorType.SizeAll),
            _ => null,
        };
    }

    /// <summary>
    /// Gives a direction for a curve handle from the shape of the stroke point nearest to it, or
    /// null when there is none.
    /// </summary>
    private Point? Across(LinePoint handle)
    {
        // Searches every point of every stroke by squared distance. OrderBy is stable, so on a tie
        // the earliest stroke and point wins. With no strokes, FirstOrDefault gives null, and the
        // result becomes a default tuple whose list is null.
        var (points, i) = Drawing.Strokes
            .SelectMany(stroke =>
                stroke.Points.Select((point, i) =>
                    (points: stroke.Points, i, distance:
                        (point.X - handle.X) * (point.X - handle.X)
                        + (point.Y - handle.Y) * (point.Y - handle.Y))))
            .OrderBy(point => point.distance)
            .Select(point => ((IReadOnlyList<LinePoint> points, int i)?)(point.points, point.i))
            .FirstOrDefault() ?? default;
        // A single-point stroke has no direction, and a null list means no stroke was found at
        // all.
        if (points is null || points.Count < 2)
        {
            return null;
        }
        // Takes the points two steps before and after the nearest one, clamped to the ends. For a
        // 5-point stroke, i = 0 uses points 0 and 2, and i = 4 uses points 2 and 4.
        LinePoint before = points[Math.Max(i - 2, 0)];
        LinePoint after = points[Math.Min(i + 2, points.Count - 1)];
        return CanvasFreeform.Across(ToPoint(before), ToPoint(after));
    }
}
