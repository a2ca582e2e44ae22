/*
 * Immutable records hold a page's marks (strokes, head shapes and optional point lists), with a
 * shared blank drawing and an emptiness check.
 */
using System;
using System.Collections.Generic;

namespace rallezo.Services.Editor;

public sealed record CutStroke(IReadOnlyList<LinePoint> Points, double Width, bool IsMarker = false);

public sealed record CutPageDrawing(IReadOnlyList<CutStroke> Strokes,
                                    IReadOnlyList<LineHeadShape> Heads,
                                    double HeadWidth = 1,
                                    IReadOnlyList<LinePoint>? WavyLine = null,
                                    IReadOnlyList<LinePoint>? Background = null)
{
    /// <summary>
    /// Shared blank instance, for which IsEmpty is true.
    /// </summary>
    public static readonly CutPageDrawing Nothing = new(Array.Empty<CutStroke>(), Array.Empty<LineHeadShape>());

    /// <summary>
    /// WavyLine and HeadWidth are not checked, so a drawing with only a wavy line counts as empty.
    /// </summary>
    public bool IsEmpty => Strokes.Count == 0 && Heads.Count == 0 && Background == null;
}
