/*
 * Computes, page by page, how a cut that spans pages is drawn. GetPageDrawing clips the cut to one
 * page with GetLinkSegment. It then draws a straight link through CanvasLineGeometry or a sampled
 * wave, adds the start and end markers, and picks a stored or computed background outline. Waves
 * are cubic Béziers sampled into polylines: GetWave shrinks horizontal tangents until the curve
 * stays on the page, and GetCurveThrough passes through two handles, which CurveHandlesOn can take
 * from an existing polyline. Every page check assumes startPage is not after endPage, so endpoints
 * should be ordered with InOrder first. The class holds no state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using rallezo.Domain.Entities;

namespace rallezo.Services.Editor;

public static class CutGeometry
{
    public const double HitTolerance = 4.0;

    /// <summary>
    /// The reach of a wave's tangents is SweepDown times the vertical gap plus SweepAcross times
    /// the horizontal gap, never below LeastSweep. SweepAcross also sets how far a bracket marker's
    /// arms bend.
    /// </summary>
    const double SweepDown = 0.75;
    const double SweepAcross = 0.25;
    const double LeastSweep = 40.0;
    /// <summary>
    /// Each cubic Bézier is sampled in SweepPieces equal parameter steps, giving SweepPieces + 1
    /// points including both ends.
    /// </summary>
    const int SweepPieces = 120;

    /// <summary>
    /// Uses 72 points per inch and 25.4 millimetres per inch, so 10 mm is about 28.35 pt.
    /// ToMillimeters is the exact inverse.
    /// </summary>
    public static double ToPoints(double millimetres) => millimetres * 72.0 / 25.4;
    public static double ToMillimeters(double points) => points * 25.4 / 72.0;

    /// <summary>
    /// Puts the earlier endpoint first. The lower page comes first, and on the same page the
    /// smaller Y comes first. X is never compared, and an equal page with an equal Y keeps the
    /// given order.
    /// </summary>
    public static (int StartPage, LinePoint Start, int EndPage, LinePoint End) InOrder(
        int startPage, LinePoint start, int endPage, LinePoint end) =>
        endPage < startPage || (endPage == startPage && end.Y < start.Y)
            ? (endPage, end, startPage, start)
            : (startPage, start, endPage, end);

    public static (LinePoint From, LinePoint To)? GetLinkSegment(int pageIndex,
        int startPage, LinePoint start, int endPage, LinePoint end,
        double pageWidth, double pageHeight, double cornerMargin)
    {
        // If startPage is greater than endPage, this rejects every page.
        if (pageIndex < startPage || pageIndex > endPage) return null;
        if (startPage == endPage) return (start, end);
        // The start page runs from the start point to the lower-right corner, and the end page
        // runs from the upper-left corner to the end point. Middle pages run corner to corner. All
        // corners are inset by cornerMargin.
        var upperLeft = new LinePoint(cornerMargin, cornerMargin);
        var lowerRight = new LinePoint(pageWidth - cornerMargin, pageHeight - cornerMargin);
        return pageIndex == startPage ? (start, lowerRight)
            : pageIndex == endPage ? (upperLeft, end)
            : (upperLeft, lowerRight);
    }

    public static IReadOnlyList<IReadOnlyList<LinePoint>> GetMarker(
        LinePoint at, bool isStart, CutMarkerStyle style, double height)
    {
        double top = at.Y - height / 2.0, bottom = at.Y + height / 2.0;
        double x = at.X;
        switch (style)
        {
            case CutMarkerStyle.Closed or CutMarkerStyle.Open or CutMarkerStyle.Leftwards or CutMarkerStyle.Rightwards:
                bool rightwards = style is CutMarkerStyle.Open or CutMarkerStyle.Rightwards;
                // The arms bend right when isStart differs from rightwards. With height 20, a
                // Closed start marker bends +5 and its end marker -5, so the two face each other.
                double sweep = height * SweepAcross * (isStart != rightwards ? 1 : -1);
                // Leftwards and Rightwards also push the arm tips past the bar ends by 60% of the
                // bend, which is 3 for height 20. Closed and Open keep the tips level with the
                // bar.
                double lip = style is CutMarkerStyle.Leftwards or CutMarkerStyle.Rightwards ? System.Math.Abs(sweep) * 0.6 : 0.0;
                return new[] { new[] { new LinePoint(x + sweep, top - lip), new LinePoint(x, top), new LinePoint(x, bottom), new LinePoint(x + sweep, bottom + lip) } };

            case CutMarkerStyle.Tee:
                // For height 20, each slanted serif spans ±3.5 in X, with its left end 1.4 below
                // the bar end and its right end 1.4 above it.
                double half = height * 0.175, serif = half * 0.4;
                return new[]
                {
                    new[] { new LinePoint(x, top), new LinePoint(x, bottom) },
                    new[] { new LinePoint(x - half, top + serif), new LinePoint(x + half, top - serif) },
                    new[] { new LinePoint(x - half, bottom + serif), new LinePoint(x + half, bottom - serif) },
                };

            // Any other style draws a bar with flat serifs of the same half width.
            default:
                double serifHalf = height * 0.175;
                return new[]
                {
                    new[] { new LinePoint(x, top), new LinePoint(x, bottom) },
                    new[] { new LinePoint(x - serifHalf, top), new LinePoint(x + serifHalf, top) },
                    new[] { new LinePoint(x - serifHalf, bottom), new LinePoint(x + serifHalf, bottom) },
                };
        }
    }

    public static CutPageDrawing GetPageDrawing(int pageIndex,
        int startPage, LinePoint start, int endPage, LinePoint end,
        CutStyle style, double pageWidth, double pageHeight)
    {
        var piece = GetLinkSegment(pageIndex, startPage, start, endPage, end,
            pageWidth, pageHeight, style.CornerMargin);
        if (piece == null) return CutPageDrawing.Nothing;

        var strokes = new List<CutStroke>();
        var heads = new List<LineHeadShape>();
        IReadOnlyList<LinePoint>? wave = null;

        // A link width of zero or less draws no link and no arrow heads.
        if (style.LinkLineWidth > 0)
        {
            switch (style.LinkStyle)
            {
                case CutLinkStyle.Straight:
                    // Only the end page gets an arrow head, so earlier pages run off their corner
                    // without one.
                    var head = pageIndex == endPage ? ArrowHead.ArrowHeadTriangle : ArrowHead.ArrowHeadNone;
                    var direct = CanvasLineGeometry.GetDrawing(piece.Value.From, piece.Value.To,
                        style.LinkLineWidth, LineStyle.Solid, ArrowHead.ArrowHeadNone, head);
                    // The stroke is dropped when CanvasLineGeometry returns coinciding ends, but
                    // any heads it returned are still added.
                    if (direct.Start != direct.End)
                        strokes.Add(new CutStroke(new[] { direct.Start, direct.End }, style.LinkLineWidth));
                    heads.AddRange(direct.Heads);
                    break;

                case CutLinkStyle.Wavy:
                    // An inset of 0 lets the wave reach the page edges.
                    var sheet = (Width: pageWidth, Height: pageHeight, Inset: 0.0);
                    // Stored curves are keyed by page offset, so key 0 is the start page. Pages
                    // without an entry get a generated wave.
                    var authored = style.Curves?.GetValueOrDefault(pageIndex - startPage);
                    wave = authored != null
                        ? GetCurveThrough(piece.Value.From, authored.First, authored.Second, piece.Value.To, sheet)
                        : GetWave(piece.Value.From, piece.Value.To, sheet);
                    // wave is also returned in the drawing. It stays null for straight links and
                    // for a zero link width.
                    strokes.Add(new CutStroke(wave, style.LinkLineWidth));
                    heads.AddRange(GetHeadsAlong(wave, style.ArrowHeadsPerPage, style.LinkLineWidth));
                    break;
            }
        }

        if (style.MarkerLineWidth > 0)
        {
            // A marker goes only on the page holding its own endpoint, so a one-page cut gets
            // both.
            if (pageIndex == startPage)
                strokes.AddRange(GetMarker(start, isStart: true, style.MarkerStyle, style.MarkerHeight)
                    .Select(points => new CutStroke(points, style.MarkerLineWidth, IsMarker: true)));
            if (pageIndex == endPage)
                strokes.AddRange(GetMarker(end, isStart: false, style.MarkerStyle, style.MarkerHeight)
                    .Select(points => new CutStroke(points, style.MarkerLineWidth, IsMarker: true)));
        }

        // A stored outline for this page offset overrides the computed one. When HasBackground is
        // false, there is no background even if outlines are stored.
        var background = !style.HasBackground ? null
            : (style.Backgrounds?.GetValueOrDefault(pageIndex - startPage)
                ?? GetBackground(pageIndex, startPage, start, endPage, end,
                    style.MarkerHeight, pageWidth, pageHeight));

        return new CutPageDrawing(strokes, heads, style.LinkLineWidth, wave, background);
    }

    // Clockwise outline.
    public static IReadOnlyList<LinePoint>? GetBackground(int pageIndex,
        int startPage, LinePoint start, int endPage, LinePoint end,
        double markerHeight, double pageWidth, double pageHeight)
    {
        if (pageIndex < startPage || pageIndex > endPage) return null;
        double markHalf = markerHeight / 2.0;
        bool first = pageIndex == startPage, last = pageIndex == endPage;
        double right = pageWidth, bottom = pageHeight, top = 0, left = 0;

        if (first && last)
        {
            // When end lies less than one marker height below start, the marks overlap vertically,
            // so a plain rectangle around both marks is returned.
            if (end.Y - start.Y < markerHeight)
            {
                double x1 = System.Math.Min(start.X, end.X), x2 = System.Math.Max(start.X, end.X);
                double y1 = System.Math.Min(start.Y, end.Y) - markHalf, y2 = System.Math.Max(start.Y, end.Y) + markHalf;
                return new[] { new LinePoint(x1, y1), new LinePoint(x2, y1), new LinePoint(x2, y2), new LinePoint(x1, y2) };
            }
            // Otherwise the outline follows the flow of text. With marker height 20, start (300,
            // 100) and end (200, 300), it runs (300, 90), (W, 90), (W, 290), (200, 290), (200,
            // 310), (0, 310), (0, 110), (300, 110), where W is pageWidth.
            return new[]
            {
                new LinePoint(start.X, start.Y - markHalf), new LinePoint(right, start.Y - markHalf),
                new LinePoint(right, end.Y - markHalf), new LinePoint(end.X, end.Y - markHalf),
                new LinePoint(end.X, end.Y + markHalf), new LinePoint(left, end.Y + markHalf),
                new LinePoint(left, start.Y + markHalf), new LinePoint(start.X, start.Y + markHalf),
            };
        }
        // The start page is covered from the start band to the page bottom. It uses the page
        // edges, not the corner margin the link uses.
        if (first)
            return new[]
            {
                new LinePoint(start.X, start.Y - markHalf), new LinePoint(right, start.Y - markHalf),
                new LinePoint(right, bottom), new LinePoint(left, bottom), new LinePoint(left, start.Y + markHalf),
                new LinePoint(start.X, start.Y + markHalf),
            };
        // The end page is covered from the page top down to the end band, stepping in at end.X.
        if (last)
            return new[]
            {
                new LinePoint(left, top), new LinePoint(right, top), new LinePoint(right, end.Y - markHalf),
                new LinePoint(end.X, end.Y - markHalf), new LinePoint(end.X, end.Y + markHalf), new LinePoint(left, end.Y + markHalf),
            };
        return new[] { new LinePoint(left, top), new LinePoint(right, top), new LinePoint(right, bottom), new LinePoint(left, bottom) };
    }

    public static IReadOnlyList<LinePoint> GetWave(LinePoint from, LinePoint to,
        (double Width, double Height, double Inset)? within = null)
    {
        // Equal endpoints give a two-point line instead of a curve.
        if (from == to) return new[] { from, to };
        // Both tangents point right: the wave leaves from rightwards and enters to from the left.
        var points = FittedSweep(from, to, within, 1, 1);
        // The ends are kept exact. Inner points are clamped to a box from the inset to the page
        // size minus the inset, widened to contain both endpoints.
        return points.Select((point, i) => i == 0 || i == points.Count - 1 || within is not { } page
            ? point
            : new LinePoint(
                System.Math.Clamp(point.X, System.Math.Min(page.Inset, System.Math.Min(from.X, to.X)), System.Math.Max(page.Width - page.Inset, System.Math.Max(from.X, to.X))),
                System.Math.Clamp(point.Y, System.Math.Min(page.Inset, System.Math.Min(from.Y, to.Y)), System.Math.Max(page.Height - page.Inset, System.Math.Max(from.Y, to.Y)))))
            .ToList();
    }

    public static IReadOnlyList<LinePoint> GetCurveThrough(LinePoint from, LinePoint first, LinePoint second, LinePoint to,
        (double Width, double Height, double Inset)? within = null)
    {
        LinePoint[] knots = { from, first, second, to };
        // The inner tangents are half the chord between their neighbours. The outer tangents are
        // horizontal, with the length of the adjacent chord.
        LinePoint[] sweeps =
        {
            new(Distance(from, first), 0),
            new((second.X - from.X) / 2, (second.Y - from.Y) / 2),
            new((to.X - first.X) / 2, (to.Y - first.Y) / 2),
            new(Distance(second, to), 0),
        };
        var points = new List<LinePoint> { from };
        for (int leg = 0; leg < 3; leg++)
        {
            var (a, b) = (knots[leg], knots[leg + 1]);
            // The inner control points sit a third of a tangent from each knot. Skip(1) drops the
            // shared knot, giving 1 + 3 × 120 = 361 points.
            points.AddRange(Curve(a,
                new LinePoint(a.X + sweeps[leg].X / 3, a.Y + sweeps[leg].Y / 3),
                new LinePoint(b.X - sweeps[leg + 1].X / 3, b.Y - sweeps[leg + 1].Y / 3),
                b).Skip(1));
        }
        // Without a page, the points are returned unclamped. With one, clamping works as in
        // GetWave.
        return within is not { } page
            ? points
            : points.Select((point, i) => i == 0 || i == points.Count - 1
                ? point
                : new LinePoint(
                    System.Math.Clamp(point.X, System.Math.Min(page.Inset, System.Math.Min(from.X, to.X)), System.Math.Max(page.Width - page.Inset, System.Math.Max(from.X, to.X))),
                    System.Math.Clamp(point.Y, System.Math.Min(page.Inset, System.Math.Min(from.Y, to.Y)), System.Math.Max(page.Height - page.Inset, System.Math.Max(from.Y, to.Y)))))
                .ToList();
    }

    /// <summary>
    /// Takes handles at a third and two thirds of the polyline's length, which GetCurveThrough
    /// accepts as first and second.
    /// </summary>
    public static CutCurve CurveHandlesOn(IReadOnlyList<LinePoint> line) =>
        new(Along(line, 1.0 / 3.0), Along(line, 2.0 / 3.0));

    // The point a given share of the way along the polyline.
    static LinePoint Along(IReadOnlyList<LinePoint> line, double share)
    {
        // For (0,0), (10,0), (10,10) with share 1/3, the distance to travel is 20/3, which lands
        // on the first segment at (6.67, 0).
        double remaining = System.Linq.Enumerable.Sum(
            System.Linq.Enumerable.Zip(line, System.Linq.Enumerable.Skip(line, 1), (a, b) => Distance(a, b))) * share;
        foreach (var (a, b) in System.Linq.Enumerable.Zip(line, System.Linq.Enumerable.Skip(line, 1)))
        {
            double length = Distance(a, b);
            // Zero-length segments are skipped. A polyline of one point, or of only coincident
            // points, falls through to its last point.
            if (length >= remaining && length > 0)
                return new LinePoint(a.X + (b.X - a.X) * remaining / length, a.Y + (b.Y - a.Y) * remaining / length);
            remaining -= length;
        }
        return line[^1];
    }

    /// <summary>
    /// An empty map is stored as an empty string rather than as a JSON object.
    /// </summary>
    public static string SerializeBackgrounds(IReadOnlyDictionary<int, IReadOnlyList<LinePoint>> backgrounds) =>
        backgrounds.Count == 0 ? "" : JsonSerializer.Serialize(backgrounds);

    /// <summary>
    /// Null, blank or whitespace input and JSON null all read back as an empty map.
    /// </summary>
    public static IReadOnlyDictionary<int, IReadOnlyList<LinePoint>> DeserializeBackgrounds(string? json) =>
        string.IsNullOrWhiteSpace(json) ? new Dictionary<int, IReadOnlyList<LinePoint>>()
            : (JsonSerializer.Deserialize<Dictionary<int, List<LinePoint>>>(json) ?? new())
                .ToDictionary(page => page.Key, page => (IReadOnlyList<LinePoint>)page.Value);

    public static string SerializeCurves(IReadOnlyDictionary<int, CutCurve> curves) =>
        curves.Count == 0 ? "" : JsonSerializer.Serialize(curves);

    /// <summary>
    /// Follows the same empty-input rules as DeserializeBackgrounds.
    /// </summary>
    public static IReadOnlyDictionary<int, CutCurve> DeserializeCurves(string? json) =>
        string.IsNullOrWhiteSpace(json) ? new Dictionary<int, CutCurve>()
            : JsonSerializer.Deserialize<Dictionary<int, CutCurve>>(json) ?? new Dictionary<int, CutCurve>();

    static List<LinePoint> FittedSweep(LinePoint from, LinePoint to,
        (double Width, double Height, double Inset)? within,
        int leaving, int arriving)
    {
        // For example, from (500, 100) to (100, 400) gives max(40, 0.75 × 300 + 0.25 × 400) = 325,
        // so the control points sit at x 825 and x -225.
        double reach = System.Math.Max(LeastSweep, SweepDown * System.Math.Abs(to.Y - from.Y) + SweepAcross * System.Math.Abs(to.X - from.X));

        double leavingReach = reach, arrivingReach = reach;
        var points = Sweep(from, to, leavingReach, arrivingReach, leaving, arriving);
        // Each pass checks the sampled points, not the control points. Overshoot on the right
        // shortens the tangent pointing right, and overshoot on the left shortens the one pointing
        // left, each by 20%.
        while (within is { } page)
        {
            bool outLeft = points.Any(point => point.X < System.Math.Min(page.Inset, System.Math.Min(from.X, to.X)));
            bool outRight = points.Any(point => point.X > System.Math.Max(page.Width - page.Inset, System.Math.Max(from.X, to.X)));
            bool narrowLeaving = outLeft && leaving < 0 || outRight && leaving > 0;
            bool narrowArriving = outLeft && arriving > 0 || outRight && arriving < 0;
            double newLeaving = narrowLeaving ? Narrower(leavingReach) : leavingReach;
            double newArriving = narrowArriving ? Narrower(arrivingReach) : arrivingReach;
            // The loop stops when a pass changes neither reach, either because nothing overshoots
            // or because the offending reaches are already zero.
            if (newLeaving == leavingReach && newArriving == arrivingReach) break;
            (leavingReach, arrivingReach) = (newLeaving, newArriving);
            points = Sweep(from, to, leavingReach, arrivingReach, leaving, arriving);
        }
        return points;
    }

    /// <summary>
    /// A reach below 1.25 drops to 0 and stays there, which ends FittedSweep's loop.
    /// </summary>
    static double Narrower(double reach) => reach * 0.8 < 1 ? 0 : reach * 0.8;

    /// <summary>
    /// A value of +1 puts the first control point right of from and the second control point left
    /// of to.
    /// </summary>
    static List<LinePoint> Sweep(LinePoint from, LinePoint to, double leavingReach, double arrivingReach,
        int leaving = 1, int arriving = 1) =>
        Curve(from,
            new LinePoint(from.X + leaving * leavingReach, from.Y),
            new LinePoint(to.X - arriving * arrivingReach, to.Y),
            to);

    static List<LinePoint> Curve(LinePoint from, LinePoint first, LinePoint second, LinePoint to)
    {
        var points = new List<LinePoint>(SweepPieces + 1) { from };
        // Only the inner samples are computed, and from and to are added as given so the ends
        // match exactly. At t = 0.5 the weights are 0.125, 0.375, 0.375 and 0.125.
        for (int piece = 1; piece < SweepPieces; piece++)
        {
            double t = (double)piece / SweepPieces;
            double mt = 1 - t;
            double x1 = mt * mt * mt, x2 = 3 * mt * mt * t, x3 = 3 * mt * t * t, x4 = t * t * t;
            points.Add(new LinePoint(x1 * from.X + x2 * first.X + x3 * second.X + x4 * to.X, x1 * from.Y + x2 * first.Y + x3 * second.Y + x4 * to.Y));
        }
        points.Add(to);
        return points;
    }

    // Arrow heads along a wave, at equal pitch.
    public static IReadOnlyList<LineHeadShape> GetWaveHeads(LinePoint from, LinePoint to, int count, double strokeWidth,
        (double Width, double Height, double Inset)? within = null)
    {
        if (from == to || count <= 0) return System.Array.Empty<LineHeadShape>();
        // Builds the same wave GetWave draws, so with the same within the heads sit on it.
        return GetHeadsAlong(GetWave(from, to, within), count, strokeWidth);
    }

    static IReadOnlyList<LineHeadShape> GetHeadsAlong(IReadOnlyList<LinePoint> wave, int count, double strokeWidth)
    {
        if (wave.Count < 2 || count <= 0) return System.Array.Empty<LineHeadShape>();

        // runs[i] is the arc length up to point i, and runs[0] is 0.
        var runs = new double[wave.Count];
        for (int i = 1; i < wave.Count; i++) runs[i] = runs[i - 1] + Distance(wave[i - 1], wave[i]);

        var heads = new List<LineHeadShape>();
        double leeway = CanvasLineGeometry.ArrowHeadLength(strokeWidth) / 2;
        for (int i = 0; i < count; i++)
        {
            // Tips sit at the middles of count equal pieces, shifted forward by half an arrow head
            // and capped at the end. A wave of length 300 with count 3 and leeway 5 gets tips at
            // 55, 155 and 255.
            double along = System.Math.Min(runs[^1] * (i + 0.5) / count + leeway, runs[^1]);
            // The first point whose run reaches along closes the section holding the tip. Max
            // turns a match at index 0 into the first section.
            int row = System.Math.Max(1, System.Array.FindIndex(runs, length => length >= along));
            var (sectionFrom, sectionTo) = (wave[row - 1], wave[row]);
            double length = Distance(sectionFrom, sectionTo);
            // A repeated sample has no direction, so no head is placed there.
            if (length == 0) continue;
            double dirOnX = (sectionTo.X - sectionFrom.X) / length;
            double dirOnY = (sectionTo.Y - sectionFrom.Y) / length;
            double along1 = along - runs[row - 1];
            var tip = new LinePoint(sectionFrom.X + dirOnX * along1, sectionFrom.Y + dirOnY * along1);
            var head = CanvasLineGeometry.GetHead(tip, dirOnX, dirOnY, strokeWidth, ArrowHead.ArrowHeadTriangle);
            if (head != null) heads.Add(head);
        }
        return heads;
    }

    static double Distance(LinePoint a, LinePoint b) => System.Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    // From a point, nearest ink on the page.
    public static double DistanceTo(CutPageDrawing drawing, LinePoint point)
    {
        double nearest = double.MaxValue;
        foreach (var stroke in drawing.Strokes)
            for (int i = 1; i < stroke.Points.Count; i++)
                nearest = System.Math.Min(nearest, CanvasLineGeometry.DistanceToSegment(point, stroke.Points[i - 1], stroke.Points[i]) - stroke.Width / 2);
        foreach (var head in drawing.Heads)
            for (int i = 0; i < head.Points.Count; i++)
                nearest = System.Math.Min(nearest, CanvasLineGeometry.DistanceToSegment(point, head.Points[i], head.Points[(i + 1) % head.Points.Count]));
        // A point inside the ink reads 0. A drawing with no strokes or heads returns
        // double.MaxValue.
        return System.Math.Max(nearest, 0);
    }

    static (double Length, double DirOnX, double DirOnY) Direction(LinePoint from, LinePoint to)
    {
        double dx = to.X - from.X, dy = to.Y - from.Y;
        double length = System.Math.Sqrt(dx * dx + dy * dy);
        return length == 0 ? (0, 1, 0) : (length, dx / length, dy / length);
    }
}
