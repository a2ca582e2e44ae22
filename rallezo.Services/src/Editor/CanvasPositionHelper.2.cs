/*
 * Converts between an object's absolute canvas position and an offset measured from an anchor. The
 * absolute position is the distance of the object's left and top edges from the canvas's left and
 * top. The offset can be measured from the left or top edge, the right or bottom edge, or the
 * canvas center, as the PageLocation anchor chooses. GetRelativeX and GetRelativeY give the
 * offset. GetXFromRelativeX and GetYFromRelativeY undo it with the same width or height, so for
 * any input a round trip returns the starting position.
 */
using rallezo.Domain.Entities;

namespace rallezo.Services.Editor;

public static class CanvasPositionHelper
{
    public static double GetLeft(double x) => x;
    public static double GetTop(double y) => y;
    /// <summary>
    /// Gap between the object's right edge and the canvas's right edge. For canvas width 200, x 30
    /// and width 50, this gives 200 - 30 - 50 = 120.
    /// </summary>
    public static double GetRight(double canvasWidth, double x, double width) => canvasWidth - x - width;
    public static double GetBottom(double canvasHeight, double y, double height) => canvasHeight - y - height;
    /// <summary>
    /// Offset of the object's center from the canvas center, negative when left of center. With the
    /// same numbers, 30 + 25 - 100 = -45.
    /// </summary>
    public static double GetCenterX(double canvasWidth, double x, double width) => x + width / 2 - canvasWidth / 2;
    public static double GetCenterY(double canvasHeight, double y, double height) => y + height / 2 - canvasHeight / 2;
    
    /// <summary>
    /// The right anchor is checked before the horizontal center. Any anchor for which neither
    /// IsRight nor IsCenterX holds is treated as left, and x is returned unchanged.
    /// </summary>
    public static double GetRelativeX(PageLocation positionAnchor, double canvasWidth, double x, double width)
    {
        if (positionAnchor.IsRight())
        {
            var right = GetRight(canvasWidth, x, width);
            return right;
        }
        if (positionAnchor.IsCenterX())
        {
            return GetCenterX(canvasWidth, x, width);
        }
        return GetLeft(x);
    }
    /// <summary>
    /// Mirrors GetRelativeX on the vertical axis. Bottom is checked first, then the vertical
    /// center, and top is the fallback.
    /// </summary>
    public static double GetRelativeY(PageLocation positionAnchor, double canvasHeight, double y, double height)
    {
        if (positionAnchor.IsBottom())
        {
            return GetBottom(canvasHeight, y, height);
        }
        if (positionAnchor.IsCenterY())
        {
            return GetCenterY(canvasHeight, y, height);
        }
        return GetTop(y);
    }
    
    public static double GetXFromLeft(double left) => left;
    public static double GetYFromTop(double top) => top;
    /// <summary>
    /// Inverse of GetRight: 200 - 120 - 50 gives back x = 30.
    /// </summary>
    public static double GetXFromRight(double canvasWidth, double right, double width) => canvasWidth - right - width;
    public static double GetYFromBottom(double canvasHeight, double bottom, double height) => canvasHeight - bottom - height;
    /// <summary>
    /// Inverse of GetCenterX: 100 + (-45) - 25 gives back x = 30.
    /// </summary>
    public static double GetXFromCenterX(double canvasWidth, double centerX, double width) => canvasWidth / 2 + centerX - width / 2;
    public static double GetYFromCenterY(double canvasHeight, double centerY, double height) => canvasHeight / 2 + centerY - height / 2;
    
    /// <summary>
    /// Must be given the same anchor, canvas width and object width that produced relativeX, or it
    /// will not return the original x.
    /// </summary>
    public static double GetXFromRelativeX(PageLocation positionAnchor, double canvasWidth, double relativeX, double width)
    {
        if (positionAnchor.IsRight())
        {
            return GetXFromRight(canvasWidth, relativeX, width);
        }
        if (positionAnchor.IsCenterX())
        {
            return GetXFromCenterX(canvasWidth, relativeX, width);
        }
        return GetXFromLeft(relativeX);
    }
    public static double GetYFromRelativeY(PageLocation positionAnchor, double canvasHeight, double relativeY, double height)
    {
        if (positionAnchor.IsBottom())
        {
            return GetYFromBottom(canvasHeight, relativeY, height);
        }
        if (positionAnchor.IsCenterY())
        {
            return GetYFromCenterY(canvasHeight, relativeY, height);
        }
        return GetYFromTop(relativeY);
    }
}
