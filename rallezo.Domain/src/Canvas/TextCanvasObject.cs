/*
 * A text annotation holding literal text, empty by default.
 */
namespace rallezo.Domain.Entities.Canvas;

public class TextCanvasObject : TextFormattingCanvasObject
{
    public string Text { get; set; } = "";
}
