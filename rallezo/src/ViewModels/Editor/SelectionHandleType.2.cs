/*
 * The eight selection handles: four corners and four sides, clockwise from top left.
 */
using Avalonia.Controls;

namespace rallezo.ViewModels.Editor;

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
