/*
 * Stands in for CoreGraphics' CGPoint, CGSize and CGRect, in points. As on macOS, Top is the
 * rectangle's Y and Bottom is Y + Height.
 */
using System.Runtime.InteropServices;

namespace CoreGraphics;

public readonly record struct CGPoint(NFloat X, NFloat Y);

public readonly record struct CGSize(NFloat Width, NFloat Height);

public readonly record struct CGRect(NFloat X, NFloat Y, NFloat Width, NFloat Height)
{
    public NFloat Left => X;
    public NFloat Right => X + Width;
    public NFloat Top => Y;
    public NFloat Bottom => Y + Height;
}
