/*
 * Builds the geometry of a line annotation that runs corner to corner across its box. GetEnds and
 * GetBox convert between a box with a start corner and a pair of ends, so a line can be kept as a
 * box and still be edited by its ends. Snap and DistanceToSegment serve dragging and hit-testing
 * against HitTolerance. GetDrawing turns the ends, width, style and head kinds into a shortened
 * stroke, a dash pattern from GetDashes and head polygons from GetHead, all sized from
 * ArrowHeadLength. Every member is static and keeps no state, so calls can come in any order.
 */
using rallezo.Domain.Entities;

namespace rallezo.Services.Editor;

/// <summary>Geometry for a corner-to-corner line annotation.</summary>
/// <remarks>
/// A line always runs between two opposite corners of its box. The corner it starts at decides
/// which diagonal of the box it follows. Any location that is not a corner is read as the top-left.
/// </remarks>
public static class CanvasLineGeometry
{
    /// <summary>How close a click can be to the line, in pixels, and still count as a hit.</summary>
    public const double HitTolerance = 4;

    /// <summary>The number of sides used to draw a dot arrowhead's circle.</summary>
    private const int DotSides = 24;

    /// <summary>Whether a location is one of the four corners a line can run between.</summary>
    public static bool IsCorner(PageLocation location) =>
        location is PageLocation.TopLeft or PageLocation.TopRight or
            PageLocation.BottomRight or PageLocation.BottomLeft;

    /// <summary>The corner diagonally opposite another.</summary>
    public static PageLocation OppositeCorner(PageLocation corner) => corner switch
    {
        PageLocation.TopLeft => PageLocation.BottomRight,
        PageLocation.TopRight => PageLocation.BottomLeft,
        PageLocation.BottomRight => PageLocation.TopLeft,
        PageLocation.BottomLeft => PageLocation.TopRight,
        _ => PageLocation.BottomRight
    };

    /// <summary>
    /// The two ends of a line that starts at the given corner of a box of the given size, measured
    /// from the box's top-left.
    /// </summary>
    /// <remarks>
    /// A start location that is not a corner is read as the top-left.
    /// </remarks>
    public static (LinePoint Start, LinePoint End) GetEnds(PageLocation startCorner, double width, double height)
    {
        // Falling back here keeps start and end opposite each other, because OppositeCorner also
        // sends a non-corner to BottomRight, which pairs with TopLeft.
        var corner = IsCorner(startCorner) ? startCorner : PageLocation.TopLeft;

        // For example, TopRight on a box 6 wide and 4 tall gives a start at (6, 0) and an end at
        // (0, 4).
        return (CornerPoint(corner, width, height), CornerPoint(OppositeCorner(corner), width, height));
    }

    /// <summary>Where a corner of a box of the given size lies, measured from its top-left.</summary>
    private static LinePoint CornerPoint(PageLocation corner, double width, double height) => corner switch
    {
        PageLocation.TopRight => new LinePoint(width, 0),
        PageLocation.BottomRight => new LinePoint(width, height),
        PageLocation.BottomLeft => new LinePoint(0, height),
        _ => new LinePoint(0, 0)
    };

