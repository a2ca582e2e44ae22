/*
 * Turns a drawn path into an outline stored as a bounding box plus rings in 0..1 fractions of that
 * box. FromDrawing simplifies the path and FromPage measures and normalizes it. ToBox scales the
 * rings back to a size. The hit tests work in whatever coordinate space the caller passes. Edits
 * always return new lists and never modify their input, and the Start index from NearestEdge feeds
 * WithPointInserted. Serialize and Deserialize round-trip rings through the nested-array
 * converter, and the only shared state is the read-only options.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace rallezo.Services.Editor;

/// <summary>
/// Pure geometry for freeform outlines. Rings are stored relative to their bounding box.
/// Helpers simplify drawn paths, test hits and edit single points.
/// </summary>
public static class FreeformGeometry
{
    public const double HitTolerance = 4.0;
    /// <summary>
    /// Default tolerance for FromDrawing; a point no farther than this from a simplified edge is
    /// dropped.
    /// </summary>
    public const double SimplifyTolerance = 0.5;
    /// <summary>
    /// Floor on ring size enforced by WithPointRemoved.
    /// </summary>
    public const int MinimumPoints = 3;
    /// <summary>
    /// FromDrawing rejects an outline whose box is narrower or shorter than this, in the drawn
    /// path's units.
    /// </summary>
    public const double MinimumSize = 2.0;
    public const double PointHandleRadius = 4.0;
    private const int Decimals = 5;
    /// <summary>
    /// Routes the ring type through OutlineJsonConverter for both Serialize and Deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new OutlineJsonConverter() },
    };

    /// <summary>
    /// Scales unit-box rings to the given size without adding any offset; e.g. (0.5, 0.25) in a 200
    /// by 80 box becomes (100, 20).
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<LinePoint>> ToBox(
        this IReadOnlyList<IReadOnlyList<LinePoint>> outline, double width, double height) =>
        outline.Select(ring => (IReadOnlyList<LinePoint>)ring
            .Select(point => new LinePoint(point.X * width, point.Y * height)).ToList()).ToList();

    /// <summary>
    /// One bounding box covers all rings, and each point becomes a fraction of it; e.g.
    /// (10,5),(30,5),(20,25) give left 10, top 5, width 20, height 20 and rings
    /// (0,0),(1,0),(0.5,1). A zero width or height maps that coordinate to 0 instead of dividing by
    /// zero.
    /// </summary>
    public static (double Left, double Top, double Width, double Height, IReadOnlyList<IReadOnlyList<LinePoint>> Rings) FromPage(
        IReadOnlyList<IReadOnlyList<LinePoint>> rings)
    {
        var all = rings.SelectMany(ring => ring).ToList();
        // With no points at all, the result is an empty box and no rings, even when the input held
        // empty rings.
        if (all.Count == 0) return (0, 0, 0, 0, []);
        var left = all.Min(point => point.X);
        var top = all.Min(point => point.Y);
        var width = all.Max(point => point.X) - left;
        var height = all.Max(point => point.Y) - top;
        var relative = rings.Select(ring => (IReadOnlyList<LinePoint>)ring.Select(point => new LinePoint(
            width > 0 ? (point.X - left) / width : 0,
            height > 0 ? (point.Y - top) / height : 0)).ToList()).ToList();
        return (left, top, width, height, relative);
    }

    public static (double Left, double Top, double Width, double Height, IReadOnlyList<IReadOnlyList<LinePoint>> Rings)? FromDrawing(
        IReadOnlyList<LinePoint> path, double tolerance = SimplifyTolerance)
    {
        var points = Simplify(path, tolerance);
        // Fewer than three distinct points cannot enclose an area.
        if (points.Count < 3) return null;
        var placed = FromPage([points]);
        // Both sides must reach MinimumSize, so a nearly straight stroke is discarded.
        return placed.Width < MinimumSize || placed.Height < MinimumSize ? null : placed;
    }

    public static IReadOnlyList<LinePoint> Simplify(IReadOnlyList<LinePoint> points, double tolerance)
    {
        // Removes consecutive duplicates, then removes trailing points equal to the start, because
        // the ring closes on its own.
        var deduplicated = new List<LinePoint>();
        foreach (var point in points)
            if (deduplicated.Count == 0 || deduplicated[^1] != point) deduplicated.Add(point);
        while (deduplicated.Count > 1 && deduplicated[^1] == deduplicated[0]) deduplicated.RemoveAt(deduplicated.Count - 1);
        if (deduplicated.Count < 3) return deduplicated;

        // The point farthest from the start becomes a second fixed anchor, which splits the closed
        // ring into two open chains with distinct endpoints.
        var farthest = 1;
        for (var i = 2; i < deduplicated.Count; i++)
            if (Distance(deduplicated[i], deduplicated[0]) > Distance(deduplicated[farthest], deduplicated[0]))
                farthest = i;

        var keep = new bool[deduplicated.Count];
        keep[0] = keep[farthest] = true;
        MarkKept(deduplicated, 0, farthest, tolerance, keep);
        // The second chain runs from the anchor back to the start, which a copy of the first point
        // appended at index Count supplies.
        MarkKept([.. deduplicated, deduplicated[0]], farthest, deduplicated.Count, tolerance, keep);
        return deduplicated.Where((_, i) => keep[i]).ToList();
    }

    /// <summary>
    /// Ramer–Douglas–Peucker with an explicit stack instead of recursion. Each range keeps its
    /// farthest interior point if it lies strictly beyond tolerance, then both halves are examined;
    /// the range endpoints must already be marked by the caller.
    /// </summary>
    private static void MarkKept(
        IReadOnlyList<LinePoint> points, int first, int last, double tolerance, bool[] keep)
    {
        var ranges = new Stack<(int First, int Last)>();
        ranges.Push((first, last));
        while (ranges.Count > 0)
        {
            var (start, end) = ranges.Pop();
            var farthest = -1;
            // Only a point farther than tolerance can win; e.g. with tolerance 0.5 and chord
            // (0,0)-(10,0), (5,0.4) is dropped and (5,1) is kept.
            var best = tolerance;
            for (var i = start + 1; i < end; i++)
            {
                var distance = CanvasLineGeometry.DistanceToSegment(
                    points[i], points[start], points[end]);
                if (distance <= best) continue;
                farthest = i;
                best = distance;
            }
            // -1 means no interior point exceeded tolerance, so the range reduces to its
            // endpoints.
            if (farthest <= 0) continue;
            keep[farthest % keep.Length] = true;
            ranges.Push((start, farthest));
            ranges.Push((farthest, end));
        }
    }

    /// <summary>
    /// Even-odd ray casting over all rings together: each edge crossing a rightward ray from the
    /// point flips the result, so a ring inside another acts as a hole. The straddle test also
    /// guarantees b.Y - a.Y is nonzero in the division.
    /// </summary>
    public static bool Contains(IReadOnlyList<IReadOnlyList<LinePoint>> rings, LinePoint point)
    {
        var inside = false;
        foreach (var ring in rings)
            for (int i = 0, previous = ring.Count - 1; i < ring.Count; previous = i++)
            {
                LinePoint a = ring[i], b = ring[previous];
                if ((a.Y > point.Y) != (b.Y > point.Y)
                    && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
        return inside;
    }

    /// <summary>
    /// Includes each closing edge from the last point to the first; with no edges the result stays
    /// positive infinity.
    /// </summary>
    public static double DistanceToOutline(
        IReadOnlyList<IReadOnlyList<LinePoint>> rings, LinePoint point)
    {
        var result = double.PositiveInfinity;
        foreach (var ring in rings)
            for (int i = 0, previous = ring.Count - 1; i < ring.Count; previous = i++)
                result = Math.Min(result, CanvasLineGeometry.DistanceToSegment(point, ring[previous], ring[i]));
        return result;
    }

    /// <summary>
    /// Returns null when no vertex is within reach. The test uses &lt;=, so reach itself counts and
    /// a tie goes to the later vertex.
    /// </summary>
    public static (int Ring, int Index)? NearestPoint(
        IReadOnlyList<IReadOnlyList<LinePoint>> rings, LinePoint point, double reach)
    {
        (int, int)? result = null;
        var nearest = reach;
        for (var ringIndex = 0; ringIndex < rings.Count; ringIndex++)
            for (var pointIndex = 0; pointIndex < rings[ringIndex].Count; pointIndex++)
            {
                var distance = Distance(rings[ringIndex][pointIndex], point);
                if (distance > nearest) continue;
                result = (ringIndex, pointIndex);
                nearest = distance;
            }
        return result;
    }

    /// <summary>
    /// Projects onto each edge from ring[i] to the next point, wrapping to the first. Start is that
    /// edge's first index, which matches the after argument of WithPointInserted.
    /// </summary>
    public static (int Ring, int Start, LinePoint Point)? NearestEdge(
        IReadOnlyList<IReadOnlyList<LinePoint>> rings, LinePoint point, double reach)
    {
        (int, int, LinePoint)? result = null;
        var nearest = reach;
        for (var ringIndex = 0; ringIndex < rings.Count; ringIndex++)
        {
            var ring = rings[ringIndex];
            for (var i = 0; i < ring.Count; i++)
            {
                var projection = NearestOnSegment(point, ring[i], ring[(i + 1) % ring.Count]);
                var distance = Distance(projection, point);
                if (distance > nearest) continue;
                result = (ringIndex, i, projection);
                nearest = distance;
            }
        }
        return result;
    }

    /// <summary>
    /// Only the target ring is rebuilt, and other rings pass through as the same list instances. An
    /// index outside the ring changes nothing.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<LinePoint>> WithPointMoved(
        IReadOnlyList<IReadOnlyList<LinePoint>> rings, int ring, int index, LinePoint to) =>
        rings.Select((points, r) => r != ring ? points
            : (IReadOnlyList<LinePoint>)points.Select((point, i) => i == index ? to : point).ToList()).ToList();

    /// <summary>
    /// After the last index, the point is appended, which places it on the closing edge back to the
    /// first point.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<LinePoint>> WithPointInserted(
        IReadOnlyList<IReadOnlyList<LinePoint>> rings, int ring, int after, LinePoint point) =>
        rings.Select((points, r) => r != ring ? points
            : (IReadOnlyList<LinePoint>)points.Take(after + 1).Append(point).Concat(points.Skip(after + 1)).ToList()).ToList();

    /// <summary>
    /// Gives null for an out-of-range ring or a ring with MinimumPoints or fewer, so this call
    /// never leaves a ring below three points.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<LinePoint>>? WithPointRemoved(
        IReadOnlyList<IReadOnlyList<LinePoint>> rings, int ring, int index) =>
        ring < 0 || ring >= rings.Count || rings[ring].Count <= MinimumPoints ? null
            : rings.Select((points, r) => r != ring ? points
                : (IReadOnlyList<LinePoint>)points.Where((_, i) => i != index).ToList()).ToList();

    public static string Serialize(IReadOnlyList<IReadOnlyList<LinePoint>> rings) =>
        JsonSerializer.Serialize(rings, JsonOptions);

    /// <summary>
    /// Blank input and a JSON null both give an empty outline.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<LinePoint>> Deserialize(string? json) =>
        string.IsNullOrWhiteSpace(json)
            ? []
            : JsonSerializer.Deserialize<IReadOnlyList<IReadOnlyList<LinePoint>>>(json, JsonOptions) ?? [];

    private static double Distance(LinePoint a, LinePoint b) =>
        Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));

    /// <summary>
    /// Clamps t to 0..1 so the result stays on the segment, and a zero-length segment yields its
    /// start; e.g. point (5,3) on (0,0)-(10,0) gives (5,0), and point (15,3) clamps to (10,0).
    /// </summary>
    private static LinePoint NearestOnSegment(LinePoint point, LinePoint start, LinePoint end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var length2 = (dx * dx) + (dy * dy);
        var t = length2 == 0 ? 0
            : Math.Clamp(((point.X - start.X) * dx + (point.Y - start.Y) * dy) / length2, 0, 1);
        return new LinePoint(start.X + t * dx, start.Y + t * dy);
    }

    /// <summary>
    /// Reads and writes outline rings as nested arrays of [x, y] pairs, each coordinate
    /// written with at most five decimal places.
    /// </summary>
    public sealed class OutlineJsonConverter : JsonConverter<IReadOnlyList<IReadOnlyList<LinePoint>>>
    {
        /// <summary>
        /// Pairs with fewer than two numbers are skipped, and numbers after x and y are ignored.
        /// </summary>
        public override IReadOnlyList<IReadOnlyList<LinePoint>> Read(
            ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            JsonSerializer.Deserialize<double[][][]>(ref reader)?.Select(
                ring => (IReadOnlyList<LinePoint>)ring.Where(pair => pair.Length >= 2)
                    .Select(pair => new LinePoint(pair[0], pair[1])).ToList()).ToList()
            ?? [];

        public override void Write(
            Utf8JsonWriter writer, IReadOnlyList<IReadOnlyList<LinePoint>> value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            foreach (var ring in value)
            {
                writer.WriteStartArray();
                foreach (var point in ring)
                {
                    writer.WriteStartArray();
                    // Raw values let Format alone decide the written digits.
                    writer.WriteRawValue(Format(point.X));
                    writer.WriteRawValue(Format(point.Y));
                    writer.WriteEndArray();
                }
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// Rounds halves away from zero to five places and drops trailing zeros, and the invariant
        /// culture keeps the dot separator JSON requires; e.g. 0.123456 becomes 0.12346 and 1.0
        /// becomes 1.
        /// </summary>
        private static string Format(double value) =>
            Math.Round(value, Decimals, MidpointRounding.AwayFromZero)
                .ToString("0.#####", CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Holds a drawn path as a list of points together with a list of dash values and a list of
/// LineHeadShape entries.
/// </summary>
public sealed record FreeformLineDrawing(
    IReadOnlyList<LinePoint> Points,
    IReadOnlyList<double> Dashes,
    IReadOnlyList<LineHeadShape> Heads);
