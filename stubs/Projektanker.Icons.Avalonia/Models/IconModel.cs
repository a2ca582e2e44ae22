// Stand-in for Projektanker.Icons.Avalonia.Models: the vector icon a provider hands out.
namespace Projektanker.Icons.Avalonia.Models;

/// <summary>An icon as SVG path data drawn inside its view box.</summary>
public record IconModel(ViewBoxModel ViewBox, PathModel Path);

public record ViewBoxModel(int X, int Y, int Width, int Height);

/// <summary>SVG path data ("M0 0L24 24…"); empty for an icon that draws nothing.</summary>
public record PathModel(string Value);
