/*
 * Lists the freeform drawing tools a user can pick: shape, line or arrow.
 */
namespace rallezo.ViewModels.Editor;

/// <summary>
/// User choice of tool for freeform drawing.
/// </summary>
public enum FreeformTool
{
    Shape,
    Line,
    Arrow
}
