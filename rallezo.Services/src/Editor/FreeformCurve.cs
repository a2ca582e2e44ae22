/*
 * Turns freehand cut points into curves and keeps drawn corners sharp. Steady lightly averages raw
 * samples but leaves the ends and drawn corners in place. Smooth, SmoothRings and NearestSpan all
 * build on Spans, which makes one cubic span per segment. A corner, or an open end, gets a
 * mirrored neighbour, so the curve leaves it along the chord. Span turns centripetal Catmull-Rom
 * tangents into Bézier control points and samples each span by its length. Only constants are
 * shared, so every call stands alone.
 */
namespace rallezo.Services.Editor;

/// The freeform tool's corner handling, in one place, so the on-screen guide and
/// the finished cut bend by the same rule: which points are corners that stay
/// sharp, and how the stretches between them are smoothed.
public static class FreeformCurve
{
	/// The turn, in degrees, beyond which a direction change counts as a corner.
	public const double CornerAngle = 70;

	/// The most a finished cut is thinned down, in image pixels.
	public const double SimplifyTolerance = 1.5;

	/// The sampling step along a span, in image pixels.
	private const double Step = 1.0;

	/// The most samples one span is split into, however long it is.
	private const int MaximumSteps = 64;

	/// How far, in image pixels, the neighbours a corner is tested against must lie
	/// from it.
	public const double CornerReach = 3;

	/// The path with repeated points dropped and every point that is not a drawn
	/// corner replaced by a 1-2-1 weighted average of itself and its neighbours. The
	/// ends and the corners stay where they are.
	public static IReadOnlyList<LinePoint> Steady(IReadOnlyList<LinePoint> path)
	{
		// Only consecutive repeats are dropped. Zero-length steps would otherwise skew the
		// averages and the angle tests.
		var samples = new List<LinePoint>();
		foreach (var point in path)
		{
			if (samples.Count == 0 || samples[^1] != point)
				samples.Add(point);
		}
		// With fewer than three points there is no interior point to average.
		if (samples.Count < 3) return samples;
		var steady = new List<LinePoint>(samples.Count) { samples[0] };
		// The averages read the original samples, not ones already smoothed. For example, (0,0),
		// (2,1), (4,0) is not a corner, because the cosine is 0.6, above about 0.342. The middle
		// point therefore becomes (2, 0.5).
		for (var i = 1; i + 1 < samples.Count; i++)
			steady.Add(IsCornerDrawn(samples, i)
				? samples[i]
				: new LinePoint((samples[i - 1].X + 2 * samples[i].X + samples[i + 1].X) / 4,
					(samples[i - 1].Y + 2 * samples[i].Y + samples[i + 1].Y) / 4));
		steady.Add(samples[^1]);
		return steady;
	}

	/// The path through the smoothed spans, joined end to end. An open path keeps
	/// its last point; a path too short to smooth comes back as it is.
	public static IReadOnlyList<LinePoint> Smooth(IReadOnlyList<LinePoint> points, bool isClosed)
	{
		var spans = Spans(points, isClosed);
		// Spans is empty for an open path under 2 points or a closed one under 3. A copy of the
		// input is returned in that case.
		if (spans.Count == 0) return points.ToList();
		// Each span's last sample repeats the next span's first, so it is dropped. A closed path's
		// final span would end on the first point, which already heads the list.
		var path = spans.SelectMany(span => span.Take(span.Count - 1)).ToList();
		if (!isClosed)
			path.Add(points[^1]);
		return path;
	}

	/// Every outline in turn, each smoothed as a closed path of its own.
	public static IReadOnlyList<IReadOnlyList<LinePoint>> SmoothRings(this IReadOnlyList<IReadOnlyList<LinePoint>> rings)
		=> rings.Select(ring => Smooth(ring, true)).ToList();

