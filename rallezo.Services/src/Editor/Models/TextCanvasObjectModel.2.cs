namespace rallezo.Services.Editor.Models;

/// <summary>
/// Adds only the displayed string; size, font and color come from the base classes.
/// </summary>
public class TextCanvasObjectModel : TextFormattingCanvasObjectModel
{
    /// <summary>
    /// Text that this TextBox will display
    /// </summary>
    public string Text { get; set; } = "";
}