    /// <summary>The box a line between two ends occupies, measured from its top-left.</summary>
    /// <remarks>
    /// The ends need not come in order. The corner the start stands in is worked out from how the
    /// ends compare; where they share an X or a Y, the start is taken to lie at the left or the top.
    /// </remarks>
    public static (double X, double Y, double Width, double Height, PageLocation StartCorner) GetBox(
        LinePoint start, LinePoint end)
    {
        // Worked example: start (10, 2) and end (4, 8) compare as (false, true), so the start
        // stands in the top-right. The box is at (4, 2), 6 by 6, and GetEnds(TopRight, 6, 6)
        // shifted by (4, 2) gives the same two ends back.
        var startCorner = (start.X <= end.X, start.Y <= end.Y) switch
        {
            (true, true) => PageLocation.TopLeft,
            (true, false) => PageLocation.BottomLeft,
            (false, true) => PageLocation.TopRight,
            (false, false) => PageLocation.BottomRight
        };

        // Width and height are never negative, whichever way round the ends came.
        return (Math.Min(start.X, end.X), Math.Min(start.Y, end.Y),
            Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y), startCorner);
    }

    /// <summary>
    /// The moving end moved onto a horizontal, a vertical or a diagonal through the fixed one.
    /// </summary>
    /// <remarks>
    /// The nearest of the eight directions from the fixed end to the pointer wins.
    /// </remarks>
    public static LinePoint Snap(LinePoint fixedEnd, LinePoint movingEnd)
    {
        var dx = movingEnd.X - fixedEnd.X;
        var dy = movingEnd.Y - fixedEnd.Y;

        // With the pointer on the fixed end there is no direction to snap to, so the end is left
        // where it is.
        if (dx == 0 && dy == 0)
        {
            return movingEnd;
        }

        // Divides the angle into eighths of a turn and rounds, giving a value from -4 to 4. An
        // offset of (10, 3) is about 0.37 eighths, which rounds to 0, and (10, 8) is about 0.86,
        // which rounds to 1.
        var direction = (int)Math.Round(Math.Atan2(dy, dx) / (Math.PI / 4));

        // The double modulo folds negatives into 0 to 3, so 4 and -4 land on 0 and -2 on 2. Even
        // values are the axes and odd ones the diagonals.
        switch (((direction % 4) + 4) % 4)
        {
            case 0:
                // Horizontal: keeps the pointer's X and the fixed end's Y, which also covers a
                // pointer to the left.
                return new LinePoint(movingEnd.X, fixedEnd.Y);
            case 2:
                // Vertical: keeps the fixed end's X and the pointer's Y, above or below.
                return new LinePoint(fixedEnd.X, movingEnd.Y);
            default:
                // The magnitude is unsigned, so the signs of the offsets decide which diagonal
                // through the fixed end the snapped end lies on.
                var magnitude = (Math.Abs(dx) + Math.Abs(dy)) / 2;

                // An offset of (10, 8) gives a magnitude of 9, so the snapped end lies 9 along and
                // 9 down from the fixed end.
                return new LinePoint(
                    fixedEnd.X + (Math.Sign(dx) * magnitude),
                    fixedEnd.Y + (Math.Sign(dy) * magnitude));
        }
    }

    /// <summary>How far a point is from the straight line running between two ends.</summary>
    public static double DistanceToSegment(LinePoint point, LinePoint start, LinePoint end)
    {
        var lineX = end.X - start.X;
        var lineY = end.Y - start.Y;
        var lengthSquared = (lineX * lineX) + (lineY * lineY);

        // A line with no length has nowhere to measure from but its start.
        var t = lengthSquared == 0 ? 0 : Math.Clamp(((point.X - start.X) * lineX + ((point.Y - start.Y) * lineY)) / lengthSquared, 0, 1);

        // t is the fraction along the line at which the point projects, clamped so that a point
        // past either end is measured to that end. For the line from (0, 0) to (10, 0) and the
        // point (15, 3), t is 1.5 clamped to 1, and the distance is √34, about 5.83.
        var nearestX = start.X + (t * lineX);
        var nearestY = start.Y + (t * lineY);

        return Math.Sqrt(((point.X - nearestX) * (point.X - nearestX)) + ((point.Y - nearestY) * (point.Y - nearestY)));
    }

    /// <summary>
    /// The repeating dash pattern a line is drawn with, as lengths of dashes and the gaps between
    /// them, in pixels.
    /// </summary>
    /// <remarks>
    /// Scaled to the line's width, so a thicker line is broken up as proportionately as a
    /// thinner one.
    /// </remarks>
    public static IReadOnlyList<double> GetDashes(LineStyle lineStyle, double strokeWidth)
    {
        // The floor of 0.5 stops the pattern shrinking to nothing for a zero or negative width. A
        // width of 2 gives dashes of 8 with gaps of 6, and dots of 2 with gaps of 2.
        var unit = Math.Max(strokeWidth, 0.5);

        return lineStyle switch
        {
            LineStyle.Dashed => new[] { 4 * unit, 3 * unit },
            LineStyle.Dotted => new[] { unit, unit },
            // An empty pattern is a solid line.
            _ => Array.Empty<double>()
        };
    }

    /// <summary>The length of an arrowhead along the line, for a line of the given width.</summary>
    public static double ArrowHeadLength(double strokeWidth) => 6 + (3 * Math.Max(strokeWidth, 0.5));

    /// <summary>
    /// Where a line's drawn part lies between two ends, and the head shapes to draw at either end.
    /// </summary>
    /// <remarks>
    /// An end with an arrow is set in along the line by most of the arrow's length, so the stroke
    /// stops inside the arrow rather than running through to its tip.
    /// </remarks>
    public static LineDrawing GetDrawing(
        LinePoint start,
        LinePoint end,
        double strokeWidth,
        LineStyle lineStyle,
        ArrowHead startArrowHead,
        ArrowHead endArrowHead)
    {
        var diffX = end.X - start.X;
        var diffY = end.Y - start.Y;
        var length = Math.Sqrt((diffX * diffX) + (diffY * diffY));

        // Unit vector along the line. A degenerate line has no direction to speak of, so it is
        // taken to run along the x axis.
        double ux, uy;

        if (length != 0)
        {
            ux = diffX / length;
            uy = diffY / length;
        }
        else
        {
            ux = 1;
            uy = 0;
        }

        // Heads are listed start first, then end; a head kind for which GetHead returns null adds
        // nothing.
        var heads = new List<LineHeadShape>();

        // The start's heading is reversed so its head points outward, away from the line, just as
        // the end's does.
        var startHead = GetHead(start, -ux, -uy, strokeWidth, startArrowHead);
        var endHead = GetHead(end, ux, uy, strokeWidth, endArrowHead);

        if (startHead is not null)
        {
            heads.Add(startHead);
        }

        if (endHead is not null)
        {
            heads.Add(endHead);
        }

        // Only the Arrow kind pulls its end in; the other heads leave the stroke running to the
        // tip. At a width of 2 the arrow is 12 long and the inset is 9.6.
        var startInset = startArrowHead == ArrowHead.ArrowHeadTriangle ? ArrowHeadLength(strokeWidth) * 0.8 : 0;
        var endInset = endArrowHead == ArrowHead.ArrowHeadTriangle ? ArrowHeadLength(strokeWidth) * 0.8 : 0;

        // On a line too short for both insets, they are scaled down so the ends do not cross.
        if (startInset + endInset > length)
        {
            var scale = startInset + endInset == 0 ? 0 : length / (startInset + endInset);

            startInset *= scale;
            endInset *= scale;
        }

        return new LineDrawing(
            new LinePoint((start.X + (ux * startInset)), (start.Y + (uy * startInset))),
            new LinePoint((end.X - (ux * endInset)), (end.Y - (uy * endInset))),
            GetDashes(lineStyle, strokeWidth),
            heads);
    }

    /// <summary>
    /// The head at a tip that a line heads towards along the given unit vector: a filled arrow, an
    /// open arrow, a bar across the tip or a dot around it.
    /// </summary>
    /// <remarks>
    /// Returns null for no head at all.
    /// </remarks>
    public static LineHeadShape? GetHead(
        LinePoint tip, double ux, double uy, double strokeWidth, ArrowHead arrowHead)
    {
        // A width of 2 gives a head 12 long and a half-width of 4.8 on either side of the line.
        var length = ArrowHeadLength(strokeWidth);
        var width = length * 0.4;

        // The perpendicular of the heading: the unit vector turned a quarter turn.
        var perpendicularX = -uy;
        var perpendicularY = ux;

        // back lies one head length behind the tip, on the line's side, and is the base the arrow
        // shapes spread from.
        var back = new LinePoint((tip.X - (ux * length)), (tip.Y - (uy * length)));

        switch (arrowHead)
        {
            case ArrowHead.ArrowHeadTriangle:
                // A filled triangle made of the tip and two base corners, one on either side of
                // back.
                return new LineHeadShape(
                    new[]
                    {
                        tip,
                        new LinePoint((back.X + (perpendicularX * width)), (back.Y + (perpendicularY * width))),
                        new LinePoint((back.X - (perpendicularX * width)), (back.Y - (perpendicularY * width)))
                    },
                    IsFilled: true);

            case ArrowHead.ArrowHeadOpen:
                // An open V, drawn from one base corner through the tip to the other, and not
                // filled.
                return new LineHeadShape(
                    new[]
                    {
                        new LinePoint((back.X + (perpendicularX * width)), (back.Y + (perpendicularY * width))),
                        tip,
                        new LinePoint((back.X - (perpendicularX * width)), (back.Y - (perpendicularY * width)))
                    },
                    IsFilled: false);

            case ArrowHead.ArrowHeadBar:
                // A two-point segment straight across the tip itself, as wide as an arrow's base.
                return new LineHeadShape(
                    new[]
                    {
                        new LinePoint((tip.X + (perpendicularX * width)), (tip.Y + (perpendicularY * width))),
                        new LinePoint((tip.X - (perpendicularX * width)), (tip.Y - (perpendicularY * width)))
                    },
                    IsFilled: false);

            case ArrowHead.ArrowHeadDot:
                // A dot is a filled circle centred on the tip, drawn as a polygon.
                var radius = length * 0.3;
                // At a width of 2 the radius is 3.6. DotSides points are spaced evenly around the
                // tip, starting on its positive X side.
                var points = new LinePoint[DotSides];

                for (var index = 0; index < DotSides; index++)
                {
                    var angle = 2 * Math.PI * index / DotSides;

                    points[index] = new LinePoint(tip.X + (radius * Math.Cos(angle)), tip.Y + (radius * Math.Sin(angle)));
                }

                return new LineHeadShape(points, IsFilled: true);

            default:
                // Any other head kind, including none, draws nothing and also leaves its end
                // uninset in GetDrawing.
                return null;
        }
    }
}
