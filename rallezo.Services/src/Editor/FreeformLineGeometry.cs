/*
 * Turns a dragged freehand path into a box plus points stored relative to that box, edits those
 * points, and works out what the stroke is painted with. FromDrawing runs Simplify and then
 * FromPage, which passes the points to FreeformGeometry and keeps only its first path. ToBox
 * scales the stored points back up by the box size for editing. NearestPoint and NearestSegment
 * find what the pointer is on, and their indices feed WithPointMoved, WithPointInserted and
 * WithPointRemoved, which return new lists. GetDrawing smooths the path, aims the heads, trims the
 * stroke under line heads, and paths are saved and read through PathJsonConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace rallezo.Services.Editor;

/// <summary>
/// Geometry for freehand lines. A dragged path is stored inside the unit's bounding box, the way
/// a shape is, so that it follows the unit when it is moved or resized. The points travel with the
/// content item as JSON.
/// </summary>
public static class FreeformLineGeometry
{
    /// <summary>How close, in pixels, the pointer has to be to a line to grab it.</summary>
    public const double HitTolerance = 4;

    /// <summary>A path needs at least this many points to be a line at all.</summary>
    public const int MinimumPoints = 2;

    /// <summary>How short, in pixels, a dragged path may be before it counts as a click instead.</summary>
    public const double MinimumLength = 2;

    /// <summary>The path points are stored rounded to this many places.</summary>
    private const int Decimals = 5;
    /// <summary>
    /// Serialize and Deserialize share these options so both go through PathJsonConverter, which
    /// handles the whole list rather than single points.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new PathJsonConverter() }
    };

    /// <summary>Gets bounds-space path points in canvas pixels, for editing a selected unit.</summary>
    public static IReadOnlyList<LinePoint> ToBox(this IReadOnlyList<LinePoint> path, double width, double height)
    {
        // Each stored coordinate is multiplied by the box size, so a stored (0.5, 0.25) in a 200
        // by 80 box comes out at (100, 20); the result is a new list.
        return path.Select(point => new LinePoint(point.X * width, point.Y * height)).ToList();
    }

    /// <summary>
    /// Where the unit's box has to move and resize to so the finished line exactly covers the given
    /// points, together with the path inside that box.
    /// </summary>
    public static (double X, double Y, double Width, double Height, IReadOnlyList<LinePoint> Path) FromPage(
        IReadOnlyList<LinePoint> points)
    {
        var page = FreeformGeometry.FromPage([points]);
        // Only the first path of the freeform result is used, since a single list went in; when
        // none comes back the path is empty, but the box values are still passed on.
        var path = page.Rings is [var onlyPath, ..] ? onlyPath : Array.Empty<LinePoint>();
        return (page.Left, page.Top, page.Width, page.Height, path);
    }

    /// <summary>
    /// The bounding box and its points for a dragged line, simplified,
    /// or <see langword="null"/> when nothing was dragged far enough to keep.
    /// </summary>
    public static (double X, double Y, double Width, double Height, IReadOnlyList<LinePoint> Path)? FromDrawing(
        IReadOnlyList<LinePoint> path, double tolerance = 0.5)
    {
        // Simplifying first means the point count and length tests below see the points that will
        // actually be stored.
        var points = Simplify(path, tolerance);
        if (points.Count < MinimumPoints)
        {
            return null;
        }

        var strip = FromPage(points);
        // The longer side is measured, so a purely horizontal or vertical stroke with zero height
        // or width still counts: a 1.5 by 0 box is dropped as a click, a 3 by 0 box is kept.
        return Math.Max(strip.Width, strip.Height) < MinimumLength ? null : strip;
    }

    /// <summary>
    /// Drops repeated points, then removes the points that lie within the tolerance of the line
    /// through the points around them, by Ramer-Douglas-Peucker. The points that are kept are not moved.
    /// </summary>
    public static IReadOnlyList<LinePoint> Simplify(IReadOnlyList<LinePoint> points, double tolerance)
    {
        var kept = new List<LinePoint>();
        foreach (var point in points)
        {
            // Only consecutive duplicates are dropped; a point the path comes back to later is
            // kept.
            if (kept.Count == 0 || kept[^1] != point)
            {
                kept.Add(point);
            }
        }

        // With two points or fewer there is nothing between the ends to remove, so the
        // deduplicated list is returned as it is.
        if (kept.Count <= MinimumPoints)
        {
            return kept;
        }

        var keep = new bool[kept.Count];
        keep[0] = keep[^1] = true;
        // An explicit stack of index ranges takes the place of recursion, so a long dragged path
        // cannot exhaust the call stack; every range keeps both of its ends.
        var ranges = new Stack<(int First, int Last)>();
        ranges.Push((0, kept.Count - 1));
        while (ranges.Count > 0)
        {
            var (first, last) = ranges.Pop();
            var deepest = -1;
            // Starting at the tolerance means a point only counts when it lies strictly farther
            // than the tolerance from the chord; one exactly at the tolerance is dropped.
            var farthest = tolerance;
            for (var i = first + 1; i < last; i++)
            {
                var distance = CanvasLineGeometry.DistanceToSegment(kept[i], kept[first], kept[last]);
                if (distance > farthest)
                {
                    deepest = i;
                    farthest = distance;
                }
            }

            // Inner indices start at first + 1, which is at least 1, so deepest stays at -1 only
            // when no point in the range was beyond the tolerance; the range then collapses to its
            // two ends.
            if (deepest <= 0)
            {
                continue;
            }

            keep[deepest] = true;
            // Both halves share the kept point as an end, so the points on either side are
            // measured against chords that run through it.
            ranges.Push((first, deepest));
            ranges.Push((deepest, last));
        }

        return kept.Where((_, i) => keep[i]).ToList();
    }

    /// <summary>How far, in pixels, a point is from a line.</summary>
    public static double DistanceToLine(IReadOnlyList<LinePoint> path, LinePoint point)
    {
        // A single point is measured to directly; an empty path skips the loop and returns
        // positive infinity, so it is never within any hit tolerance.
        if (path.Count == 1)
        {
            return Distance(path[0], point);
        }

        var nearest = double.PositiveInfinity;
        for (var i = 0; i + 1 < path.Count; i++)
        {
            nearest = Math.Min(nearest, CanvasLineGeometry.DistanceToSegment(point, path[i], path[i + 1]));
        }

        return nearest;
    }

    /// <summary>Gets the index of the point nearest when it is within reach, in pixels.</summary>
    public static int? NearestPoint(IReadOnlyList<LinePoint> path, LinePoint point, double reach)
    {
        int? nearest = null;
        // The search starts at the reach, so nothing farther away is returned; because the test is
        // <=, the later of two equally close points wins.
        var closest = reach;
        for (var i = 0; i < path.Count; i++)
        {
            var distance = Distance(path[i], point);
            if (distance <= closest)
            {
                nearest = i;
                closest = distance;
            }
        }

        return nearest;
    }

    /// <summary>Gets the segment (the index of its first point) nearest the point, with the nearest point on it.</summary>
    public static (int Segment, LinePoint Point)? NearestSegment(
        IReadOnlyList<LinePoint> path, LinePoint point, double reach)
    {
        (int Segment, LinePoint Point)? nearest = null;
        var closest = reach;
        // Each segment is measured to its own closest point rather than to its ends, so the point
        // returned is where a new point can be inserted, and the segment index is the after
        // argument WithPointInserted takes.
        for (var i = 0; i + 1 < path.Count; i++)
        {
            var onLine = NearestOnSegment(point, path[i], path[i + 1]);
            var distance = Distance(onLine, point);
            if (distance <= closest)
            {
                nearest = (i, onLine);
                closest = distance;
            }
        }

        return nearest;
    }

    public static IReadOnlyList<LinePoint> WithPointMoved(IReadOnlyList<LinePoint> path, int index, LinePoint to)
    {
        // An index outside the path matches no point, so the result is an unchanged copy.
        return path.Select((point, i) => i == index ? to : point).ToList();
    }

    public static IReadOnlyList<LinePoint> WithPointInserted(
        IReadOnlyList<LinePoint> path, int after, LinePoint point)
    {
        var points = new List<LinePoint>();
        // The new point goes right after index after, between the two ends of that segment: after
        // = 1 on a three-point path gives p0, p1, new, p2.
        points.AddRange(path.Take(after + 1));
        points.Add(point);
        points.AddRange(path.Skip(after + 1));
        return points;
    }

    /// <summary>Gets the path with a point removed, or <see langword="null"/> when that would end the line.</summary>
    public static IReadOnlyList<LinePoint>? WithPointRemoved(IReadOnlyList<LinePoint> path, int index)
    {
        // A path already at MinimumPoints is refused, so removing points can never leave fewer
        // than two.
        if (index < 0 || index >= path.Count || path.Count <= MinimumPoints)
        {
            return null;
        }

        return path.Where((_, i) => i != index).ToList();
    }

    /// <summary>
    /// Everything the stroke is painted with for one path: the smoothed points, the dashes for the
    /// line style, and the heads at each end, turned along the direction the line leaves that end.
    /// </summary>
    public static FreeformLineDrawing GetDrawing(
        this IReadOnlyList<LinePoint> path, double strokeWidth,
        rallezo.Domain.Entities.LineStyle lineStyle,
        rallezo.Domain.Entities.ArrowHead startArrowHead,
        rallezo.Domain.Entities.ArrowHead endArrowHead)
    {
        // Heads and cuts are worked out from the smoothed points, so they line up with the curve
        // that is drawn rather than with the stored points.
        var points = FreeformCurve.Smooth(path, false);
        var dashes = CanvasLineGeometry.GetDashes(lineStyle, strokeWidth);
        // With too few points there is no direction, so the dashes are returned but no heads are
        // placed.
        if (points.Count < MinimumPoints)
        {
            return new FreeformLineDrawing(points.ToList(), dashes, []);
        }

        // When every other point sits on the end point, the start head falls back to pointing left
        // and the end head to pointing right.
        var (startDirectionX, startDirectionY) = Outwards(points[0], points.Skip(1))
            ?? (-1, 0);
        var (endDirectionX, endDirectionY) = Outwards(points[^1], points.Reverse().Skip(1))
            ?? (1, 0);

        var heads = new List<LineHeadShape>();
        var startHead = CanvasLineGeometry.GetHead(
            points[0], startDirectionX, startDirectionY, strokeWidth, startArrowHead);
        if (startHead is not null)
        {
            heads.Add(startHead);
        }

        var endHead = CanvasLineGeometry.GetHead(
            points[^1], endDirectionX, endDirectionY, strokeWidth, endArrowHead);
        if (endHead is not null)
        {
            heads.Add(endHead);
        }

        // The stroke stops short of each end that carries this head, so it ends under the head.
        // When the line is too short for both cuts, they are scaled down together.
        var length = Enumerable.Range(0, points.Count - 1).Sum(i => Distance(points[i], points[i + 1]));
        // Only the Line head shortens the stroke, by 0.8 of the head length; other heads leave the
        // stroke at full length.
        var startCut = startArrowHead == rallezo.Domain.Entities.ArrowHead.ArrowHeadTriangle
            ? CanvasLineGeometry.ArrowHeadLength(strokeWidth) * 0.8
            : 0;
        var endCut = endArrowHead == rallezo.Domain.Entities.ArrowHead.ArrowHeadTriangle
            ? CanvasLineGeometry.ArrowHeadLength(strokeWidth) * 0.8
            : 0;
        if (startCut + endCut > length)
        {
            var scale = startCut + endCut == 0 ? 0 : length / (startCut + endCut);
            startCut *= scale;
            endCut *= scale;
        }

        // Shortened only trims the front, so the list is reversed to trim the end and then
        // reversed back to keep the original direction.
        var stroked = Shortened(points, startCut);
        stroked.Reverse();
        stroked = Shortened(stroked, endCut);
        stroked.Reverse();

        return new FreeformLineDrawing(stroked, dashes, heads);
    }

    /// <summary>
    /// The unit direction pointing out of the line at its end point, away from the first point
    /// along it that does not lie on the end point. Nothing when every point lies on it.
    /// </summary>
    private static (double X, double Y)? Outwards(LinePoint end, IEnumerable<LinePoint> along)
    {
        foreach (var point in along)
        {
            var distance = Distance(end, point);
            if (distance > 0)
            {
                // The direction runs from the neighbour to the end and is divided by their
                // distance to make it unit length: end (10, 0) with neighbour (6, 3) lies 5 away
                // and gives (0.8, -0.6).
                return ((end.X - point.X) / distance, (end.Y - point.Y) / distance);
            }
        }

        return null;
    }

    /// <summary>Cuts the front of the path off in pixel units, by walking along the segments.</summary>
    private static List<LinePoint> Shortened(IReadOnlyList<LinePoint> points, double cut)
    {
        var result = points.ToList();
        // Segments no longer than what is left of the cut are dropped and the cut is reduced by
        // their length; the first longer segment has its start moved along it by the rest. The
        // loop stops below two points, so a cut covering the whole line leaves the last point.
        while (cut > 0 && result.Count >= 2)
        {
            var length = Distance(result[0], result[1]);
            if (length > cut)
            {
                var ratio = cut / length;
                result[0] = new LinePoint(
                    result[0].X + ratio * (result[1].X - result[0].X),
                    result[0].Y + ratio * (result[1].Y - result[0].Y));
                break;
            }

            cut -= length;
            result.RemoveAt(0);
        }

        return result;
    }

    public static string Serialize(IReadOnlyList<LinePoint> path) => JsonSerializer.Serialize(path, JsonOptions);

    public static IReadOnlyList<LinePoint> Deserialize(string? json)
    {
        // A null, empty or whitespace string, and a JSON null, all read as an empty path.
        return !string.IsNullOrWhiteSpace(json)
            ? JsonSerializer.Deserialize<IReadOnlyList<LinePoint>>(json, JsonOptions) ?? Array.Empty<LinePoint>()
            : Array.Empty<LinePoint>();
    }

    private static double Distance(LinePoint a, LinePoint b)
    {
        return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }

    private static LinePoint NearestOnSegment(LinePoint point, LinePoint start, LinePoint end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var lengthSquared = dx * dx + dy * dy;
        // t is the point's projection onto the segment as a fraction of its length, clamped to the
        // ends, and a zero-length segment gives its start: for (0, 0) to (10, 0), point (4, 3)
        // gives t = 0.4 and (4, 0), while (-5, 2) clamps to (0, 0).
        var t = lengthSquared == 0
            ? 0
            : Math.Clamp(((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared, 0, 1);
        return new LinePoint(start.X + t * dx, start.Y + t * dy);
    }

    /// <summary>
    /// Writes each point as a two-element array with its numbers rounded to a few places, so
    /// the unit's serialized content stays short.
    /// </summary>
    public sealed class PathJsonConverter : JsonConverter<IReadOnlyList<LinePoint>>
    {
        public override IReadOnlyList<LinePoint> Read(
            ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var pairs = JsonSerializer.Deserialize<double[][]>(ref reader) ?? Array.Empty<double[]>();
            // Pairs with fewer than two numbers are skipped, and numbers past the second are
            // ignored.
            return pairs.Where(pair => pair.Length >= 2).Select(pair => new LinePoint(pair[0], pair[1])).ToList();
        }

        public override void Write(
            Utf8JsonWriter writer, IReadOnlyList<LinePoint> value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            foreach (var point in value)
            {
                writer.WriteStartArray();
                // The rounded text is written raw so the short form is kept, with input validation
                // still on.
                writer.WriteRawValue(Format(point.X), skipInputValidation: false);
                writer.WriteRawValue(Format(point.Y), skipInputValidation: false);
                writer.WriteEndArray();
            }

            writer.WriteEndArray();
        }

        private static string Format(double value)
        {
            // Rounds to Decimals places, away from zero at a midpoint, and the format drops
            // trailing zeros: 1.234567 is written 1.23457 and 2.0 is written 2. Invariant culture
            // keeps a dot as the decimal separator.
            return Math.Round(value, Decimals, MidpointRounding.AwayFromZero)
                .ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
