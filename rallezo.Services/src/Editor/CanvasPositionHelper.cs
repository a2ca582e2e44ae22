/*
 * Converts an annotation's absolute left and top position on a page into an offset from the edge
 * or centre line its anchor names, and back again. GetRelativeX and GetRelativeY pick the forward
 * formula from the anchor. GetXFromRelativeX and GetYFromRelativeY pick the matching inverse using
 * the same tests in the same order. A value stored through one pair therefore comes back unchanged
 * through the other, as long as the page and annotation sizes stay the same. Right and bottom
 * offsets measure to the annotation's far edge; centre offsets measure its midpoint from the
 * page's.
 */
using rallezo.Domain.Entities;

namespace rallezo.Services.Editor;

/// <summary>
/// Calculates an annotation's coordinates relative to the corner, edge or centre it is
/// anchored to, and back again to absolute coordinates on the page.
/// </summary>
public static class CanvasPositionHelper
{
    /// <summary>Calculates the X coordinate measured from the page's left edge - no anchoring needed, the
    /// page's own left edge already is the reference point.</summary>
    public static double GetLeft(double x) => x;

    /// <summary>Calculates the Y coordinate measured from the page's top edge - no anchoring needed,
    /// the page's own top edge already is the reference point.</summary>
    public static double GetTop(double y) => y;

    /// <summary>Calculates the X coordinate measured from the page's right edge, given the page's
    /// width and the annotation's left edge and width.</summary>
    public static double GetRight(double canvasWidth, double x, double width) => canvasWidth - x - width;

    /// <summary>Calculates the Y coordinate measured from the page's bottom edge, given the page's
    /// height and the annotation's top edge and height.</summary>
    public static double GetBottom(double canvasHeight, double y, double height) => canvasHeight - y - height;

    /// <summary>Calculates the X coordinate measured from the vertical centreline of the page -
    /// negative to the left, positive to the right.</summary>
    public static double GetCenterX(double canvasWidth, double x, double width) =>
        ((x + (width / 2)) - (canvasWidth / 2));

    /// <summary>Calculates the Y coordinate measured from the horizontal centreline of the page -
    /// negative above, positive below.</summary>
    public static double GetCenterY(double canvasHeight, double y, double height) =>
        ((y + (height / 2)) - (canvasHeight / 2));

    /// <summary>Calculates the X coordinate measured from the corner or edge the annotation is
    /// anchored to, dispatching to the correct helper for the page's actual width.</summary>
    public static double GetRelativeX(PageLocation positionAnchor, double canvasWidth, double x, double width)
    {
        // Right is tested before centre, so an anchor that reports both is treated as
        // right-anchored, and one reporting neither falls back to the left edge. Example: on a
        // page 600 wide, x 100 and width 50 give 450 from the right, or -175 from the centre line.
        if (positionAnchor.IsRight())
        {
            return GetRight(canvasWidth, x, width);
        }

        if (positionAnchor.IsCenterX())
        {
            return GetCenterX(canvasWidth, x, width);
        }

        return GetLeft(x);
    }

    /// <summary>Calculates the Y coordinate measured from the corner or edge the annotation is
    /// anchored to, dispatching to the correct helper for the page's actual height.</summary>
    public static double GetRelativeY(PageLocation positionAnchor, double canvasHeight, double y, double height)
    {
        // Same order as for X: bottom before centre, with top as the fallback. On a page 800 tall,
        // y 700 and height 50 give 50 from the bottom.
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

    /// <summary>Calculates the absolute X coordinate back from a stored left-relative offset.</summary>
    public static double GetXFromLeft(double left) => left;

    /// <summary>Calculates the absolute Y coordinate back from a stored top-relative offset.</summary>
    public static double GetYFromTop(double top) => top;

    /// <summary>Calculates the absolute X coordinate back from a stored right-relative offset.</summary>
    public static double GetXFromRight(double canvasWidth, double right, double width) =>
        canvasWidth - right - width;

    /// <summary>Calculates the absolute Y coordinate back from a stored bottom-relative offset.</summary>
    public static double GetYFromBottom(double canvasHeight, double bottom, double height) =>
        canvasHeight - bottom - height;

    /// <summary>Calculates the absolute X coordinate back from a stored horizontal-centre-relative offset.</summary>
    public static double GetXFromCenterX(double canvasWidth, double centerX, double width) =>
        (canvasWidth / 2) + centerX - (width / 2);

    /// <summary>Calculates the absolute Y coordinate back from a stored vertical-centre-relative offset.</summary>
    public static double GetYFromCenterY(double canvasHeight, double centerY, double height) =>
        (canvasHeight / 2) + centerY - (height / 2);

    /// <summary>Calculates the absolute X coordinate back from whichever stored relative value corresponds
    /// with the annotation's current corner or edge anchor.</summary>
    public static double GetXFromRelativeX(
        PageLocation positionAnchor,
        double canvasWidth,
        double relativeX,
        double width)
    {
        // The tests must stay in the same order as in GetRelativeX, or a value stored for one
        // anchor is read back for another. Continuing the example, 450 from the right gives 600 -
        // 450 - 50 = 100, and -175 from the centre gives 300 - 175 - 25 = 100.
        if (positionAnchor.IsRight())
        {
            return GetXFromRight(canvasWidth, relativeX, width);
        }

        if (positionAnchor.IsCenterX())
        {
            return GetXFromCenterX(canvasWidth, relativeX, width);
        }

        // A left-anchored value is stored as the absolute X itself.
        return GetXFromLeft(relativeX);
    }

    /// <summary>Calculates the absolute Y coordinate back from whichever stored relative value corresponds
    /// with the annotation's current corner or edge anchor.</summary>
    public static double GetYFromRelativeY(
        PageLocation positionAnchor,
        double canvasHeight,
        double relativeY,
        double height)
    {
        // Mirrors GetRelativeY. An offset read back against a different page height keeps its
        // distance from the anchored edge rather than its absolute position.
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
