/*
 * Text element holding literal text, empty by default, with shared formatting.
 */
namespace rallezo.Services.Editor.Models;

public class TextCanvasObjectModel : TextFormattingCanvasObjectModel
{
    public string Text { get; set; } = "";
}
