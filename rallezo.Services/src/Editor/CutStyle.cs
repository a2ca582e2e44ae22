using rallezo.Domain.Entities;

namespace rallezo.Services.Editor;

/// <summary>
/// The settings a set of cut-line markers is drawn with.
/// </summary>
/// <param name="Curves">Optional curves, keyed by id; null when there are none.</param>
/// <param name="HasBackground">Whether a background is drawn.</param>
/// <param name="Backgrounds">Optional background outlines, keyed by id; null when there are
/// none.</param>
public sealed record CutStyle(
    CutMarkerStyle MarkerStyle,
    double MarkerHeight,
    double MarkerLineWidth,
    CutLinkStyle LinkStyle,
    double LinkLineWidth,
    int ArrowHeadsPerPage,
    double CornerMargin,
    IReadOnlyDictionary<int, CutCurve>? Curves = null,
    bool HasBackground = false,
    IReadOnlyDictionary<int, IReadOnlyList<LinePoint>>? Backgrounds = null);
