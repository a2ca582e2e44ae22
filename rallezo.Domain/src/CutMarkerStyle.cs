namespace rallezo.Domain.Entities;

/// <summary>The shape of the marker drawn at each end of a marked range.</summary>
public enum CutMarkerStyle
{
    Closed,
    Open,
    Leftwards,
    Rightwards,
    Tee,
    // Drawn as a plain bar with flat serifs.
    Both,
    CornerMarkers
}