	/// One smoothed span per segment of the path, each a curve through the segment's
	/// two points. The same for a freeform cut and the on-screen guide, so the two
	/// bend alike.
	public static IReadOnlyList<IReadOnlyList<LinePoint>> Spans(IReadOnlyList<LinePoint> points, bool isClosed)
	{
		var n = points.Count;
		if (n < (isClosed ? 3 : 2)) return [];
		// Indices wrap both ways: with n = 5, At(-1) is points[4] and At(5) is points[0].
		LinePoint At(int i) => points[((i % n) + n) % n];
		bool Open(int i) => !isClosed && (i <= 0 || i >= n - 1);
		// Open ends count as corners, so an open path never reads a wrapped neighbour. The || also
		// skips IsSharp for them.
		bool Corner(int i) => Open(i) || IsSharp(At(i - 1), At(i), At(i + 1));
		var spans = new List<IReadOnlyList<LinePoint>>();
		for (var i = 0; i < (isClosed ? n : n - 1); i++)
		{
			var p1 = At(i);
			var p2 = At(i + 1);
			// A drawn corner's tangent is the chord, so the path arrives at it and leaves
			// along the same tangent instead of being bent around it.
			var p0 = Corner(i) ? Reflected(p2, p1) : At(i - 1);
			// For an open path, At(i + 2) is reached only when i + 1 is interior, so it stays in
			// range.
			var p3 = Corner(i + 1) ? Reflected(p1, p2) : At(i + 2);
			spans.Add(Span(p0, p1, p2, p3));
		}
		return spans;
	}

	/// The nearest point on any span, with the span's index and its distance, or
	/// <c>null</c> if none is within reach. The point lies on the segments between
	/// a span's samples, not only at the samples themselves.
	public static (int Span, LinePoint Point, double Distance)? NearestSpan(IReadOnlyList<LinePoint> points, bool isClosed, LinePoint point, double reach)
	{
		(int Span, LinePoint Point, double Distance)? best = null;
		var spans = Spans(points, isClosed);
		for (var j = 0; j < spans.Count; j++)
		{
			var span = spans[j];
			for (var i = 0; i + 1 < span.Count; i++)
			{
				var at = NearestOnSegment(point, span[i], span[i + 1]);
				var distance = Distance(at, point);
				// Reach is inclusive. A strict < keeps the earlier span when two distances tie.
				if (distance <= reach && (best is null || distance < best.Value.Distance)) best = (j, at, distance);
			}
		}
		return best;
	}

	/// Whether the drawn point at this index is a corner. Corners are tested between
	/// the nearest samples at least <see cref="CornerReach"/> away, not the previous
	/// raw sample, so denser sampling cannot hide a corner.
	private static bool IsCornerDrawn(IReadOnlyList<LinePoint> path, int at)
	{
		// Each side walks outward until a sample is at least CornerReach away, stopping at the
		// path's ends even if they are closer. With 1-pixel samples, that means going back about
		// three.
		var before = at - 1;
		while (before > 0 && Distance(path[before], path[at]) < CornerReach) before--;
		var after = at + 1;
		while (after < path.Count - 1 && Distance(path[after], path[at]) < CornerReach) after++;
		return IsSharp(path[before], path[at], path[after]);
	}

	/// The cosine of <see cref="CornerAngle"/>: a turn whose cosine falls below it is
	/// a corner.
	private static readonly double CornerCosine = Math.Cos(CornerAngle * (Math.PI / 180));

	private static bool IsSharp(LinePoint previous, LinePoint at, LinePoint next)
	{
		var ax = at.X - previous.X;
		var ay = at.Y - previous.Y;
		var bx = next.X - at.X;
		var by = next.Y - at.Y;
		var lengths = Math.Sqrt(ax * ax + ay * ay) * Math.Sqrt(bx * bx + by * by);
		// A repeated point has no direction of its own to be a corner about.
		return lengths == 0 || (ax * bx + ay * by) / lengths < CornerCosine;
	}

