/*
 * Draws a designer line inside a control that a negative margin grows on every side, so arrow
 * heads, the wider hit band and the end handles fit outside the line's own width and height box.
 * Size, margin and end points all derive from Pad, so measure, render and pointer handling share
 * the same shifted coordinates. Render lays a transparent hit band, then the styled stroke through
 * the public static Draw and DrawHeads, then the selection line and handles. Pointer moves choose
 * a move, diagonal resize or drag cursor from static cursor objects created once and reused.
 */
using rallezo.Domain.Entities;
using rallezo.Services.Editor;
using System.Linq;
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace rallezo.Controls
{
    /// <summary>
    /// Designer line: a stroked segment spanned between the user's corner picks
    /// (rubber-band style), an editable style, and optional single or double
    /// arrow heads. Geometry derives from the Services.Editor functions.
    /// </summary>
    public class CanvasLine : Control
    {
        /// <summary>
        /// Half of the invisible hit band's extra width on each side of the stroke, and part of
        /// Pad.
        /// </summary>
        private const double DrawInflation = 4;
        private const double HitSlop = 4;
        private const double HandleRadius = 4;
        /// <summary>
        /// Compared squared against the pointer distance, so a pointer exactly 5 units from an end
        /// still counts as over it.
        /// </summary>
        private const double HandleHitRadius = 5;

        private static readonly IBrush HandleFill = Brushes.White;
        private static readonly ImmutablePen HandlePen = new(Brushes.Black.ToImmutable(), 1);
        private static readonly ImmutablePen SelectedPen = new(Brushes.Teal.ToImmutable(), 1);

        public static readonly StyledProperty<double> LineWidthProperty =
            AvaloniaProperty.Register<CanvasLine, double>(nameof(LineWidth));
        public static readonly StyledProperty<double> LineHeightProperty =
            AvaloniaProperty.Register<CanvasLine, double>(nameof(LineHeight));
        public static readonly StyledProperty<PageLocation> StartCornerProperty =
            AvaloniaProperty.Register<CanvasLine, PageLocation>(nameof(StartCorner));
        public static readonly StyledProperty<double> StrokeThicknessProperty =
            AvaloniaProperty.Register<CanvasLine, double>(nameof(StrokeThickness), 1);
        public static readonly StyledProperty<Color> StrokeColorProperty =
            AvaloniaProperty.Register<CanvasLine, Color>(nameof(StrokeColor), Colors.Black);
        public static readonly StyledProperty<LineStyle> LineStyleProperty =
            AvaloniaProperty.Register<CanvasLine, LineStyle>(nameof(LineStyle));
        public static readonly StyledProperty<ArrowHead> StartArrowHeadProperty =
            AvaloniaProperty.Register<CanvasLine, ArrowHead>(nameof(StartArrowHead));
        public static readonly StyledProperty<ArrowHead> EndArrowHeadProperty =
            AvaloniaProperty.Register<CanvasLine, ArrowHead>(nameof(EndArrowHead));
        public static readonly StyledProperty<bool> IsSelectedProperty =
            AvaloniaProperty.Register<CanvasLine, bool>(nameof(IsSelected));

        /// <summary>
        /// Created on first use and shared by every instance, like _endCursor.
        /// </summary>
        private static Cursor _moveCursor;
        private static Cursor _endCursor;
        /// <summary>
        /// Set only while no button is down, so during a left-button drag it keeps the value from
        /// before the press.
        /// </summary>
        private bool _isOverEnd;

        public CanvasLine()
        {
            // Pad is computed from the default thickness here; OnPropertyChanged redoes this
            // whenever thickness or a head changes.
            Margin = new(-Pad);
        }

        static CanvasLine()
        {
            // Sized to the highest StandardCursorType value plus one, so any member cast to int is
            // a valid index into the cache.
            AlongCursors = new Cursor[Enum.GetValues<StandardCursorType>().Max(type => (int)type) + 1];

            // These only change pixels; the properties that change Pad or the box size are listed
            // for measure instead.
            AffectsRender<CanvasLine>(StartCornerProperty, StrokeColorProperty,
                LineStyleProperty, IsSelectedProperty);

            AffectsMeasure<CanvasLine>(LineWidthProperty, LineHeightProperty,
                StrokeThicknessProperty, StartArrowHeadProperty, EndArrowHeadProperty);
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
        public PageLocation StartCorner
        {
            get => GetValue(StartCornerProperty);
            set => SetValue(StartCornerProperty, value);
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
        public bool IsSelected
        {
            get => GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        /// <summary>
        /// Margin grown onto the control: the draw inflation plus room for arrow
        /// heads poking past the stroke.
        /// </summary>
        public double Pad => CanvasLineGeometry.ArrowHeadLength(StrokeThickness)
                             + StrokeThickness + DrawInflation + HitSlop;

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            // Pad depends on thickness and both heads, so the negative margin must be reset or the
            // line and its heads would spill past the grown area.
            if (change.Property == StrokeThicknessProperty
                || change.Property == StartArrowHeadProperty
                || change.Property == EndArrowHeadProperty)
            {
                Margin = new(-Pad);
                InvalidateVisual();
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Negative sizes are clamped to 0, and Pad is added on both sides; for example width
            // 100 at thickness 2 gives 100 + 2 * (arrow length + 2 + 4 + 4).
            return new(Math.Max(LineWidth, 0) + 2 * Pad,
                       Math.Max(LineHeight, 0) + 2 * Pad);
        }

        // Rubber-band ends within the control, pads removed.
        private (LinePoint start, LinePoint end) Ends()
        {
            var (start, end) = CanvasLineGeometry.GetEnds(
                StartCorner, Math.Max(LineWidth, 0), Math.Max(LineHeight, 0));
            // Both points are shifted by Pad because the control's origin sits Pad up and left of
            // the line's box.
            return (new(start.X + Pad, start.Y + Pad), new(end.X + Pad, end.Y + Pad));
        }

        private static Point ToPoint(LinePoint point)
        {
            return new(point.X, point.Y);
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);

            var (start, end) = Ends();

            // Invisible hit area along the segment (transparent brush).
            var inflation = StrokeThickness / 2 + DrawInflation;
            // The band width is thickness + 8, for example 10 at thickness 2; round caps extend it
            // past both ends so the tips can be hit too.
            context.DrawLine(
                new Pen(Brushes.Transparent, 2 * inflation, null, PenLineCap.Round),
                ToPoint(start), ToPoint(end));

            // Zero or negative thickness skips the visible stroke and heads, while the hit band
            // and selection marks are still drawn.
            if (StrokeThickness > 0)
            {
                Draw(context,
                    CanvasLineGeometry.GetDrawing(start, end, StrokeThickness,
                        LineStyle, StartArrowHead, EndArrowHead),
                    StrokeThickness, StrokeColor);
            }

            if (IsSelected)
            {
                // The selection line uses a fixed 1-unit pen, independent of the user's stroke
                // thickness.
                context.DrawLine(SelectedPen, ToPoint(start), ToPoint(end));
                foreach (var end2 in new[] { start, end })
                    context.DrawEllipse(HandleFill, HandlePen, ToPoint(end2),
                        HandleRadius, HandleRadius);
            }
        }

        /// <summary>
        /// Render a drawing: the stroked segment (style dash pattern) plus any
        /// arrow heads. Public so other renderers share the exact rendering.
        /// </summary>
        public static void Draw(DrawingContext context, LineDrawing drawing,
            double strokeThickness, Color color)
        {
            var fill = new ImmutableSolidColorBrush(color);

            // A zero-length segment draws no line, but its heads are still drawn below.
            if (drawing.Start != drawing.End)
            {
                // Pen dash lengths are multiples of the pen thickness, so page lengths are divided
                // by it; a dash of 6 at thickness 2 becomes 3, which renders as 6.
                DashStyle dashStyle = drawing.Dashes.Count > 0
                    ? new(drawing.Dashes.Select(dash => dash / strokeThickness), 0)
                    : null;
                context.DrawLine(
                    new Pen(fill, strokeThickness, dashStyle),
                    ToPoint(drawing.Start), ToPoint(drawing.End));
            }

            DrawHeads(context, drawing.Heads, strokeThickness, color);
        }

        /// <summary>
        /// Render arrow heads: filled shapes or open (unfilled) strokes at the
        /// stroke color.
        /// </summary>
        public static void DrawHeads(DrawingContext context,
            IReadOnlyList<LineHeadShape> heads, double strokeThickness, Color color)
        {
            var fill = new ImmutableSolidColorBrush(color);

            foreach (var head in heads)
            {
                var geometry = HeadGeometry(head.Points, head.IsFilled);
                // Filled heads get only a brush; open heads get only a pen of the stroke
                // thickness, drawn as a polyline.
                if (head.IsFilled)
                {
                    context.DrawGeometry(fill, null, geometry);
                }
                else
                {
                    context.DrawGeometry(null, new Pen(fill, strokeThickness), geometry);
                }
            }
        }

        private static StreamGeometry HeadGeometry(IReadOnlyList<LinePoint> points, bool isClosed)
        {
            var geometry = new StreamGeometry();
            using var streamContext = geometry.Open();
            // The second argument of BeginFigure is the filled flag, so isClosed makes the figure
            // both filled and closed; points must hold at least one point.
            streamContext.BeginFigure(ToPoint(points[0]), isClosed);
            foreach (var point in points.Skip(1))
                streamContext.LineTo(ToPoint(point));
            streamContext.EndFigure(isClosed);
            return geometry;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);

            // While the left button is held, the cursor is not recomputed; the hover state from
            // before the press decides whether the cross drag cursor shows.
            bool isLeftPressed = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed;

            if (isLeftPressed)
            {
                if (_isOverEnd) Cursor = DragCursor;
                return;
            }

            // An end counts as hit when the squared distance is at most 25; a pointer 3 across and
            // 4 down from an end gives 9 + 16 = 25 and hits. Ends are only tested while selected.
            var point = e.GetPosition(this);
            var ends = Ends();

            // Over an end vertex of the selected line show the diagonal resize
            // cursor for that direction; otherwise the move cursor over the body.
            _isOverEnd = IsSelected && new[] { ends.start, ends.end }
                .Any(p => (p.X - point.X) * (p.X - point.X)
                        + (p.Y - point.Y) * (p.Y - point.Y) <= HandleHitRadius * HandleHitRadius);

            Cursor = _isOverEnd
                ? CursorOf(DiagonalCursorFor(ToPoint(ends.start), ToPoint(ends.end)))
                : _moveCursor ??= new(StandardCursorType.SizeAll);
        }

        /// <summary>
        /// Cursors are cached per standard cursor type.
        /// </summary>
        private static readonly Cursor[] AlongCursors;

        /// <summary>
        /// Cursor for travel along the given segment: the resize cursor
        /// following the screen direction of travel.
        /// </summary>
        public static Cursor AlongCursor(Point start, Point end)
        {
            return CursorOf(AlongCursorFor(start, end));
        }

        /// <summary>
        /// Cached cursor for a standard cursor type.
        /// </summary>
        private static Cursor CursorOf(StandardCursorType type)
        {
            // Creates the cursor on the first request for a type and returns the same object
            // afterwards.
            return AlongCursors[(int)type] ?? (AlongCursors[(int)type] = new(type));
        }

        /// <summary>
        /// Diagonal resize cursor matching the direction of the segment.
        /// </summary>
        public static StandardCursorType DiagonalCursorFor(Point start, Point end)
        {
            // A negative product means X and Y change in opposite directions; start (0,10) to end
            // (10,0) gives 10 * -10 = -100 and TopRightCorner. Horizontal or vertical segments
            // give 0 and TopLeftCorner.
            return (end.X - start.X) * (end.Y - start.Y) < 0
                ? StandardCursorType.TopRightCorner
                : StandardCursorType.TopLeftCorner;
        }

        /// <summary>
        /// Created on first use and shared by all lines.
        /// </summary>
        public static Cursor DragCursor => _endCursor ??= new(StandardCursorType.Cross);

        /// <summary>
        /// Resize cursor type for the segment's angle, snapped to 45 degree sectors.
        /// </summary>
        public static StandardCursorType AlongCursorFor(Point start, Point end)
        {
            // Screen Y grows downward, so a segment going right and down by 10 each gives 45
            // degrees.
            var angle = Math.Atan2(end.Y - start.Y, end.X - start.X) * 180 / Math.PI;
            // Folds the angle into [0, 180) so opposite directions match; C# keeps the sign of %,
            // so -90 becomes -90 + 180 = 90, and 180 becomes 0.
            angle = (angle % 180 + 180) % 180;

            // Each cursor covers a 45-degree sector centred on its direction; 45 maps to
            // TopLeftCorner and 135 (left and down) to TopRightCorner.
            if (angle < 22.5 || angle >= 157.5)
                return StandardCursorType.SizeWestEast;
            if (angle < 67.5)
                return StandardCursorType.TopLeftCorner;
            if (angle < 112.5)
                return StandardCursorType.SizeNorthSouth;
            return StandardCursorType.TopRightCorner;
        }
    }
}
