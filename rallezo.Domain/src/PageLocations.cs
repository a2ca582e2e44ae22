/*
 * Nine anchor points on a page, plus predicates that sort each one into a horizontal band and a
 * vertical band. Every location falls in exactly one of IsLeft, IsCenterX and IsRight, and in
 * exactly one of IsTop, IsCenterY and IsBottom. As a result, the label-key methods fall through to
 * their default only for the left or top band.
 */
using rallezo.Domain.Entities;

namespace rallezo.Domain.Entities;

public enum PageLocation
{
    TopLeft,          // Relative left, relative top
    TopCenter,        // Center X, relative top
    TopRight,         // Relative right, relative top
    RightCenter,      // Relative right, center Y
    BottomRight,      // Relative right, relative bottom
    BottomCenter,     // Center X, relative bottom
    BottomLeft,       // Relative left, relative bottom
    LeftCenter,       // Relative left, center Y
    Center            // Center X, center Y
}

public static class PageLocationExtensions
{
    public static bool IsTop(this PageLocation pageLocation) =>
        pageLocation switch
        {
            PageLocation.TopLeft => true,
            PageLocation.TopCenter => true,
            PageLocation.TopRight => true,
            _ => false
        };

    public static bool IsRight(this PageLocation pageLocation) =>
        pageLocation switch
        {
            PageLocation.TopRight => true,
            PageLocation.RightCenter => true,
            PageLocation.BottomRight => true,
            _ => false
        };

    public static bool IsBottom(this PageLocation pageLocation) =>
        pageLocation switch
        {
            PageLocation.BottomLeft => true,
            PageLocation.BottomCenter => true,
            PageLocation.BottomRight => true,
            _ => false
        };

    public static bool IsLeft(this PageLocation pageLocation) =>
        pageLocation switch
        {
            PageLocation.TopLeft => true,
            PageLocation.LeftCenter => true,
            PageLocation.BottomLeft => true,
            _ => false
        };

    /// <summary>
    /// Center counts as centred on both axes, so it is neither left, right, top nor bottom.
    /// </summary>
    public static bool IsCenterX(this PageLocation pageLocation) =>
        pageLocation switch
        {
            PageLocation.TopCenter => true,
            PageLocation.BottomCenter => true,
            PageLocation.Center => true,
            _ => false
        };

    public static bool IsCenterY(this PageLocation pageLocation) =>
        pageLocation switch
        {
            PageLocation.LeftCenter => true,
            PageLocation.RightCenter => true,
            PageLocation.Center => true,
            _ => false
        };

    /// <summary>
    /// Checks the right band first, then the horizontal centre, and otherwise returns "Left"; for
    /// example, BottomCenter gives "CenterX" and LeftCenter gives "Left".
    /// </summary>
    public static string RelativeXLabelTranslationKey(this PageLocation pageLocation)
    {
        if (pageLocation.IsRight())
        {
            return "Right";
        }

        if (pageLocation.IsCenterX())
        {
            return "CenterX";
        }

        return "Left";
    }

    /// <summary>
    /// Follows the same pattern vertically: bottom, then vertical centre, otherwise "Top"; for
    /// example, RightCenter gives "CenterY" and TopLeft gives "Top".
    /// </summary>
    public static string RelativeYLabelTranslationKey(this PageLocation pageLocation)
    {
        if (pageLocation.IsBottom())
        {
            return "Bottom";
        }

        if (pageLocation.IsCenterY())
        {
            return "CenterY";
        }

        return "Top";
    }
}