	/// The mirror of <paramref name="point"/> about a corner, which is what makes the
	/// curve's own tangent at the corner the corner's own direction.
	private static LinePoint Reflected(LinePoint point, LinePoint about) => new(2 * about.X - point.X, 2 * about.Y - point.Y);

	/// One cubic span from <paramref name="from"/> to <paramref name="to"/>, with
	/// centripetal Catmull-Rom tangents taken from its neighbours, sampled about every
	/// <see cref="Step"/> pixels.
	private static IReadOnlyList<LinePoint> Span(LinePoint before, LinePoint from, LinePoint to, LinePoint after)
	{
		// This is the square root of the chord length, which is the centripetal weight. A 16-pixel
		// chord gives 4.
		var d12 = Math.Sqrt(Distance(from, to));
		// When the span's ends coincide, it is returned as just those two points.
		if (d12 == 0) return [from, to];
		var d01 = Math.Sqrt(Distance(before, from));
		var d23 = Math.Sqrt(Distance(to, after));
		// A coincident neighbour is replaced by the mirrored end with equal weight, which keeps
		// the tangent divisions from dividing by zero.
		if (d01 == 0) { before = Reflected(to, from); d01 = d12; }
		if (d23 == 0) { after = Reflected(from, to); d23 = d12; }
		// Chord-aware finite-difference tangents in x and y, scaled to this span.
		double Tangent(double p0, double p1, double p2, double first, double second)
			=> ((p1 - p0) / first - (p2 - p0) / (first + second) + (p2 - p1) / second) * d12;
		var m1x = Tangent(before.X, from.X, to.X, d01, d12);
		var m1y = Tangent(before.Y, from.Y, to.Y, d01, d12);
		var m2x = Tangent(from.X, to.X, after.X, d12, d23);
		var m2y = Tangent(from.Y, to.Y, after.Y, d12, d23);
		// In the cubic Hermite-to-Bézier conversion, each control point lies a third of its
		// tangent in from its end.
		var c1 = new LinePoint(from.X + m1x / 3, from.Y + m1y / 3);
		var c2 = new LinePoint(to.X - m2x / 3, to.Y - m2y / 3);
		// Both control points on the chord: the span is straight.
		if (CanvasLineGeometry.DistanceToSegment(c1, from, to) < 1e-9 &&
			CanvasLineGeometry.DistanceToSegment(c2, from, to) < 1e-9)
			return [from, to];
		// Length-adaptive sampling along the control polygon.
		var controlLength = Distance(from, c1) + Distance(c1, c2) + Distance(c2, to);
		// A control polygon 10.2 pixels long gives 11 steps, or 12 points. Very short spans still
		// get 2 steps and very long ones stop at 64.
		var steps = Math.Clamp((int)Math.Ceiling(controlLength / Step), 2, MaximumSteps);
		var span = new List<LinePoint>(steps + 1) { from };
		for (var s = 1; s < steps; s++)
		{
			// The samples are spaced evenly in t, not in arc length.
			var t = s / (double)steps;
			var u = 1 - t;
			span.Add(new LinePoint(
				u * u * u * from.X + 3 * u * u * t * c1.X + 3 * u * t * t * c2.X + t * t * t * to.X,
				u * u * u * from.Y + 3 * u * u * t * c1.Y + 3 * u * t * t * c2.Y + t * t * t * to.Y));
		}
		span.Add(to);
		return span;
	}

	private static double Distance(LinePoint a, LinePoint b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

	/// The nearest point on one segment, anywhere between its ends.
	private static LinePoint NearestOnSegment(LinePoint point, LinePoint start, LinePoint end)
	{
		var dx = end.X - start.X;
		var dy = end.Y - start.Y;
		var length = dx * dx + dy * dy;
		// The projection is clamped to the segment. A zero-length segment returns its start.
		var t = length == 0 ? 0 : Math.Clamp(((point.X - start.X) * dx + (point.Y - start.Y) * dy) / length, 0, 1);
		return new LinePoint(start.X + t * dx, start.Y + t * dy);
	}
}
