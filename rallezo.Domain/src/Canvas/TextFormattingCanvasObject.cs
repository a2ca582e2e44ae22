/*
 * Abstract base for text annotations: bold, italic, alignment, font name, size and colour,
 * defaulting to Arial at size 12 in black.
 */
namespace rallezo.Domain.Entities.Canvas;

public abstract class TextFormattingCanvasObject : RectangularCanvasObject
{
    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }
    public TextAlignment TextAlignment { get; set; }
    public string Font { get; set; } = "Arial";
    public double FontSize { get; set; } = 12;
    public string FontHexColor { get; set; } = "#000000"; //default to black
}
