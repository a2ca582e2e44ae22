namespace rallezo.Domain.Entities;

public enum DragSurface
{
    Left,            // Middle of the left edge
    Top,             // Middle of the top edge
    Right,           // Middle of the right edge
    Bottom,          // Middle of the bottom edge
    TopLeft,         // Top-left corner
    TopRight,        // Top-right corner
    BottomRight,     // Bottom-right corner
    BottomLeft       // Bottom-left corner
}
