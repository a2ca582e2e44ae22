/*
 * Lists the editor's placing tools: text, shapes, lines, arrows, excerpts, cuts, and separate cut
 * start and end tools.
 */
namespace rallezo.ViewModels.Editor;

/// <summary>
/// The currently active placing tool of the editor.
/// </summary>
public enum PlacingTool
{
    None,
    Text,
    Rectangle,
    Oval,
    Circle,
    Line,
    Arrow,
    Cut,
    Excerpt,
    CutStart,
    CutEnd,
}
