/*
 * Renders a lasso selection outline. Render passes the Outline rings and the clamped shape size to
 * FreeformGeometry.ToBox, shifts each point into a 5-pixel margin, and strokes the rings as closed
 * dashed figures. When editing, it then draws a handle on each point. A change to the size
 * properties triggers a new measure, while changes to the outline, dash offset, editing flag or
 * selection only trigger a repaint. The control ignores hit testing, so SelectedPoint must be set
 * by other code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using rallezo.Services.Editor;

namespace rallezo.Controls;

/// <summary>
/// Draws the dashed outline of a freeform lasso selection.
/// </summary>
public class CanvasLassoOutline : Avalonia.Controls.Control
{
    public static readonly StyledProperty<double> ShapeWidthProperty =
        AvaloniaProperty.Register<CanvasLassoOutline, double>(nameof(ShapeWidth));

    public static readonly StyledProperty<double> ShapeHeightProperty =
        AvaloniaProperty.Register<CanvasLassoOutline, double>(nameof(ShapeHeight));

    public static readonly StyledProperty<IReadOnlyList<IReadOnlyList<LinePoint>>> OutlineProperty =
        AvaloniaProperty.Register<CanvasLassoOutline, IReadOnlyList<IReadOnlyList<LinePoint>>>(
            nameof(Outline), Array.Empty<IReadOnlyList<LinePoint>>());

    public static readonly StyledProperty<double> DashOffsetProperty =
        AvaloniaProperty.Register<CanvasLassoOutline, double>(nameof(DashOffset));

    public static readonly StyledProperty<bool> IsEditingPointsProperty =
        AvaloniaProperty.Register<CanvasLassoOutline, bool>(nameof(IsEditingPoints));

    /// <summary>
    /// Index of the currently selected control point as (ring, point), or null when none selected.
    /// </summary>
    public static readonly StyledProperty<(int RingIndex, int PointIndex)?> SelectedPointProperty =
        AvaloniaProperty.Register<CanvasLassoOutline, (int RingIndex, int PointIndex)?>(nameof(SelectedPoint));

    /// <summary>
    /// Static brushes and pen shared by every instance, so drawing handles allocates no new
    /// brushes.
    /// </summary>
    private static readonly IBrush HandleFill = Brushes.White;
    private static readonly IBrush SelectedHandleFill = Brushes.Teal;
    private static readonly IPen HandlePen = new ImmutablePen(Brushes.Black.ToImmutable());

    public CanvasLassoOutline()
    {
        // The negative margin extends the control 5 units past its slot on every side. This pairs
        // with the +10 in MeasureOverride and the +5 shift in Render, leaving room for the stroke
        // and the radius-4 handles at the shape's edges.
        Margin = new Thickness(-5);
        IsHitTestVisible = false;
    }

    /// <summary>Gets or sets the shape width.</summary>
    public double ShapeWidth
    {
        get => GetValue(ShapeWidthProperty);
        set => SetValue(ShapeWidthProperty, value);
    }

    /// <summary>Gets or sets the shape height.</summary>
    public double ShapeHeight
    {
        get => GetValue(ShapeHeightProperty);
        set => SetValue(ShapeHeightProperty, value);
    }

    /// <summary>Normalized outline rings, scaled to the shape size when drawn.</summary>
    public IReadOnlyList<IReadOnlyList<LinePoint>> Outline
    {
        get => GetValue(OutlineProperty);
        set => SetValue(OutlineProperty, value);
    }

    /// <summary>Outline dash offset.</summary>
    public double DashOffset
    {
        get => GetValue(DashOffsetProperty);
        set => SetValue(DashOffsetProperty, value);
    }

    /// <summary>True while point handles are shown.</summary>
    public bool IsEditingPoints
    {
        get => GetValue(IsEditingPointsProperty);
        set => SetValue(IsEditingPointsProperty, value);
    }

    /// <summary>Index of the selected control point as (ring, point), or null.</summary>
    public (int RingIndex, int PointIndex)? SelectedPoint
    {
        get => GetValue(SelectedPointProperty);
        set => SetValue(SelectedPointProperty, value);
    }

    static CanvasLassoOutline()
    {
        AffectsRender<CanvasLassoOutline>(OutlineProperty, DashOffsetProperty, IsEditingPointsProperty, SelectedPointProperty);
        AffectsMeasure<CanvasLassoOutline>(ShapeWidthProperty, ShapeHeightProperty);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Negative sizes are clamped to zero before the margin is added; for example, a width of
        // 100 and a height of -3 measure as 110 by 10.
        return new Size(Math.Max(ShapeWidth, 0) + 10, Math.Max(ShapeHeight, 0) + 10);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var shapeWidth = Math.Max(ShapeWidth, 0);
        var shapeHeight = Math.Max(ShapeHeight, 0);
        // The +5 shift undoes the negative margin. Empty rings are removed so that ring[0] below
        // always exists, which means handle ring indices count only non-empty rings.
        var rings = FreeformGeometry.ToBox(Outline, shapeWidth, shapeHeight)
            .Select(ring => ring.Select(point => new Point(point.X + 5, point.Y + 5)).ToList())
            .Where(ring => ring.Count > 0)
            .ToList();

        // With no rings there is no outline to stroke and no handle to draw.
        if (rings.Count == 0)
        {
            return;
        }

        var streamGeometry = new StreamGeometry();
        using (var geometryContext = streamGeometry.Open())
        {
            foreach (var ring in rings)
            {
                // A figure begun with false is not filled, and EndFigure(true) closes each ring
                // back to its first point.
                geometryContext.BeginFigure(ring[0], false);
                foreach (var point in ring.Skip(1))
                {
                    geometryContext.LineTo(point, true);
                }

                geometryContext.EndFigure(true);
            }
        }

        // The dash pattern is 4 units drawn then 2 skipped, scaled by the 1-unit thickness.
        // Changing DashOffset slides the pattern along the path, which is what animates it.
        context.DrawGeometry(
            null,
            new Pen(Brushes.Black, 1, new DashStyle(new double[] { 4, 2 }, DashOffset)),
            streamGeometry);

        if (IsEditingPoints)
        {
            for (var ringIndex = 0; ringIndex < rings.Count; ringIndex++)
            {
                for (var pointIndex = 0; pointIndex < rings[ringIndex].Count; pointIndex++)
                {
                    // A handle is highlighted only when both indices match, so a null
                    // SelectedPoint leaves every handle white.
                    var isSelected = SelectedPoint is { } selected
                        && selected.RingIndex == ringIndex
                        && selected.PointIndex == pointIndex;
                    var fill = isSelected ? SelectedHandleFill : HandleFill;
                    // Each handle is a circle of radius 4 centred on its point.
                    context.DrawEllipse(fill, HandlePen, rings[ringIndex][pointIndex], 4, 4);
                }
            }
        }
    }
}
