namespace rallezo.Services.Editor;

/// <summary>A curve given by two points.</summary>
public sealed record CutCurve(LinePoint First, LinePoint Second);
