/*
 * Lists the eight selection handles clockwise, starting at the top-left corner; the default value
 * is TopLeft.
 */
namespace rallezo.ViewModels.Editor;

/// <summary>
/// Which of the 8 drag handles of the selection outline is grabbed.
/// </summary>
public enum SelectionHandleType
{
    TopLeft,
    TopSide,
    TopRight,
    RightSide,
    BottomRight,
    BottomSide,
    BottomLeft,
    LeftSide
}
