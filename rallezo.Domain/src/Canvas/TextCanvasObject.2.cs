/*
 * A text-formatted canvas object that holds literal text, empty by default.
 */
using rallezo.Domain.Entities;

namespace rallezo.Domain.Entities.Canvas;

public class TextCanvasObject : TextFormattingCanvasObject
{
    public string Text { get; set; } = "";
}
