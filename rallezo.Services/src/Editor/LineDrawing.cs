/*
 * Immutable records describe a line by its start and end points, a dash pattern, and head shapes
 * given as point lists.
 */
using System.Collections.Generic;

namespace rallezo.Services.Editor;

public readonly record struct LinePoint(double X, double Y);

public sealed record LineHeadShape(IReadOnlyList<LinePoint> Points, bool IsFilled);

public sealed record LineDrawing(
    LinePoint Start,
    LinePoint End,
    IReadOnlyList<double> Dashes,
    IReadOnlyList<LineHeadShape> Heads);
